/*
 * Writes per-room finish areas into Revit room parameters and then builds the finish list, all
 * inside one transaction group so the run becomes a single undo step. Calculate hands each
 * requested room to CalculateRoom, which computes wall and slope areas and commits them in its own
 * transaction, and reports each step to the progress view model. After the room loop, FindWalls
 * runs inside the same group. The optional schedule is created only after the group has been
 * assimilated, and the returned text reports the elapsed time.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Progress;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Zalvovik;

namespace podschet_otdelki
{
    public class FinishPodschetCalculationService
    {
        private readonly ExternalCommandData _commandData;

        public FinishPodschetCalculationService(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        public string Calculate(FinishPodschetOptions options, OperationProgressViewModel progress)
        {
            Document doc = _commandData.Application.ActiveUIDocument.Document;
            Stopwatch stopWatch = Stopwatch.StartNew();

            // Every per-room Transaction and the finish-list step are nested in this group, and
            // Assimilate at the end merges them into one undo entry instead of one per room.
            using (TransactionGroup transGroup = new TransactionGroup(doc))
            {
                transGroup.Start("Подсчет отделки стен");

                int processedRoomsCount = 0;
                UpdateProgress(progress, 0, options.Rooms.Count, "Подсчет", "Подготовка помещений");

                foreach (Room room in options.Rooms)
                {
                    CalculateRoom(doc, room, options);
                    processedRoomsCount++;
                    UpdateProgress(
                        progress,
                        processedRoomsCount,
                        options.Rooms.Count,
                        "Подсчет",
                        "Обработано помещений: " + processedRoomsCount);
                }

                progress.StageText = "Сбор ведомости";
                progress.StatusText = "Формирование перечня отделочных слоев";
                // Runs after every room has been processed and still inside the group, so its
                // changes fall into the same undo step.
                new FindAllWalls().FindWalls(
                    doc,
                    options.OpenExcel,
                    options.ExportToExcel,
                    options.Rooms.ToList(),
                    options.RecalculateFloorFinishList,
                    options.RecalculateCeilingFinishList);

                transGroup.Assimilate();
            }

            // The schedule is built outside the group, so it is not merged into the single undo
            // entry above.
            if (options.CreateSchedule)
            {
                progress.StageText = "Создание спецификации";
                progress.StatusText = "Создание спецификации отделки";
                new CreateWallFinishSchedule().CreateFinishSchedule(_commandData);
            }

            stopWatch.Stop();
            // Convert.ToString formats TotalSeconds with the current culture, so the decimal
            // separator follows system settings.
            return "Выполнение операции заняло " + Convert.ToString(stopWatch.Elapsed.TotalSeconds) + " секунд";
        }

        /// <summary>
        /// Area lookups happen before the transaction opens because they only read the model, and
        /// the writes are then grouped into one short transaction per room. A slope total stays 0
        /// when its flag is on but no GUID was supplied, and that 0 is still written.
        /// </summary>
        private static void CalculateRoom(Document doc, Room room, FinishPodschetOptions options)
        {
            double wallFinishArea = options.CalculateWallArea
                ? GetWallArea.WallArea(doc, room)
                : room.LookupParameter("Th_Площадь отделки стен").AsDouble();

            double doorSlopesArea = 0;
            double windowSlopesArea = 0;

            if (options.CalculateDoorsSlopeAreas && options.DoorParameterGuid.HasValue)
            {
                doorSlopesArea = GetDoorSlopesArea.DoorSlopesArea(
                    doc,
                    room,
                    options.DoorParameterGuid.Value);
            }

            if (options.CalculateWindowsSlopeAreas && options.WindowParameterGuid.HasValue)
            {
                windowSlopesArea = GetWindowsSlopeArea.WindowsSlopesArea(
                    doc,
                    room,
                    options.WindowParameterGuid.Value);
            }

            using (Transaction transaction = new Transaction(doc, "Подсчет отделки"))
            {
                transaction.Start();

                if (options.CalculateDoorsSlopeAreas)
                {
                    room.LookupParameter("Th_Площадь дверных откосов").Set(doorSlopesArea);
                }

                if (options.CalculateWindowsSlopeAreas)
                {
                    room.LookupParameter("Th_Площадь оконных откосов").Set(windowSlopesArea);
                }

                if (options.CalculateWallArea)
                {
                    room.LookupParameter("Th_Площадь отделки стен").Set(wallFinishArea);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// A null progress makes this a no-op, so the calculation can also run without a window.
        /// </summary>
        private static void UpdateProgress(
            OperationProgressViewModel progress,
            int value,
            int max,
            string stage,
            string status)
        {
            if (progress == null)
            {
                return;
            }

            progress.IsIndeterminate = false;
            // Max keeps the bar valid for an empty room list and Min clamps overshoot: value 5
            // with max 3 shows 3 / 3, while value 0 with max 0 shows 0 / 1.
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            // The calculation runs on the UI thread, so this synchronous empty Invoke at Render
            // priority lets queued layout and render work run first, repainting the progress
            // window before the next room starts.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
        }
    }
}
