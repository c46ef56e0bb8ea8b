/*
 * Revit external command that runs the Entitl command first as a gate and opens the Proem dialog,
 * owned by Revit's main window, only when that gate returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Entitl;

namespace Proem
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var authorize = new Entitl.Command();
            var authorizeResult = authorize.Execute(commandData, ref message, elements);
            // Every non-success result from the gate, Cancelled included, is reported to Revit as
            // Failed.
            if (authorizeResult != Result.Succeeded)
                return Result.Failed;

            UIApplication uiApp = commandData.Application;
            var viewModel = new ProemViewModel(commandData);
            var window = new ProemWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            window.ShowDialog();
            return Result.Succeeded;

        }
    }
}
