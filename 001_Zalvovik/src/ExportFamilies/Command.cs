using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExportFamilies
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check runs first. Any outcome other than success aborts with Failed.
            if (new Entitl.Command().Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            // The dialog is owned by the Revit main window; the export runs from its button.
            var window = new FamilyExtractorWindow(
                new FamilyExtractorViewModel(Prepare(commandData.Application.ActiveUIDocument.Document)),
                Core.RevitWindowHandleHelper.GetMainWindowHandle(commandData.Application));
            window.ShowDialog();
            return Result.Succeeded;
        }

        /// <summary>
        /// The document and the categories of its families, each once, sorted by name and unticked;
        /// a category's Id is the value of its element id, as the export compares it.
        /// </summary>
        internal static MainPrModel Prepare(Document doc)
        {
            var model = new MainPrModel { Doc = doc };
            foreach (var category in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                         .Select(family => family.FamilyCategory).Where(category => category != null)
                         .GroupBy(category => Core.Utils.GetValueOfID(category.Id)).Select(group => group.First())
                         .OrderBy(category => category.Name))
                model.CategoriesIds.Add(new CategoryClass { Id = Core.Utils.GetValueOfID(category.Id), Name = category.Name, IsChecked = false });
            return model;
        }
    }
}
