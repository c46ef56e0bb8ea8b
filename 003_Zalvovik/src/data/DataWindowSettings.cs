using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace data
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed class DataWindowSettings : ApplicationSettingsBase
    {
        private static DataWindowSettings defaultInstance = (DataWindowSettings)Synchronized(new DataWindowSettings());

        public static DataWindowSettings Default => defaultInstance;

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("1100, 760")]
        public System.Drawing.Size FormSize
        {
            get => (System.Drawing.Size)this["FormSize"];
            set => this["FormSize"] = value;
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0, 0")]
        public System.Drawing.Point FormLocation
        {
            get => (System.Drawing.Point)this["FormLocation"];
            set => this["FormLocation"] = value;
        }
    }
}
