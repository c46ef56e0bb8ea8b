namespace Zalvovik.Finish_Podschet {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed partial class FinishSettings : global::System.Configuration.ApplicationSettingsBase {
        private static FinishSettings defaultInstance = ((FinishSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new FinishSettings())));
        
        public static FinishSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CalculateWallArea {
            get {
                return ((bool)(this["CalculateWallArea"]));
            }
            set {
                this["CalculateWallArea"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CreateSchedule {
            get {
                return ((bool)(this["CreateSchedule"]));
            }
            set {
                this["CreateSchedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ExportToExcel {
            get {
                return ((bool)(this["ExportToExcel"]));
            }
            set {
                this["ExportToExcel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool OpenExcel {
            get {
                return ((bool)(this["OpenExcel"]));
            }
            set {
                this["OpenExcel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RecalculateFloorFinishList {
            get {
                return ((bool)(this["RecalculateFloorFinishList"]));
            }
            set {
                this["RecalculateFloorFinishList"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RecalculateCeilingFinishList {
            get {
                return ((bool)(this["RecalculateCeilingFinishList"]));
            }
            set {
                this["RecalculateCeilingFinishList"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExportFolderPath {
            get {
                return ((string)(this["ExportFolderPath"]));
            }
            set {
                this["ExportFolderPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid LastDoorParameterGuid {
            get {
                return ((global::System.Guid)(this["LastDoorParameterGuid"]));
            }
            set {
                this["LastDoorParameterGuid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid LastWindowParametersGuid {
            get {
                return ((global::System.Guid)(this["LastWindowParametersGuid"]));
            }
            set {
                this["LastWindowParametersGuid"] = value;
            }
        }
    }
}
