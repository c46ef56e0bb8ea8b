namespace Zalvovik.Otdelka {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed partial class PorozhkiWindowSettings : global::System.Configuration.ApplicationSettingsBase {
        private static PorozhkiWindowSettings defaultInstance = ((PorozhkiWindowSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new PorozhkiWindowSettings())));
        
        public static PorozhkiWindowSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point FormLocationX {
            get {
                return ((global::System.Drawing.Point)(this["FormLocationX"]));
            }
            set {
                this["FormLocationX"] = value;
            }
        }
    }
}
