/*
 * Revit command that opens the modal data settings window, but only after Entitl.Command has run
 * and succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core;
using Entitl;

namespace data
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var entitleResult = new Entitl.Command().Execute(commandData, ref message, elements);
            // Any result other than success from the entitlement step, Cancelled included, becomes
            // Failed, and the window is never created.
            if (entitleResult != Result.Succeeded)
            {
                return Result.Failed;
            }

            UIApplication uiApp = commandData.Application;
            
            var window = new DataWindow(new DataViewModel(commandData), RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            // ShowDialog blocks until the window closes, so Succeeded is returned only afterwards.
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
