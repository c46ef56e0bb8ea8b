/*
 * Entry command for room developments. After the Entitl.Command check it takes a room from the
 * current selection or from an interactive pick. It builds the run state with Prepare and passes
 * the room and that state to SpisokSten.spisok_sten. It then opens the modal dialog on the same
 * state. Prepare must come before spisok_sten, because that call receives the state Prepare
 * created around the room.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace razvertki
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed check returns Failed before the selection or the document is touched.
            if (new Entitl.Command().Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // The room comes from the selection; without one the user picks it in the active plan.
            Room room = uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Room>().FirstOrDefault();
            if (room == null)
            {
                try
                {
                    // The RoomsISelFilter passed here decides which elements the pick accepts.
                    // Pressing Escape makes PickObject throw OperationCanceledException, which
                    // ends the command as Cancelled instead of failing it.
                    room = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new RoomsISelFilter(), "Выберите помещение")) as Room;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // Every list the dialog offers is read from the model here, once per command run.
            // Later changes to the project do not appear in the open dialog.
            Main_Pref mainPref = Prepare(doc, room);
            new SpisokSten().spisok_sten(room, mainPref);

            // The dialog is owned by the Revit main window; all work happens from its buttons.
            var window = new RazvertkiWindow(new RazvertkiViewModel(uiApp, mainPref), Core.RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            window.ShowDialog();
            return Result.Succeeded;
        }

        /// <summary>
        /// The run state for the room: the title blocks, viewport types, text types, sheets and
        /// section view types of the project, and the detail levels and display styles, whose Num
        /// is their index in their list, as MainAction reads it.
        /// </summary>
        internal static Main_Pref Prepare(Document doc, Room room)
        {
            // Each list is filled in the order its collector returns the elements. Title block
            // names join family name and type name, so types of the same name in different
            // families can be told apart.
            var mainPref = new Main_Pref { room = room };
            foreach (ElementType type in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType())
                mainPref.titles.Add(new MainClasses.TitleProp { Name = type.FamilyName + ": " + type.Name, Elid = type.Id });
            foreach (ElementType type in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Viewports).WhereElementIsElementType())
                mainPref.viewports.Add(new MainClasses.TitleProp { Name = type.Name, Elid = type.Id });
            foreach (TextNoteType type in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)))
                mainPref.texttypes.Add(new MainClasses.TitleProp { Name = type.Name, Elid = type.Id });
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                mainPref.sheets_in_project.Add(new MainClasses.TitleProp { Name = sheet.SheetNumber + " - " + sheet.Name, Elid = sheet.Id });
            // Only view family types whose ViewFamily is Section are kept. Plan, elevation and
            // other view types never reach the section type list.
            foreach (ViewFamilyType type in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                if (type.ViewFamily == ViewFamily.Section)
                    mainPref.viewfamilytypes.Add(new MainClasses.TitleProp { Name = type.Name, Elid = type.Id });

            // Detail levels are listed from coarse to fine, and Num equals the array index: Низкий
            // gets 0, Средний 1 and Высокий 2. Reordering this array changes which level a given
            // Num stands for.
            var detailLevels = new[] { ("Низкий", ViewDetailLevel.Coarse), ("Средний", ViewDetailLevel.Medium), ("Высокий", ViewDetailLevel.Fine) };
            for (int i = 0; i < detailLevels.Length; i++)
                mainPref.viewdetails.Add(new MainClasses.DetailProp { Name = detailLevels[i].Item1, vdl = detailLevels[i].Item2, Num = i });
            var displayStyles = new[]
            {
                ("Каркас", DisplayStyle.Wireframe), ("Скрытая линия", DisplayStyle.HLR), ("Тонированный", DisplayStyle.Shading),
                ("Согласованные цвета", DisplayStyle.FlatColors), ("Реалистичный", DisplayStyle.Realistic)
            };
            // Display styles follow the same scheme with five entries, so Num runs from 0 for
            // Каркас to 4 for Реалистичный.
            for (int i = 0; i < displayStyles.Length; i++)
                mainPref.displayStyles.Add(new MainClasses.DisplayStyleProp { Name = displayStyles[i].Item1, dstl = displayStyles[i].Item2, Num = i });
            return mainPref;
        }
    }
}
