using Autodesk.Revit.UI;
using Zalvovik.Core.Installation;

namespace Zalvovik
{
    /// <summary>
    /// Loaded in place of the add-in by a legacy .addin that names this class: it runs the add-in's
    /// migration into version folders at start and shows what it did.
    /// </summary>
    public class Zalvovik : IExternalApplication
    {
        /// <summary>The release builder admits a file into the flat package root only if it carries this marker.</summary>
        public const string Marker = "TechnicArchitectMigrationBootstrap";

        public Result OnStartup(UIControlledApplication application)
        {
            PluginMigrationResult migrationResult = new PluginMigrationService().TryRun();
            if (migrationResult.Migrated && !string.IsNullOrWhiteSpace(migrationResult.UserMessage))
                TaskDialog.Show("Technic-Architect", migrationResult.UserMessage);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
