/*
 * Runs the finish calculation for a given list of rooms inside one Revit transaction group. For
 * each room it takes the wall finish area and, when enabled, the door and window slope areas, and
 * writes them into the room's parameters in a short transaction of its own. After all rooms are
 * done, the same room list goes to FindAllWalls.FindWalls to build the finish layer list, and
 * Assimilate merges the group into one undo step. Schedule creation runs afterwards, outside the
 * group. Progress is pushed to an optional view model after each room, and the elapsed time is
 * returned as a message string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using podschet_otdelki;

namespace podschet_otdelki
{
    public class FinishPodschetCalculationService
    {
        /// <summary>
        /// Kept so Calculate can reach the active document at call time and so
        /// CreateWallFinishSchedule receives the same command data.
        /// </summary>
        private readonly ExternalCommandData _commandData;

        public FinishPodschetCalculationService(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        /// <summary>
        /// Rooms are handled in list order. Progress may be null, in which case no UI is touched.
        /// Exceptions from Revit calls are not caught here. Leaving the using block without
        /// Assimilate disposes the started group, which rolls back the per-room writes.
        /// </summary>
        public string Calculate(FinishPodschetOptions options, Core.Progress.OperationProgressViewModel progress)
        {
            Document doc = _commandData.Application.ActiveUIDocument.Document;
            Stopwatch stopWatch = Stopwatch.StartNew();

            using (TransactionGroup transGroup = new TransactionGroup(doc))
            {
                transGroup.Start("Подсчет отделки стен");

                int processed = 0;
                // Reports 0 of N before the first room so the bar starts empty; with an empty room
                // list UpdateProgress clamps the maximum to 1.
                UpdateProgress(progress, 0, options.Rooms.Count, "Подсчет", "Подготовка помещений");
                foreach (Autodesk.Revit.DB.Architecture.Room room in options.Rooms)
                {
                    CalculateRoom(doc, room, options);
                    processed++;
                    UpdateProgress(progress, processed, options.Rooms.Count, "Подсчет", "Обработано помещений: " + processed);
                }

                if (progress != null)
                {
                    progress.StageText = "Сбор ведомости";
                    progress.StatusText = "Формирование перечня отделочных слоев";
                }
                // Runs inside the group and after every room has been written, so it sees the
                // updated room parameters; ToList hands it a new list rather than the options' own
                // list.
                new FindAllWalls().FindWalls(
                    doc,
                    options.OpenExcel,
                    options.ExportToExcel,
                    options.Rooms.ToList(),
                    options.RecalculateFloorFinishList,
                    options.RecalculateCeilingFinishList);

                // Merges the committed inner transactions into a single undo entry carrying the
                // group's name.
                transGroup.Assimilate();
            }

            // Runs after the group has closed, so schedule creation is not part of the same undo
            // step.
            if (options.CreateSchedule)
            {
                if (progress != null)
                {
                    progress.StageText = "Создание спецификации";
                    progress.StatusText = "Создание спецификации отделки";
                }
                new CreateWallFinishSchedule().CreateFinishSchedule(_commandData);
            }

            stopWatch.Stop();
            // Convert.ToString uses the current culture, so the decimal separator follows the
            // user's locale, e.g. 2.5 seconds may print as 2,5.
            return "Выполнение операции заняло " + Convert.ToString(stopWatch.Elapsed.TotalSeconds) + " секунд";
        }

        /// <summary>
        /// All values are read before the transaction opens, then only parameters whose option is
        /// on are written. When wall calculation is off, the value is read from the room's existing
        /// wall finish parameter and not written back. Each room must carry every parameter this
        /// method touches, because LookupParameter returns null for a missing name and the
        /// following call then throws.
        /// </summary>
        private static void CalculateRoom(Document doc, Autodesk.Revit.DB.Architecture.Room room, FinishPodschetOptions options)
        {
            double wallArea = options.CalculateWallArea
                ? GetWallArea.WallArea(doc, room)
                : room.LookupParameter("Th_Площадь отделки стен").AsDouble();

            double doorSlopeArea = 0;
            double windowSlopeArea = 0;

            // Computing needs both the flag and a GUID, but the write below checks only the flag,
            // so a flag with no GUID writes 0.
            if (options.CalculateDoorsSlopeAreas && options.DoorParameterGuid.HasValue)
            {
                doorSlopeArea = GetDoorSlopesArea.DoorSlopesArea(doc, room, options.DoorParameterGuid.Value);
            }
            if (options.CalculateWindowsSlopeAreas && options.WindowParameterGuid.HasValue)
            {
                windowSlopeArea = GetWindowsSlopeArea.WindowsSlopesArea(doc, room, options.WindowParameterGuid.Value);
            }

            // Revit needs an open transaction for Set; one transaction per room keeps each room's
            // writes together.
            using (Transaction t = new Transaction(doc, "Подсчет отделки"))
            {
                t.Start();
                if (options.CalculateDoorsSlopeAreas)
                {
                    room.LookupParameter("Th_Площадь дверных откосов").Set(doorSlopeArea);
                }
                if (options.CalculateWindowsSlopeAreas)
                {
                    room.LookupParameter("Th_Площадь оконных откосов").Set(windowSlopeArea);
                }
                if (options.CalculateWallArea)
                {
                    room.LookupParameter("Th_Площадь отделки стен").Set(wallArea);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Clamps the maximum to at least 1 and the value to at most the maximum, e.g. 0 rooms
        /// shows 0 / 1, and value 5 with max 3 shows 3 / 3.
        /// </summary>
        private static void UpdateProgress(Core.Progress.OperationProgressViewModel progress, int value, int max, string stage, string status)
        {
            if (progress == null) return;

            progress.IsIndeterminate = false;
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            // An empty action invoked at Render priority on the current dispatcher lets queued
            // layout and render work run first, so the progress window repaints while the
            // calculation holds this thread.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Render,
                new Action(() => { }));
        }
    }

    /// <summary>
    /// Settings bag filled by the view model and read by Calculate; the GUIDs are null when no
    /// parameter is chosen.
    /// </summary>
    public sealed class FinishPodschetOptions
    {
        public IList<Autodesk.Revit.DB.Architecture.Room> Rooms { get; set; }
        public bool CalculateWallArea { get; set; }
        public bool CalculateDoorsSlopeAreas { get; set; }
        public bool CalculateWindowsSlopeAreas { get; set; }
        public bool CreateSchedule { get; set; }
        public bool ExportToExcel { get; set; }
        public bool OpenExcel { get; set; }
        public bool RecalculateFloorFinishList { get; set; }
        public bool RecalculateCeilingFinishList { get; set; }
        public Guid? DoorParameterGuid { get; set; }
        public Guid? WindowParameterGuid { get; set; }
    }
}
