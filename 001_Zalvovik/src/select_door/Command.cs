/*
 * Runs the door editing command. It first checks through Entitl.Command and checks that the active
 * view can show doors. It then opens the door dialog again and again while a door is selected and
 * the user chooses to go on. Each pass builds a fresh service and view model and shows the window
 * modally over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Entitl;

namespace select_door
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public static string dr_schemaGuid = "196f2a17-0ba6-4b32-8664-d4d086b10722";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            // Any result other than success from this check ends the command as failed before any
            // view or door is touched.
            if (new Entitl.Command().Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            // Schedules, drafting views and legends are refused with a warning and a cancelled
            // result.
            if (doc.ActiveView.ViewType == ViewType.Schedule)
            {
                TaskDialog.Show("Предупреждение", "Активным видом сейчас является спецификация. Приложение не может с ней работать. Перейдите на вид в плане");
                return Result.Cancelled;
            }
            if (doc.ActiveView.ViewType == ViewType.DraftingView)
            {
                TaskDialog.Show("Предупреждение", "Активным видом сейчас является чертежный вид. На нем не может быть дверей. Перейдите на вид в плане");
                return Result.Cancelled;
            }
            if (doc.ActiveView.ViewType == ViewType.Legend)
            {
                TaskDialog.Show("Предупреждение", "Активным видом сейчас является легенда. На ней не может быть дверей. Перейдите на вид в плане");
                return Result.Cancelled;
            }

            bool retry = false;
            do
            {
                // A new service is made each pass, so each dialog starts from what the service
                // finds at that moment.
                SelectedDoorService service = new SelectedDoorService(commandData);
                if (!service.HasSelectedDoor)
                {
                    // No door picked: the command is cancelled, unless an earlier pass was applied
                    // or skipped, whose changes must stay.
                    return retry ? Result.Succeeded : Result.Cancelled;
                }

                SelectedDoorViewModel viewModel = new SelectedDoorViewModel(service);
                SelectedDoorWindow window = new SelectedDoorWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
                // Another pass follows only when the dialog returned true and Apply or Skip set
                // RetryRequested. Cancel returns false and ends the loop.
                retry = window.ShowDialog() == true && viewModel.RetryRequested;
            }
            while (retry);

            // Reached once the user stops the loop from the dialog.
            return Result.Succeeded;
        }
    }
}
