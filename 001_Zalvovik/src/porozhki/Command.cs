/*
 * Revit external command that first runs another command's Execute and stops unless it succeeds,
 * bumps a saved counter when tnMode is on, makes sure the threshold family is loaded through
 * PorozhkiService, then shows a modal window whose view model shares that same service.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik;
using Settings = Zalvovik.Settings;

namespace porozhki
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result licenseResult = new Entitl.Command().Execute(commandData, ref message, elements);
            // Any non-success result, including Cancelled, is reported to Revit as Failed.
            if (licenseResult != Result.Succeeded)
            {
                return Result.Failed;
            }

            if (Settings.Default.tnMode)
            {
                Zalvovik.Core.TNStatistics.Default.porozhki++;
                Zalvovik.Core.TNStatistics.Default.Save();
            }

            PorozhkiService service = new PorozhkiService(commandData);
            if (!service.EnsureThresholdFamilyLoaded())
            {
                return Result.Failed;
            }

            PorozhkiViewModel viewModel = new PorozhkiViewModel(commandData, service);
            RevitPorozhkiWindow window = new RevitPorozhkiWindow(viewModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(commandData.Application));
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
