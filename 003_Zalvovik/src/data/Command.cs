/*
 * Runs the Entitl authorization command first. Unless it succeeds, the command stops; otherwise it
 * shows the settings dialog modally, owned by Revit's main window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace data
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var authResult = new Entitl.Command().Execute(commandData, ref message, elements);
            // Any result other than Succeeded, Cancelled included, is returned as Failed.
            if (authResult != Result.Succeeded)
                return Result.Failed;

            UIApplication uiapp = commandData.Application;
            var window = new DataWindow(new DataViewModel(commandData), Core.RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
            window.ShowDialog();

            return Result.Succeeded;
        }
    }
}
