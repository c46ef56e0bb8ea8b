namespace Zalvovik.Core {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed partial class TNStatistics : global::System.Configuration.ApplicationSettingsBase {
        
        private static TNStatistics defaultInstance = ((TNStatistics)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new TNStatistics())));
        
        public static TNStatistics Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int sootvetstvie {
            get {
                return ((int)(this["sootvetstvie"]));
            }
            set {
                this["sootvetstvie"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int refresh {
            get {
                return ((int)(this["refresh"]));
            }
            set {
                this["refresh"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int drafting {
            get {
                return ((int)(this["drafting"]));
            }
            set {
                this["drafting"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int porozhki {
            get {
                return ((int)(this["porozhki"]));
            }
            set {
                this["porozhki"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int roof_drafting {
            get {
                return ((int)(this["roof_drafting"]));
            }
            set {
                this["roof_drafting"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CeilingCreate {
            get {
                return ((int)(this["CeilingCreate"]));
            }
            set {
                this["CeilingCreate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CeilingRebuild {
            get {
                return ((int)(this["CeilingRebuild"]));
            }
            set {
                this["CeilingRebuild"] = value;
            }
        }
    }
}
