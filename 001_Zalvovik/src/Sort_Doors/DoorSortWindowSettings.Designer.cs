namespace Sort_Doors
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class DoorSortWindowSettings : System.Configuration.ApplicationSettingsBase
    {
        private static DoorSortWindowSettings defaultInstance = (DoorSortWindowSettings)Synchronized(new DoorSortWindowSettings());

        public DoorSortWindowSettings()
        {
        }

        public static DoorSortWindowSettings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.Configuration.DefaultSettingValue("0, 0")]
        public System.Drawing.Point FormLocation
        {
            get { return (System.Drawing.Point)this["FormLocation"]; }
            set { this["FormLocation"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.Configuration.DefaultSettingValue("0, 0")]
        public System.Drawing.Size FormSize
        {
            get { return (System.Drawing.Size)this["FormSize"]; }
            set { this["FormSize"] = value; }
        }
    }
}
