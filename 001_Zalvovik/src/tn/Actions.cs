/*
 * TnEnable turns on tnMode in the saved settings. It then disables every item on the
 * "Техник-Архитектор" ribbon panels whose name is not in its allowed list, and tells the user the
 * mode is active. IsPluginExists reports whether a fixed .addin manifest exists under the common
 * application data Autodesk ApplicationPlugins folder.
 */
using Autodesk.Revit.UI;
using Zalvovik;

namespace tn;

public static class Actions
{
    public static void TnEnable(UIApplication uiapp)
    {
        Settings.Default.tnMode = true;
        Settings.Default.Save();
        // Unlike the lists in ButtonEnabler, this one also keeps the "tn" item enabled.
        var allowed = new List<string>
        {
            "sootvetstvie",
            "refresh",
            "drafting",
            "porozhki",
            "roof_drafting",
            "CeilingCreate",
            "CeilingRebuild",
            "settings",
            "help",
            "telegram",
            "tn"
        };

        foreach (var curtabpanel in uiapp.GetRibbonPanels("Техник-Архитектор"))
        foreach (var rlbtnItem in curtabpanel.GetItems())
        {
            if (allowed.Contains(rlbtnItem.Name)) continue;
            rlbtnItem.Enabled = false;
        }

        TaskDialog.Show("Подписка ТЕХНО", "Подписка ТЕХНО активна!");
    }

    public static bool IsPluginExists()
    {
        var address = Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                          "Autodesk",
                          "ApplicationPlugins",
                          "Solbetix.bundle",
                          "Contents"
                      )
                      + @"\!!-00-Zenvavan.Solbetix.addin";
        return File.Exists(address);
    }
}
