/*
 * Typed, user-scoped settings store for the door analysis window's last location and size, built
 * on ApplicationSettingsBase. Each property reads and writes its value by name through the base
 * indexer. Values persist only when Save is called, which the window does on close.
 */
namespace Doors {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class DoorAnalysisWindowSettings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// One synchronized instance is shared through Default, so every caller reads and writes
        /// the same values through a thread-safe wrapper.
        /// </summary>
        private static DoorAnalysisWindowSettings defaultInstance = ((DoorAnalysisWindowSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new DoorAnalysisWindowSettings())));
        
        public static DoorAnalysisWindowSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point FormLocation {
            get {
                return ((global::System.Drawing.Point)(this["FormLocation"]));
            }
            set {
                this["FormLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Size FormSize {
            get {
                return ((global::System.Drawing.Size)(this["FormSize"]));
            }
            set {
                this["FormSize"] = value;
            }
        }
    }
}
