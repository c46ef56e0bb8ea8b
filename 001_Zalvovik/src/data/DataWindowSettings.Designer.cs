namespace data;

[global::System.Runtime.CompilerServices.CompilerGenerated()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
internal sealed partial class DataWindowSettings : global::System.Configuration.ApplicationSettingsBase
{
    private static DataWindowSettings defaultInstance = ((DataWindowSettings)(Synchronized(new DataWindowSettings())));

    public static DataWindowSettings Default
    {
        get
        {
            return defaultInstance;
        }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1100, 760")]
    public global::System.Drawing.Size FormSize
    {
        get
        {
            return ((global::System.Drawing.Size)(this["FormSize"]));
        }
        set
        {
            this["FormSize"] = value;
        }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
    public global::System.Drawing.Point FormLocation
    {
        get
        {
            return ((global::System.Drawing.Point)(this["FormLocation"]));
        }
        set
        {
            this["FormLocation"] = value;
        }
    }
}
