/*
 * Places, removes and renumbers wall-number text notes at the boundary segments in the active
 * view. Each public method runs inside its own transaction. The id of every note it creates is
 * stored in mainPref.del, so the next delete or move removes exactly those notes. Both move
 * methods delete the current marks, shift every count by one around the ring, and place the marks
 * again in the same transaction.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace razvertki
{
    public class MarksActions
    {
        public void PlaceMarks(UIApplication rvtUiApp, Main_Pref mainPref)
        {
            
            Document doc = rvtUiApp.ActiveUIDocument.Document;

            using (Transaction transaction = new Transaction(doc, "Нанесение пометок в " + mainPref.room.Name))
            {
                transaction.Start();
                foreach (MainClasses.granitzy item in mainPref.granitzy_list)
                {
                    // The note sits at the end point of the segment's curve and shows the prefix
                    // followed by the wall number.
                    TextNote tn = TextNote.Create(doc, doc.ActiveView.Id, item.curv.GetEndPoint(1), mainPref.Prefix + item.count, mainPref.TextTypeId);
                    mainPref.del.Add(tn.Id);
                }
                transaction.Commit();
            }
            
        }

        public void DeleteMarks(UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            using (Transaction transaction = new Transaction(doc, "Удаление пометок в " + mainPref.room.Name))
            {
                transaction.Start();
                DeletePlacedMarks(doc, mainPref);
                transaction.Commit();
            }
        }

        public void MoveMarks(UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;

            using (Transaction transaction = new Transaction(doc, "Сдвиг пометок в " + mainPref.room.Name))
            {
                transaction.Start();
                DeletePlacedMarks(doc, mainPref);
                ShiftNumbersClockwise(mainPref.granitzy_list);
                PlaceMarksWithoutTransaction(doc, mainPref);
                transaction.Commit();
            }
        }

        public void MoveMarksCounterClock(UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;

            using (Transaction transaction = new Transaction(doc, "Сдвиг пометок в " + mainPref.room.Name))
            {
                transaction.Start();
                DeletePlacedMarks(doc, mainPref);
                ShiftNumbersCounterClockwise(mainPref.granitzy_list);
                PlaceMarksWithoutTransaction(doc, mainPref);
                transaction.Commit();
            }
        }

        private static void DeletePlacedMarks(Document doc, Main_Pref mainPref)
        {
            // doc.Delete is skipped when no marks are recorded. Clearing the list afterwards stops
            // the same ids from being deleted a second time.
            if (mainPref.del.Count > 0)
            {
                doc.Delete(mainPref.del);
                mainPref.del.Clear();
            }
        }

        /// <summary>
        /// Each count goes down by one, and 1 wraps around to Count. With three walls, 1,2,3
        /// becomes 3,1,2. Each entry is updated on its own, so the loop direction does not change
        /// the result. The counts are expected to be 1 to Count.
        /// </summary>
        private static void ShiftNumbersClockwise(IList<MainClasses.granitzy> boundaries)
        {
            for (var i = boundaries.Count - 1; i >= 0; i--)
            {
                boundaries[i].count = boundaries[i].count == 1 ? boundaries.Count : boundaries[i].count - 1;
            }
        }

        /// <summary>
        /// Each count goes up by one, and Count wraps around to 1. With three walls, 1,2,3 becomes
        /// 2,3,1.
        /// </summary>
        private static void ShiftNumbersCounterClockwise(IList<MainClasses.granitzy> boundaries)
        {
            for (var i = 0; i < boundaries.Count; i++)
            {
                boundaries[i].count = boundaries[i].count == boundaries.Count ? 1 : boundaries[i].count + 1;
            }
        }

        /// <summary>
        /// Same as PlaceMarks, but it relies on the caller's open transaction, so it can be used
        /// between the delete and renumber steps of one move.
        /// </summary>
        private static void PlaceMarksWithoutTransaction(Document doc, Main_Pref mainPref)
        {
            foreach (MainClasses.granitzy item in mainPref.granitzy_list)
            {
                TextNote tn = TextNote.Create(
                    doc,
                    doc.ActiveView.Id,
                    item.curv.GetEndPoint(1),
                    mainPref.Prefix + item.count,
                    mainPref.TextTypeId);
                mainPref.del.Add(tn.Id);
            }
        }
    }
}
