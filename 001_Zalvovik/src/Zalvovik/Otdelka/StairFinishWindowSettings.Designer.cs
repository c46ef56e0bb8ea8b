namespace Zalvovik.Otdelka {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed partial class StairFinishWindowSettings : global::System.Configuration.ApplicationSettingsBase {
        private static StairFinishWindowSettings defaultInstance = ((StairFinishWindowSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new StairFinishWindowSettings())));
        
        public static StairFinishWindowSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectionMode {
            get {
                return ((string)(this["SelectionMode"]));
            }
            set {
                this["SelectionMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedLevelName {
            get {
                return ((string)(this["SelectedLevelName"]));
            }
            set {
                this["SelectedLevelName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedWallTypeName {
            get {
                return ((string)(this["SelectedWallTypeName"]));
            }
            set {
                this["SelectedWallTypeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedFloorTypeName {
            get {
                return ((string)(this["SelectedFloorTypeName"]));
            }
            set {
                this["SelectedFloorTypeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedCeilingTypeName {
            get {
                return ((string)(this["SelectedCeilingTypeName"]));
            }
            set {
                this["SelectedCeilingTypeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CreateTopFloors {
            get {
                return ((bool)(this["CreateTopFloors"]));
            }
            set {
                this["CreateTopFloors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CreateSideWalls {
            get {
                return ((bool)(this["CreateSideWalls"]));
            }
            set {
                this["CreateSideWalls"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CreateBottomCeilings {
            get {
                return ((bool)(this["CreateBottomCeilings"]));
            }
            set {
                this["CreateBottomCeilings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CreateRiserFinishes {
            get {
                return ((bool)(this["CreateRiserFinishes"]));
            }
            set {
                this["CreateRiserFinishes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CreateSchedules {
            get {
                return ((bool)(this["CreateSchedules"]));
            }
            set {
                this["CreateSchedules"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отделка подступенков")]
        public string RiserFinishTypeName {
            get {
                return ((string)(this["RiserFinishTypeName"]));
            }
            set {
                this["RiserFinishTypeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RiserFloorComposition {
            get {
                return ((string)(this["RiserFloorComposition"]));
            }
            set {
                this["RiserFloorComposition"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public double RiserFinishThicknessMm {
            get {
                return ((double)(this["RiserFinishThicknessMm"]));
            }
            set {
                this["RiserFinishThicknessMm"] = value;
            }
        }
    }
}
