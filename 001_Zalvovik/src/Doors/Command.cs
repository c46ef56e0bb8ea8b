/*
 * Runs Entitl.Command first and stops with Failed unless it succeeds. It then builds the door
 * analysis service and a view model seeded from the service's preparation result. Finally it shows
 * the dialog modally, owned by Revit's main window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Core;
using Core.Progress;

namespace Doors
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around this command, so any model change has to
    /// open its own.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document doc = uidoc.Document;

            Entitl.Command entitl = new Entitl.Command();
            // Any result other than Succeeded, Cancelled included, becomes Failed, and message
            // keeps whatever Entitl wrote.
            if (entitl.Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            DoorAnalysisService service = new DoorAnalysisService(commandData);
            DoorAnalysisViewModel viewModel = new DoorAnalysisViewModel(commandData, service, service.Preparation);
            DoorAnalysisWindow window = new DoorAnalysisWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
            // ShowDialog blocks until the dialog closes, and the command returns Succeeded whether
            // the user ran the analysis or cancelled.
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
