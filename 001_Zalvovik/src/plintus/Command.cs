namespace plintus;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik.Finish_Plintus;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        // The licence check runs first. Any outcome other than success aborts with Failed.
        if (new Entitl.Command().Execute(commandData, ref message, elements) != Result.Succeeded)
            return Result.Failed;

        // The dialog is owned by the Revit main window; all work happens from its Start button.
        var window = new PlintusWindow(
            new PlintusViewModel(new PlintusMainSettings(commandData)),
            Core.RevitWindowHandleHelper.GetMainWindowHandle(commandData.Application));
        window.ShowDialog();
        return Result.Succeeded;
    }
}
