/*
 * Places, removes and renumbers text labels at the end point of each granitzy curve in the active
 * view, with each public method in its own transaction. Placing appends the new note ids to
 * mainPref.del, and deleting removes exactly those ids. Both move methods therefore delete first,
 * then rotate every count by one step and place the labels again, so no earlier label stays
 * behind.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace razvertki
{
    public class MarksActions
    {
        public void PlaceMarks(Autodesk.Revit.UI.UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Нанесение пометок в " + mainPref.room.Name))
            {
                trans.Start();
                // del is not cleared first, so a second call adds a second set of notes and both
                // sets stay tracked.
                foreach (var bound in mainPref.granitzy_list)
                {
                    var txt = TextNote.Create(doc, doc.ActiveView.Id, bound.curv.GetEndPoint(1), mainPref.Prefix + bound.count, mainPref.TextTypeId);
                    mainPref.del.Add(txt.Id);
                }
                trans.Commit();
            }
        }

        public void DeleteMarks(Autodesk.Revit.UI.UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Удаление пометок в " + mainPref.room.Name))
            {
                trans.Start();
                DeletePlacedMarks(doc, mainPref);
                trans.Commit();
            }
        }

        public void MoveMarks(Autodesk.Revit.UI.UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Сдвиг пометок в " + mainPref.room.Name))
            {
                trans.Start();
                DeletePlacedMarks(doc, mainPref);
                ShiftNumbersClockwise(mainPref.granitzy_list);

                PlaceMarksWithoutTransaction(doc, mainPref);

                trans.Commit();
            }
        }

        public void MoveMarksCounterClock(Autodesk.Revit.UI.UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Сдвиг пометок в " + mainPref.room.Name))
            {
                trans.Start();
                DeletePlacedMarks(doc, mainPref);
                ShiftNumbersCounterClockwise(mainPref.granitzy_list);

                PlaceMarksWithoutTransaction(doc, mainPref);
                trans.Commit();
            }
        }

        private static void DeletePlacedMarks(Document doc, Main_Pref mainPref)
        {
            if (mainPref.del.Count > 0)
            {
                doc.Delete(mainPref.del);
                mainPref.del.Clear();
            }
        }

        private static void ShiftNumbersClockwise(IList<MainClasses.granitzy> boundaries)
        {
            // Each count drops by one and 1 wraps to the list size, so counts 1, 2, 3 become 3, 1,
            // 2. The results stay within 1..n only when the counts start as 1..n.
            for (int i = boundaries.Count - 1; i >= 0; i--)
            {
                boundaries[i].count = boundaries[i].count == 1 ? boundaries.Count : boundaries[i].count - 1;
            }
        }

        private static void ShiftNumbersCounterClockwise(IList<MainClasses.granitzy> boundaries)
        {
            for (int i = 0; i < boundaries.Count; i++)
            {
                // Each count rises by one and the list size wraps to 1, so counts 1, 2, 3 become
                // 2, 3, 1.
                boundaries[i].count = boundaries[i].count == boundaries.Count ? 1 : boundaries[i].count + 1;
            }
        }

        /// <summary>
        /// Same loop as PlaceMarks, but it relies on the caller's open transaction.
        /// </summary>
        private static void PlaceMarksWithoutTransaction(Document doc, Main_Pref mainPref)
        {
            foreach (var bound in mainPref.granitzy_list)
            {
                var txt = TextNote.Create(doc, doc.ActiveView.Id, bound.curv.GetEndPoint(1), mainPref.Prefix + bound.count, mainPref.TextTypeId);
                mainPref.del.Add(txt.Id);
            }
        }
    }
}
