/*
 * Revit command entry point: it builds the view model from the command data and shows the Revit
 * Server window modally over Revit's main window. It reports success once the dialog closes,
 * whatever the user did.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;

namespace RevitServerFileProcessor
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var viewModel = new RevitServerViewModel(commandData);
            var window = new RevitServerWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
