using Autodesk.Revit.DB;

namespace Entitl;

/// <summary>
/// Runs after the licence check and before the shared parameters are installed: brings the stored
/// settings in line with the open document.
/// </summary>
public static class Maintain
{
    /// <summary>
    /// A folder for the shared-parameter file that no longer exists becomes the temp folder, and a
    /// phase name the document does not have becomes its last phase, where new elements go.
    /// </summary>
    public static void MaintainInitialSettings(Document doc)
    {
        if (!Directory.Exists(Zalvovik.Settings.Default.fop_copy_path8))
            Zalvovik.Settings.Default.fop_copy_path8 = Path.GetTempPath();

        var phaseNames = doc.Phases.Cast<Phase>().Select(phase => phase.Name).ToList();
        if (phaseNames.Count > 0 && !phaseNames.Contains(Zalvovik.Settings.Default.phasename))
            Zalvovik.Settings.Default.phasename = phaseNames.Last();

        Zalvovik.Settings.Default.Save();
    }
}
