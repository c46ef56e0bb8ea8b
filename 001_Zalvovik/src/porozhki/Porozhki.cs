/*
 * Places door threshold family instances at doors that separate rooms with different floor
 * finishes in the active Revit document, and can also add a schedule of them. PorozhkiViewModel
 * asks PorozhkiService for the number of candidate doors. It then opens a progress window whose
 * maximum comes from GetProgressMaximum and calls Run. Run selects the candidate doors and
 * measures each opening inside a transaction that is always rolled back. It then creates and types
 * the thresholds in a second transaction and, if asked, builds the schedule in a third.
 * CreateThresholds throws when no type of the threshold family exists, which
 * EnsureThresholdFamilyLoaded can prevent by downloading and loading it first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Zalvovik;
using Settings = Zalvovik.Settings;
using Zalvovik.Otdelka;

namespace porozhki
{
    /// <summary>
    /// Keeps the UI application and the active document captured at construction; every query and
    /// transaction below runs against that one document.
    /// </summary>
    public class PorozhkiService
    {
        /// <summary>
        /// These names are compared as exact strings: the family name against each generic model
        /// type, and the parameter names through LookupParameter on placed instances and against
        /// schedulable field names.
        /// </summary>
        private const string ThresholdFamilyName = "Th_Дверной порог";
        private const string ThresholdLengthParameterName = "Длина порога";
        private const string ThresholdSharedLengthParameterName = "Th_Длина порога";
        private const string ThresholdTypeParameterName = "Th_Тип дверного порога";
        private readonly UIApplication _uiApp;
        private readonly Document _document;

        public PorozhkiService(ExternalCommandData commandData)
        {
            _uiApp = commandData.Application;
            _document = _uiApp.ActiveUIDocument.Document;
        }

        /// <summary>
        /// Runs the whole candidate selection again on every call, so the count reflects the model
        /// at the moment of the call.
        /// </summary>
        public int GetDoorCandidateCount()
        {
            return GetDoorCandidates().Count;
        }

        /// <summary>
        /// Counts one step per door while measuring, one per door while placing, plus the fixed
        /// steps 1–3 and one for the schedule; for 5 doors with a schedule that gives 5 * 2 + 4 =
        /// 14.
        /// </summary>
        public int GetProgressMaximum(bool createSchedule)
        {
            var doorCount = GetDoorCandidateCount();
            var commonStepsCount = createSchedule ? 4 : 3;
            return doorCount * 2 + commonStepsCount;
        }

        public bool EnsureThresholdFamilyLoaded()
        {
            // When the family is already present, nothing is shown or downloaded.
            if (HasThresholdFamily())
            {
                return true;
            }

            var dialog = new TaskDialog("Обратите внимание");
            dialog.MainContent = "В проекте не найдено семейство 'Th_Дверной порог'. Без него расстановка порожков невозможна. Сейчас произойдет загрузка этого семейства в проект.";
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.Cancel;

            // Any answer other than Yes returns false and leaves the model untouched.
            if (dialog.Show() != TaskDialogResult.Yes)
            {
                return false;
            }

            var familiesFolder = Path.Combine(Settings.Default.families_folder, "Families");
            try
            {
                // CreateDirectory succeeds when the folder already exists; a bad settings path or
                // missing access ends in a warning and false.
                Directory.CreateDirectory(familiesFolder);
            }
            catch
            {
                TaskDialog.Show("Предупреждение!", "Не получилось создать папку для загрузки семейств. Убедитесь, что в настройках указан корректный путь, и к этой папке возможен доступ.");
                return false;
            }

            var familyPath = Path.Combine(familiesFolder, "Th_Дверной порог.rfa");

            using (var webClient = new WebClient())
            {
                // Uses the system default proxy with the current Windows credentials, so the
                // download can pass through an authenticating proxy.
                IWebProxy webProxy = WebRequest.DefaultWebProxy;
                if (webProxy != null)
                {
                    webProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    webClient.Proxy = webProxy;
                }

                // DownloadFile overwrites any existing file at familyPath.
                webClient.DownloadFile("http://families.example/Th_Дверной порог.rfa", familyPath);
            }

            using (var transaction = new Transaction(_document, "Load Family"))
            {
                transaction.Start();
                _document.LoadFamily(familyPath, out var loadedFamily);
                // Only the first symbol id is examined, because the loop breaks after one pass;
                // that symbol is activated if inactive so it can be placed.
                foreach (var familySymbolId in loadedFamily.GetFamilySymbolIds())
                {
                    if (_document.GetElement(familySymbolId) is FamilySymbol familySymbol &&
                        !familySymbol.IsActive)
                    {
                        familySymbol.Activate();
                    }
                    break;
                }
                transaction.Commit();
            }
            TaskDialog.Show("Загрузка семейств", $"Загрузка семейства Th_Дверной порог.rfa завершена.\nЕго можно найти в папке: {familiesFolder}");
            return true;
        }

        /// <summary>
        /// Runs the whole process and reports how many candidate doors were found and how long the
        /// run took; exceptions from the measuring or placing steps propagate to the caller.
        /// </summary>
        public PorozhkiRunResult Run(string prefix, bool createSchedule, OperationProgressViewModel progress)
        {
            var doorIds = GetDoorCandidates();
            var stopwatch = Stopwatch.StartNew();
            // Step 1 of the progress; steps 2 and 3 are set inside CalculateDoorLengths.
            UpdateProgress(progress, 1, "Подготовка", $"Собрано дверей: {doorIds.Count}");
            var doorParameters = CalculateDoorLengths(doorIds, progress);
            // A null prefix is treated as an empty one, both for type marks and for the schedule
            // filter.
            CreateThresholds(doorParameters, prefix ?? string.Empty, progress);
            if (createSchedule)
            {
                UpdateProgress(progress, (progress?.Progress ?? 0) + 1, "Создание спецификации", "Формирование ведомости дверных порожков");
                CreateSchedule(prefix ?? string.Empty);
            }
            // The last update jumps to the maximum even when doors were skipped and fewer per-door
            // steps were reported.
            UpdateProgress(progress, progress?.ProgressMax ?? 0, "Завершение", "Готово");
            stopwatch.Stop();
            return new PorozhkiRunResult(doorIds.Count, stopwatch.Elapsed);
        }

        /// <summary>
        /// Returns true on the first generic model type whose family name matches exactly.
        /// </summary>
        private bool HasThresholdFamily()
        {
            var symbols = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>();

            foreach (var symbol in symbols)
            {
                var familyName = symbol.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString();
                if (familyName == ThresholdFamilyName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A door qualifies only if it has rooms on both sides, is hosted by a basic wall, and both
        /// rooms have a non-blank finish value that differs from the other side. Its level offset
        /// must also equal the lower offset of its FromRoom.
        /// </summary>
        private List<ElementId> GetDoorCandidates()
        {
            var doorIds = new List<ElementId>();
            var doors = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>();

            foreach (var door in doors)
            {
                if (door.FromRoom == null || door.ToRoom == null)
                {
                    continue;
                }

                // Hosts that are not walls, and walls whose kind is not Basic, are excluded.
                if (!(door.Host is Wall wall) || wall.WallType.Kind != WallKind.Basic)
                {
                    continue;
                }

                // The finish parameter name comes from settings; a missing parameter yields null
                // and the door is skipped.
                var fromRoomParameter = door.FromRoom.LookupParameter(Settings.Default.fl_finish);
                var toRoomParameter = door.ToRoom.LookupParameter(Settings.Default.fl_finish);
                var fromRoomFinish = fromRoomParameter?.AsString();
                var toRoomFinish = toRoomParameter?.AsString();
                if (string.IsNullOrWhiteSpace(fromRoomFinish) || string.IsNullOrWhiteSpace(toRoomFinish))
                {
                    continue;
                }

                // Both offsets are rounded to 5 decimals before the exact comparison, so values
                // such as 0.0000001 and 0 count as equal.
                var doorLevelOffset = Math.Round(door.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM).AsDouble(), 5);
                var fromRoomLevelOffset = Math.Round(door.FromRoom.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble(), 5);
                if (doorLevelOffset != fromRoomLevelOffset)
                {
                    continue;
                }

                if (fromRoomFinish == toRoomFinish)
                {
                    continue;
                }

                doorIds.Add(door.Id);
            }

            return doorIds;
        }

        /// <summary>
        /// Measures the opening width of each door on temporarily modified walls and returns only
        /// the lengths; every model change made here is rolled back.
        /// </summary>
        private List<DoorParams> CalculateDoorLengths(List<ElementId> doorIds, OperationProgressViewModel progress)
        {
            var parameters = new List<DoorParams>();
            using (var transaction = new Transaction(_document, "Подготовка порожков"))
            {
                try
                {
                    transaction.Start();
                    UpdateProgress(progress, 2, "Подготовка модели", "Разгруппировка элементов");

                    // The group types are copied to a list first because ungrouping changes the
                    // document while it is being iterated; this ungroups every placed group, not
                    // only the ones holding candidate doors.
                    foreach (var element in new FilteredElementCollector(_document).OfClass(typeof(GroupType)).ToList())
                    {
                        var groupType = (GroupType)element;
                        if (!(groupType.Groups.Size > 0))
                        {
                            continue;
                        }

                        foreach (Group group in groupType.Groups)
                        {
                            group.UngroupMembers();
                        }
                    }

                    // Regenerates so that the ungrouped elements and their geometry are up to date
                    // before the walls are edited.
                    _document.Regenerate();
                    UpdateProgress(progress, 3, "Подготовка модели", "Корректировка стен под расчет");

                    foreach (var doorId in doorIds)
                    {
                        if (!(_document.GetElement(doorId) is FamilyInstance door) || door.Host == null)
                        {
                            continue;
                        }

                        // A failure on one wall is swallowed so the other walls are still
                        // adjusted; that door is still measured below.
                        try
                        {
                            var baseOffsetParameter = door.Host.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                            // A parameter tied to a global parameter is dissociated first so that
                            // the Set call below can change it.
                            if (baseOffsetParameter.GetAssociatedGlobalParameter() != null)
                            {
                                baseOffsetParameter.DissociateFromGlobalParameter();
                            }
                            // Lowers the wall base to -3.0 in internal units so that the edges
                            // read by GetDoorLength come from the changed wall geometry.
                            baseOffsetParameter.Set(-3.0);

                            // When the wall was created in an earlier phase (lower sequence
                            // number) than the door, the wall is moved to the door's phase.
                            if (_document.GetElement(door.Host.CreatedPhaseId) is Phase wallPhase &&
                                _document.GetElement(door.CreatedPhaseId) is Phase doorPhase &&
                                wallPhase.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger() <
                                doorPhase.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger())
                            {
                                door.Host.CreatedPhaseId = door.CreatedPhaseId;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Regenerates so that the wall geometry read by GetDoorLength reflects the new
                    // offsets and phases.
                    _document.Regenerate();

                    foreach (var doorId in doorIds)
                    {
                        if (!(_document.GetElement(doorId) is FamilyInstance door) ||
                            !(door.Location is LocationPoint doorLocation))
                        {
                            continue;
                        }

                        var doorLength = GetDoorLength(door, doorLocation.Point);
                        parameters.Add(new DoorParams(door.Id, doorLength));
                        UpdateProgress(progress, (progress?.Progress ?? 0) + 1, "Расчет длин", $"Обрабатывается дверь: {door.Name}");
                    }

                    // Discards the ungrouping, offsets and phase changes, leaving the model as it
                    // was; only the computed lengths in parameters survive.
                    transaction.RollBack();
                }
                catch
                {
                    // On any failure the transaction is rolled back if it started and the
                    // exception is rethrown, so Run stops before any threshold is created.
                    if (transaction.HasStarted())
                    {
                        transaction.RollBack();
                    }

                    throw;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Places one threshold per measured door in a single transaction and then gives each one a
        /// type mark built from its length. Per-door failures are collected and shown only after
        /// the commit.
        /// </summary>
        private void CreateThresholds(List<DoorParams> doorParameters, string prefix, OperationProgressViewModel progress)
        {
            var doorLengths = new List<double>();
            var thresholdIds = new List<ElementId>();
            var creationErrors = new List<string>();

            using (var transaction = new Transaction(_document, "Создание порожков"))
            {
                transaction.Start();

                var symbol = GetThresholdSymbol();
                if (symbol == null)
                {
                    // The run stops here without using another generic model family, so a missing
                    // family type places no thresholds at all.
                    throw new InvalidOperationException($"В проекте не найден тип семейства '{ThresholdFamilyName}'. Команда не будет использовать первое попавшееся семейство категории 'Обобщенные модели', потому что это приводит к массовым ошибкам создания порожков.");
                }

                // The type must be active and the document regenerated before NewFamilyInstance
                // can place it.
                symbol.Activate();
                _document.Regenerate();

                foreach (var doorParameter in doorParameters)
                {
                    // Doors that were deleted, are not point-based, or are no longer hosted by a
                    // wall are skipped without any error message.
                    if (!(_document.GetElement(doorParameter.DoorId) is FamilyInstance door) ||
                        !(door.Location is LocationPoint doorLocation) ||
                        !(door.Host is Wall wall))
                    {
                        continue;
                    }

                    UpdateProgress(progress, (progress?.Progress ?? 0) + 1, "Создание порожков", $"Размещение порожка для двери: {door.Name}");

                    // Each door gets its own sub-transaction, so a failure undoes only that door's
                    // partly created threshold while the others are kept.
                    using (var subTransaction = new SubTransaction(_document))
                    {
                        try
                        {
                            subTransaction.Start();
                            var point = doorLocation.Point;
                            // The instance is placed at the door point on the door's level, with
                            // the wall orientation as its reference direction.
                            var threshold = _document.Create.NewFamilyInstance(point, symbol, wall.Orientation, _document.GetElement(door.LevelId), StructuralType.NonStructural);

                            var axisLine = Line.CreateBound(new XYZ(point.X, point.Y, 0), new XYZ(point.X, point.Y, 30));
                            // Turns the threshold a quarter turn (π/2 radians) about a vertical
                            // axis through the door point.
                            ElementTransformUtils.RotateElement(_document, threshold.Id, axisLine, 1.5707963267948966);

                            var thresholdLengthParameters = GetThresholdLengthParameters(threshold);
                            if (thresholdLengthParameters.Count == 0)
                            {
                                // Thrown so that the catch below rolls this threshold back instead
                                // of leaving one with no length set.
                                throw new InvalidOperationException($"У экземпляра порожка нет доступного параметра '{ThresholdLengthParameterName}' или '{ThresholdSharedLengthParameterName}'.");
                            }

                            // When both length parameters are writable, both receive the same
                            // measured value.
                            foreach (var thresholdLengthParameter in thresholdLengthParameters)
                            {
                                thresholdLengthParameter.Set(doorParameter.DoorLength);
                            }
                            // Distinct lengths are collected by exact equality; each distinct
                            // value later becomes one type mark.
                            if (!doorLengths.Contains(doorParameter.DoorLength))
                            {
                                doorLengths.Add(doorParameter.DoorLength);
                            }
                            thresholdIds.Add(threshold.Id);
                            subTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rolls back only when the sub-transaction is still open; the
                            // exception is recorded for the report and the loop goes on.
                            if (subTransaction.GetStatus() == TransactionStatus.Started)
                            {
                                subTransaction.RollBack();
                            }

                            var errorMessage = FormatThresholdCreationError(door, ex);
                            creationErrors.Add(errorMessage);
                        }
                    }
                }

                // Sorted ascending and numbered from 1: lengths 0.9, 0.8, 0.9 give the distinct
                // list 0.8, 0.9, so with prefix ПГ- the 0.8 thresholds get ПГ-1 and the 0.9 ones
                // get ПГ-2.
                doorLengths.Sort();
                UpdateProgress(progress, progress?.Progress ?? 0, "Маркировка", "Присвоение типов дверным порожкам");
                for (var lengthIndex = 0; lengthIndex < doorLengths.Count; lengthIndex++)
                {
                    var doorLength = doorLengths[lengthIndex];
                    var thresholdType = prefix + (lengthIndex + 1);
                    foreach (var thresholdId in thresholdIds)
                    {
                        var threshold = _document.GetElement(thresholdId);
                        var thresholdLengthParameter = GetPrimaryThresholdLengthParameter(threshold);
                        var thresholdTypeParameter = GetThresholdTypeParameter(threshold);

                        // The length is read back from the primary parameter and compared with a
                        // tolerance of 0.000001; thresholds whose type parameter is missing or
                        // read-only stay unmarked.
                        if (thresholdLengthParameter != null &&
                            thresholdTypeParameter != null &&
                            !thresholdTypeParameter.IsReadOnly &&
                            Math.Abs(thresholdLengthParameter.AsDouble() - doorLength) < 0.000001)
                        {
                            thresholdTypeParameter.Set(thresholdType);
                        }
                    }
                }

                // Commits before showing errors, so the report never blocks the transaction.
                transaction.Commit();
            }

            if (creationErrors.Count > 0)
            {
                ShowThresholdCreationErrors(creationErrors);
            }
        }

        /// <summary>
        /// Creates a non-itemized generic model schedule grouped by threshold type, filtered to the
        /// given prefix, and then opens it as the active view.
        /// </summary>
        private void CreateSchedule(string prefix)
        {
            var uiDocument = _uiApp.ActiveUIDocument;
            using (var transaction = new Transaction(_document, "Создание ведомости дверных порожков"))
            {
                transaction.Start();

                // The schedule covers the generic model category and uses no area scheme.
                var schedule = ViewSchedule.CreateSchedule(_document, CreateElementId(BuiltInCategory.OST_GenericModel), ElementId.InvalidElementId);
                // A random number in the name makes a clash with a schedule from an earlier run
                // unlikely.
                schedule.Name = $"Th_{new Random().Next()} Ведомость дверных порожков";
                // Without itemizing, rows that share the same sort/group values are merged, so
                // each threshold type shows as one row.
                schedule.Definition.IsItemized = false;

                ScheduleFieldId typeFieldId = null;
                ScheduleFieldId lengthFieldId = null;
                ScheduleFieldId sharedLengthFieldId = null;
                ScheduleFieldId commentsFieldId = null;
                var prefixFilterAdded = false;

                foreach (var field in schedule.Definition.GetSchedulableFields())
                {
                    // The type field is added only until sorting and the filter succeed; if either
                    // throws, the flag stays false and a later field with the same name is tried
                    // again.
                    if (field.GetName(_document) == ThresholdTypeParameterName && !prefixFilterAdded)
                    {
                        var addedField = schedule.Definition.AddField(field);
                        typeFieldId = addedField.FieldId;
                        try
                        {
                            schedule.Definition.AddSortGroupField(new ScheduleSortGroupField(addedField.FieldId));
                            // Keeps only elements whose type mark begins with the prefix used for
                            // this run.
                            schedule.Definition.AddFilter(new ScheduleFilter(addedField.FieldId, ScheduleFilterType.BeginsWith, prefix));
                            prefixFilterAdded = true;
                        }
                        catch
                        {
                        }
                    }

                    if (field.GetName(_document) == ThresholdLengthParameterName)
                    {
                        var addedLengthField = schedule.Definition.AddField(field);
                        lengthFieldId = addedLengthField.FieldId;
                    }

                    if (field.GetName(_document) == ThresholdSharedLengthParameterName)
                    {
                        var addedSharedLengthField = schedule.Definition.AddField(field);
                        sharedLengthFieldId = addedSharedLengthField.FieldId;
                    }

                    // The field matched by this fixed parameter id is stored as the comments
                    // column.
                    if (field.ParameterId == CreateElementId(-1152353))
                    {
                        var addedCommentsField = schedule.Definition.AddField(field);
                        commentsFieldId = addedCommentsField.FieldId;
                    }
                }

                try
                {
                    // Fields that were never found stay null and are dropped from the order; a
                    // failure here leaves the order in which the fields were added.
                    schedule.Definition.SetFieldOrder((IList<ScheduleFieldId>)new ScheduleFieldId[] { typeFieldId, lengthFieldId, sharedLengthFieldId, commentsFieldId }
                        .Where(fieldId => fieldId != null)
                        .ToList());
                }
                catch
                {
                }

                transaction.Commit();
                // Switching the active view happens after the commit.
                uiDocument.ActiveView = schedule;
            }
        }

        /// <summary>
        /// Builds an id from the numeric value of a built-in category.
        /// </summary>
        private static ElementId CreateElementId(BuiltInCategory category)
        {
            return new ElementId((long)category);
        }

        private static ElementId CreateElementId(int value)
        {
            return new ElementId((long)value);
        }

        /// <summary>
        /// Returns the first generic model type whose family name matches exactly, in collector
        /// order, or null.
        /// </summary>
        private FamilySymbol GetThresholdSymbol()
        {
            var symbols = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>();

            foreach (var symbol in symbols)
            {
                var familyName = symbol.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString();
                if (familyName == ThresholdFamilyName)
                {
                    return symbol;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects both length parameters when present and writable; an empty list means the
        /// threshold cannot take a length.
        /// </summary>
        private static List<Parameter> GetThresholdLengthParameters(Element threshold)
        {
            var parameters = new List<Parameter>();
            AddWritableParameter(parameters, threshold?.LookupParameter(ThresholdLengthParameterName));
            AddWritableParameter(parameters, threshold?.LookupParameter(ThresholdSharedLengthParameterName));
            return parameters;
        }

        /// <summary>
        /// Prefers the non-shared length parameter and falls back to the shared one; it is only
        /// read, so read-only parameters are accepted.
        /// </summary>
        private static Parameter GetPrimaryThresholdLengthParameter(Element threshold)
        {
            if (threshold == null)
            {
                return null;
            }

            return threshold.LookupParameter(ThresholdLengthParameterName) ?? threshold.LookupParameter(ThresholdSharedLengthParameterName);
        }

        private static void AddWritableParameter(List<Parameter> parameters, Parameter parameter)
        {
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameters.Add(parameter);
            }
        }

        private static Parameter GetThresholdTypeParameter(Element threshold)
        {
            return threshold?.LookupParameter(ThresholdTypeParameterName);
        }

        private static string FormatThresholdCreationError(FamilyInstance door, Exception exception)
        {
            return $"Не удалось создать порожек для двери Id {door.Id?.ToString()} ('{door.Name}'): {exception.Message}";
        }

        /// <summary>
        /// Lists at most the first 20 messages, with the total count shown above them.
        /// </summary>
        private static void ShowThresholdCreationErrors(List<string> creationErrors)
        {
            var message = new StringBuilder();
            message.AppendLine("Часть порожков не удалось создать.");
            message.AppendLine($"Количество ошибок: {creationErrors.Count}");
            message.AppendLine();
            foreach (var error in creationErrors.Take(20))
            {
                message.AppendLine(error);
            }

            if (creationErrors.Count > 20)
            {
                message.AppendLine("...");
                message.AppendLine("Показаны первые 20 ошибок.");
            }

            TaskDialog.Show("Предупреждение", message.ToString());
        }

        /// <summary>
        /// Finds the edge of the host wall solids whose midpoint lies nearest the door point and
        /// returns that edge's length. For example, midpoints at 0.3 (edge 0.9 long) and 0.5 (edge
        /// 2.0 long) return 0.9.
        /// </summary>
        private double GetDoorLength(FamilyInstance door, XYZ doorPoint)
        {
            // Edges whose midpoint is 1000 or more from the door point are ignored; with no such
            // edge or no solid the result stays 0.
            var minDistance = 1000.0;
            var doorLength = 0.0;
            foreach (var geometryObject in door.Host.get_Geometry(new Options()))
            {
                if (!(geometryObject is Solid solid))
                {
                    continue;
                }

                foreach (Edge edge in solid.Edges)
                {
                    var middlePoint = edge.AsCurve().Evaluate(0.5, true);
                    var distance = doorPoint.DistanceTo(middlePoint);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        doorLength = edge.AsCurve().Length;
                    }
                }
            }

            return doorLength;
        }

        /// <summary>
        /// Does nothing without a progress model; values above the maximum are clamped to it.
        /// </summary>
        private static void UpdateProgress(OperationProgressViewModel progress, int value, string stage, string status)
        {
            if (progress == null)
            {
                return;
            }

            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.ProgressText = $"{progress.Progress} / {progress.ProgressMax}";
            progress.StageText = stage;
            progress.StatusText = status;
            // An empty invoke at Render priority lets the dispatcher run pending higher-priority
            // work, so the progress window can repaint while this command keeps the thread busy.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }

        /// <summary>
        /// Pairs a door id with its measured length, carrying data from the rolled-back measuring
        /// step into the placing step.
        /// </summary>
        private sealed class DoorParams
        {
            public DoorParams(ElementId doorId, double doorLength)
            {
                DoorId = doorId;
                DoorLength = doorLength;
            }

            public ElementId DoorId { get; }

            public double DoorLength { get; }
        }
    }

    /// <summary>
    /// Holds the candidate door count and the elapsed time of one run; the count includes doors
    /// whose threshold failed.
    /// </summary>
    public sealed class PorozhkiRunResult
    {
        public PorozhkiRunResult(int processedDoors, TimeSpan elapsed)
        {
            ProcessedDoors = processedDoors;
            Elapsed = elapsed;
        }

        public int ProcessedDoors { get; }

        public TimeSpan Elapsed { get; }
    }

    /// <summary>
    /// Backs the start dialog: holds the prefix and schedule choice, runs the service behind a
    /// progress window, and closes the dialog through CloseWindow.
    /// </summary>
    public class PorozhkiViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly PorozhkiService _service;
        private bool _createSchedule;
        private string _summaryText;
        private string _prefix = "ПГ-";

        public PorozhkiViewModel(ExternalCommandData commandData, PorozhkiService service)
        {
            _commandData = commandData;
            _service = service;
            // The summary is computed once, when the dialog is built, and is not refreshed
            // afterwards.
            var doorCount = _service.GetDoorCandidateCount();
            _summaryText = $"Предполагается разместить {doorCount} порожков";

            RunCommand = new RelayCommand(Run);
            CancelCommand = new RelayCommand(Cancel);
        }

        public Action<bool> CloseWindow { get; set; }

        public string Prefix
        {
            get => _prefix;
            set
            {
                _prefix = value;
                OnPropertyChanged(nameof(Prefix));
            }
        }

        public bool CreateSchedule
        {
            get => _createSchedule;
            set
            {
                _createSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
            }
        }

        public string SummaryText
        {
            get => _summaryText;
            set
            {
                _summaryText = value;
                OnPropertyChanged(nameof(SummaryText));
            }
        }

        public ICommand RunCommand { get; }

        public ICommand CancelCommand { get; }

        private void Run()
        {
            // Math.Max keeps the maximum at 1 or more, so a run with no doors still has a valid
            // progress range.
            var maximum = Math.Max(_service.GetProgressMaximum(CreateSchedule), 1);
            var progress = new OperationProgressViewModel
            {
                WindowTitle = "Размещение порожков",
                Message = "Идет подготовка модели, расчет длин и создание дверных порожков.",
                StageText = "Подготовка",
                StatusText = "Сбор исходных данных",
                Progress = 0,
                ProgressMax = maximum,
                ProgressText = $"0 / {maximum}",
                CanCancel = false,
            };

            // The progress window is owned by the main Revit window so that it stays in front of
            // it.
            var progressWindow = new OperationProgressWindow(progress, RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                var result = _service.Run(Prefix, CreateSchedule, progress);
                TaskDialog.Show("Создание порожков", $"Работа скрипта заняла {result.Elapsed.TotalSeconds.ToString("0.##", CultureInfo.InvariantCulture)} секунд");
                // The dialog closes with true only after a successful run.
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                // On failure the message is shown and the dialog stays open, so the user can
                // change settings and try again.
                TaskDialog.Show("Ошибка", ex.Message);
            }
            finally
            {
                // The progress window is closed on both success and failure.
                progressWindow.Close();
            }
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }
    }
}
