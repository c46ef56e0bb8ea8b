/*
 * Entry command for the finish count. It runs the Entitl.Command check and gathers the project's
 * rooms through FinishPodschetCommandService. With no rooms it warns and cancels; otherwise it
 * opens the modal dialog on that preparation.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace podschet_otdelki
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Any result other than Succeeded ends the run as Failed, before anything in the model
            // is read.
            if (new Entitl.Command().Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            var preparation = new FinishPodschetCommandService(commandData).Prepare();
            // An empty room list stops here, so the dialog always opens with at least one room.
            if (!preparation.MainRooms.Any())
            {
                TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
                return Result.Cancelled;
            }

            // The dialog is owned by the Revit main window; all work happens from its Run button.
            var window = new FinishPodschetWindow(
                new FinishPodschetViewModel(commandData, preparation),
                Core.RevitWindowHandleHelper.GetMainWindowHandle(commandData.Application));
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
