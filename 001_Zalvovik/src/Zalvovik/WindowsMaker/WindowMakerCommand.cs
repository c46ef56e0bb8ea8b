/*
 * Runs the window-family tool as a Revit command. It checks the current Revit context, then opens
 * a modal dialog filled with the default template and output paths. If the user confirms, it
 * builds the family from the options the dialog collected. An exception from any of these steps is
 * shown to the user and returned to Revit as a failure.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;

namespace Zalvovik.WindowsMaker;

[Transaction(TransactionMode.Manual)]
public class WindowMakerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication uiApp = commandData.Application;
            WindowMakerService service = new (uiApp);
            service.ValidateContext();

            WindowMakerViewModel viewModel = new (
                service.GetDefaultTemplatePath(),
                service.GetDefaultOutputPath());
            WindowMakerWindow window = new (
                viewModel,
                RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (window.ShowDialog() != true)
                return Result.Cancelled;

            service.CreateFamily(viewModel.Options);
            TaskDialog.Show("Создание семейства окна", "Семейство окна создано.");
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // Setting message passes the error text back to Revit along with the Failed result.
            message = exception.Message;
            TaskDialog.Show("Создание семейства окна", exception.Message);
            return Result.Failed;
        }
    }
}
