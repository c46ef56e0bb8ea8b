/*
 * Entry command that lists the shared parameters stored in the active document and hands them to a
 * modal window. A separate command's Execute runs first as a gate. Then every
 * SharedParameterElement is collected: an empty result ends with an information dialog, and
 * otherwise the list and the command data go to DeleteShPViewModel and DeleteShPWindow.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DeleteShP.Models;
using DeleteShP.ViewModels;
using DeleteShP.Views;
using Entitl;
using System.Linq;

namespace DeleteShP
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any change to the document
    /// must start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            // Any result other than Succeeded from the gate command ends this one as Failed before
            // the document is read.
            if (new Entitl.Command().Execute(commandData, ref message, elements) != Autodesk.Revit.UI.Result.Succeeded)
                return Autodesk.Revit.UI.Result.Failed;

            var list = new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>().ToList();

            if (list.Count == 0)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Информация", "В проекте нет общих параметров.");
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            var vm = new DeleteShPViewModel(commandData, list);

            var window = new DeleteShPWindow(vm);

            window.ShowDialog();

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
