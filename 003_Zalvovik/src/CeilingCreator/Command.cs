/*
 * Launches the ceiling-creation dialog for the active document once three gates pass: a licence
 * check, an optional usage counter, and a check that the project has at least one room with
 * non-zero area. Only then are the service, its prepared data and the view model built and handed
 * to a modal window.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core;
using System.Collections.Generic;
using Zalvovik.Finish_Ceiling;
using Entitl;

namespace CeilingCreator
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIApplication thisApp = commandData.Application;
            UIDocument uidoc = thisApp.ActiveUIDocument;
            Document doc = uidoc.Document;

            #region Проверка лицензии
            Entitl.Command license = new Entitl.Command();
            Result res = license.Execute(commandData, ref message, elements);
            // Any licence result other than Succeeded, Cancelled included, is reported as Failed
            // and stops the command before anything else runs.
            if (res != Result.Succeeded) return Result.Failed;
            #endregion



            #region Статистика
            if (Zalvovik.Settings.Default.tnMode)
            {
                Zalvovik.Core.TNStatistics.Default.CeilingCreate++;
                Zalvovik.Core.TNStatistics.Default.Save();
            }
            #endregion



            #region Проверка готовности помещений
            var rooms = new List<Room>();

            foreach (Room el in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {
                // A room with zero area is not placed, so it is left out; this list only serves
                // the emptiness test below.
                if (el.Area != 0)
                {
                    rooms.Add(el);
                }
            }

            if (!rooms.Any())
            {
                // Не найдены помещения, работать нечего.
                TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
                return Result.Cancelled;
            }
            #endregion

            var service = new CeilingCreatorService(commandData);
            var preparation = service.Prepare();
            var vm = new CeilingCreatorViewModel(commandData, service, preparation);

            CeilingCreatorWindow window = new CeilingCreatorWindow(vm, RevitWindowHandleHelper.GetMainWindowHandle(thisApp));
            // ShowDialog blocks until the window closes, and the command then returns Succeeded
            // whatever the user did there.
            window.ShowDialog();

            return Result.Succeeded;
        }
    }
}
