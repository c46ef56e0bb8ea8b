/*
 * Entry command for stair finishing. It runs an entitlement check, asks the service for
 * preparation data, stops if the project has no stairs, and otherwise shows the options window
 * modally.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;

namespace stair;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiapp = commandData.Application;

        Entitl.Command entitlementCommand = new();
        // Entitl.Command runs first with the same arguments; any result other than Succeeded ends
        // this command with Failed.
        Result entitlementResult = entitlementCommand.Execute(commandData, ref message, elements);
        if (entitlementResult != Result.Succeeded)
            return Result.Failed;

        StairFinishService service = new(commandData);
        StairFinishPreparation preparation = service.Prepare();
        if (!preparation.HasStairs)
        {
            TaskDialog.Show("Отделка лестниц", "В проекте не найдены компонентные лестницы.");
            return Result.Cancelled;
        }

        StairFinishViewModel viewModel = new(service, preparation);
        // The Revit main window is passed as the owner handle for the window.
        StairFinishWindow window = new(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
        _ = window.ShowDialog();
        return Result.Succeeded;
    }
}
