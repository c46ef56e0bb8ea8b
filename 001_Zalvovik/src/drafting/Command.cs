/*
 * Runs the floor drafting command. It first requires Entitl.Command to succeed, then adds to a
 * counter when tnMode is on, and gathers model data through DraftCommandService. It then shows
 * DraftingWindow modally, bound to a DraftingViewModel over that data and owned by Revit's main
 * window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using Autodesk.Revit.UI.Selection;
namespace drafting
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;

            Entitl.Command entitl_check = new Entitl.Command()
            {
            };
            // Entitl.Command runs with the same command data, message and element set, so any
            // message it writes reaches Revit. Any result other than Succeeded, Cancelled
            // included, is reported to Revit as Failed.
            Autodesk.Revit.UI.Result rsk = entitl_check.Execute(commandData, ref message, elements);
            if (rsk != Autodesk.Revit.UI.Result.Succeeded)
            {
                return Autodesk.Revit.UI.Result.Failed;
            }

            // The counter is only incremented and saved when tnMode is true, and this happens
            // before preparation, so runs later stopped by Prepare are counted too.
            if (Zalvovik.Settings.Default.tnMode == true)
            {
                Zalvovik.Core.TNStatistics.Default.drafting++;
                Zalvovik.Core.TNStatistics.Default.Save();
            }

            // Prepare may show its own warning and return Cancelled. That result is passed
            // straight back, and no window opens.
            DraftPreparationResult preparationResult = new DraftCommandService(commandData).Prepare();
            if (preparationResult.Result != Autodesk.Revit.UI.Result.Succeeded)
            {
                return preparationResult.Result;
            }

            DraftingViewModel viewModel = new DraftingViewModel(commandData, preparationResult.DraftMainClass);
            DraftingWindow window = new DraftingWindow(viewModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
            window.ShowDialog();
            // Succeeded is returned whether the dialog was accepted or cancelled, because the
            // ShowDialog result is not read.
            return Result.Succeeded;
        }
    }
}
