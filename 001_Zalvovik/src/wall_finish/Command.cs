/*
 * Runs the wall finish command inside Revit. Entitl.Command's Execute must return 0 before
 * anything else runs. WallCompositionService.EnsureTypeBinding then runs on the active document,
 * and WallFinishCommandService.Prepare gathers the starting data. When preparation succeeds, a
 * WallFinishViewModel built from that service and its result is shown in a modal WallFinishWindow
 * owned by Revit's main window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;
using Category = Autodesk.Revit.DB.Category;
using System.Windows.Forms;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Wall = Autodesk.Revit.DB.Wall;
using Thickness = System.Windows.Thickness;
using Zalvovik.Core;
using Core;
using System.Windows.Interop;
using Entitl;
using wall_finish;

namespace wall_finish
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change has to
    /// start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        #region Main Execute
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var rvtUiApp = commandData.Application;
            var checker = new Entitl.Command();
            // Any nonzero result stops the command with Failed before the document is touched;
            // message is passed on by reference, so text written to it reaches Revit's report.
            if (checker.Execute(commandData, ref message, elements) != 0) return Result.Failed;
            WallCompositionService.EnsureTypeBinding(rvtUiApp.Application, rvtUiApp.ActiveUIDocument.Document);
            var commandService = new WallFinishCommandService(commandData);
            var preparation = commandService.Prepare();
            // A preparation result other than Succeeded is returned as it is, and the window is
            // never opened.
            if (preparation.Result != Result.Succeeded) return preparation.Result;

            var viewModel = new WallFinishViewModel(commandService, preparation);
            var window = new WallFinishWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(rvtUiApp));
            // ShowDialog blocks until the window closes, and the command then reports Succeeded
            // whatever happened in the window.
            window.ShowDialog();
            return Result.Succeeded;
        }
        #endregion
    }
}
