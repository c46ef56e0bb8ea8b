/*
 * Runs as a Revit external command with manual transactions. It first runs Entitl.Command and, in
 * tnMode, counts and saves a usage statistic. It then prepares floor-creation data through
 * FloorsCreateCommandService and shows a modal FloorsCreateWindow bound to a view model built from
 * that preparation.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik;
using Settings = Zalvovik.Settings;
using Zalvovik.Core;
using Core;

namespace sootvetstvie
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApplication = commandData.Application;

            var command = new Entitl.Command();
            // Any result other than Succeeded, Cancelled included, is reported to Revit as Failed.
            if (command.Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;
            // The statistic is incremented and saved before preparation, so it counts runs even
            // when preparation later fails.
            if (Settings.Default.tnMode)
            {
                TNStatistics.Default.sootvetstvie++;
                TNStatistics.Default.Save();
            }
            FloorsCreateCommandService commandService = new FloorsCreateCommandService(commandData);
            FloorsCreatePreparationResult preparationResult = commandService.Prepare();
            // A non-Succeeded preparation result is passed through unchanged and no window opens.
            if (preparationResult.Result != Result.Succeeded)
            {
                return preparationResult.Result;
            }

            FloorsCreateViewModel viewModel = new FloorsCreateViewModel(commandData, commandService, preparationResult);
            FloorsCreateWindow window = new FloorsCreateWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiApplication));
            // This blocks until the window closes, and the command then reports Succeeded whatever
            // the user did.
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
