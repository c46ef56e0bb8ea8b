/*
 * Toggles the ribbon items on the "Техник-Архитектор" tab. Passing direction as true disables
 * every item not on the allowed list, false re-enables them, and items on the list are never
 * touched. There are two overloads because Revit exposes ribbon panels through UIApplication
 * inside commands and through UIControlledApplication at startup.
 */
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace tn;

public static class ButtonEnabler
{
    private const string TechnicArchitectTabName = "Техник-Архитектор";


    /// <summary>
    ///     по переменной и тру и фолс автоматически включает и выключает ненужные команды
    /// </summary>
    public static void EnableDisable(bool direction, UIApplication uiapp)
    {
        // This list leaves out "tn", so EnableDisable(true) also disables that item, unlike
        // Actions.TnEnable.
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
            "telegram"
        };

        foreach (var curtabpanel in GetTechnicPanels(uiapp))
        foreach (var rlbtnItem in curtabpanel.GetItems())
        {
            if (allowed.Contains(rlbtnItem.Name)) continue;
            rlbtnItem.Enabled = !direction;
        }
    }

    /// <summary>
    /// This overload mirrors the UIApplication one, and the two allowed lists must match for both
    /// entry points to toggle the same items.
    /// </summary>
    public static void EnableDisable(bool direction, UIControlledApplication uiapp)
    {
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
            "telegram"
        };

        foreach (var curtabpanel in GetTechnicPanels(uiapp))
        foreach (var rlbtnItem in curtabpanel.GetItems())
        {
            if (allowed.Contains(rlbtnItem.Name)) continue;
            rlbtnItem.Enabled = !direction;
        }
    }

    /// <summary>
    /// If Revit throws its ArgumentException for the tab name, an empty list is returned and the
    /// callers' loops do nothing.
    /// </summary>
    private static IList<RibbonPanel> GetTechnicPanels(UIApplication uiapp)
    {
        try
        {
            return uiapp.GetRibbonPanels(TechnicArchitectTabName);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return Array.Empty<RibbonPanel>();
        }
    }

    private static IList<RibbonPanel> GetTechnicPanels(UIControlledApplication uiapp)
    {
        try
        {
            return uiapp.GetRibbonPanels(TechnicArchitectTabName);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return Array.Empty<RibbonPanel>();
        }
    }
}
