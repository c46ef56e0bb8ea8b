/*
 * Revit external command that runs the Entitl.Command check, counts the run when tnMode is on, and
 * stops with Cancelled if the model has no room with nonzero area. Otherwise it prepares a
 * CeilingCreatorService and passes the service and its preparation result to a view model. That
 * view model is shown in a modal window owned by the Revit main window.
 */
#region Namespaces

using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Zalvovik.Core;
using Zalvovik.Finish_Ceiling;

using Application = Autodesk.Revit.ApplicationServices.Application;
#endregion

namespace CeilingCreator
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // The check runs before anything else, and any result other than Succeeded ends the
            // command as Failed. In that case no statistics are counted and no rooms are read.
            var entitlement = new Entitl.Command();
            if (entitlement.Execute(commandData, ref message, elements) != Result.Succeeded)
            {
                return Result.Failed;
            }

           // The counter is incremented and saved before the room check, so a run that finds no
           // rooms still counts.
           if (Zalvovik.Settings.Default.tnMode)
            {
                TNStatistics.Default.CeilingCreate++;
                TNStatistics.Default.Save();
            }

            // list of Spatial Elements ( Rooms)
            List<Room> all_rooms = new List<Room>();
            foreach (Room r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {
                // Rooms with zero area are skipped. The list is used only to decide whether any
                // room with nonzero area exists.
                if (r.Area == 0) continue;
                all_rooms.Add(r);
            }
            if (!all_rooms.Any())
            { TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать."); return Result.Cancelled; }

            CeilingCreatorService ccService = new (commandData);
            // Prepare runs before the view model is built, because the view model takes both the
            // service and this configuration.
            CeilingCreatorPreparation ccconfig = ccService.Prepare();
            
            CeilingCreatorViewModel ccViewModel = new (commandData, ccService, ccconfig);
            var wnd = new CeilingCreatorWindow(ccViewModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            // ShowDialog blocks until the window closes, and the command then returns Succeeded
            // whatever was done inside it.
            wnd.ShowDialog();
            return Result.Succeeded;
        }
    }
}
