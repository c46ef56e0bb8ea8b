/*
 * Builds floor finish schedules in the active Revit document. It first counts the distinct values
 * of a user-chosen filter parameter to decide how many main schedules to make. Then, in one
 * transaction, it marks older stair finishes and merges their rows. Next it creates one
 * non-itemized main schedule per value, each in its own transaction, then an optional separate
 * stair schedule, and finally activates every created view. The two schedule kinds split the
 * finish floors by the stair flag: main schedules keep floors whose flag is not YesValue, and the
 * stair schedule keeps only those whose flag equals it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace drafting
{
    /// <summary>
    /// Has no instance state; its members share only the name and value constants below, so a
    /// changed constant changes every lookup, filter and write that uses it.
    /// </summary>
    public class Draft_CreateSchedule
    {
        /// <summary>
        /// Every lookup of these parameters is by name (LookupParameter or
        /// SchedulableField.GetName), so each constant must match the parameter name in the project
        /// exactly or the related field, filter or write is silently skipped.
        /// </summary>
        private const string RoomListParameterName = "Th_В каких помещениях";
        private const string FinishElementParameterName = "Th_Элемент отделки";
        private const string FinishAreaParameterName = "Th_Площадь элемента отделки";
        private const string FloorScheduleNumberParameterName = "Th_Номер пола для экспликации";
        private const string FloorScheduleCompositionParameterName = "Th_Состав пола для экспликации";
        private const string StairFinishFlagParameterName = "Th_Служит отделкой лестницы";
        /// <summary>
        /// Compared case-insensitively with DirectShape.ApplicationId, so riser shapes count as
        /// stair finishes even when none of their names or texts contains a stair marker.
        /// </summary>
        private const string StairRiserDirectShapeApplicationId = "FensaTor.StairRiserFinish";
        /// <summary>
        /// The one value written to the stair flag and the one compared by every schedule filter
        /// and flag check; the C# checks ignore case, while the schedule filters compare through
        /// Revit's own filter rules.
        /// </summary>
        private const string YesValue = "Да";

        /// <summary>
        /// Takes the document from commandData, and FilterFloors and selectedFilterParameter from
        /// Draft_MainClasses. Throws InvalidOperationException when a transaction is already open
        /// or a required field is missing. Each main schedule is committed on its own, so if
        /// iteration i throws, the schedules from earlier iterations stay in the document and are
        /// not activated.
        /// </summary>
        public void CreateScheduleFloors(ExternalCommandData commandData, DraftMainClass Draft_MainClasses)
        {
            Document document = commandData.Application.ActiveUIDocument.Document;
            UIApplication uiapp = commandData.Application;
            UIDocument uiDocument = uiapp.ActiveUIDocument;
            // One unfiltered schedule is the default when filtering is off or no value is found.
            int number = 1;
            // Holds distinct filter values in first-seen order; position i in this list is the
            // value used by the i-th schedule.
            List<string> selectedFilterParameterValue = new List<string>();

            // Считаем, сколько будем создавать экспликаций полов
            if (Draft_MainClasses.FilterFloors)
            {
                // Only Floor instances are read. Elements without the parameter, or whose AsString
                // gives null (as it does for non-string storage), add nothing; duplicates are
                // dropped with ordinal, case-sensitive string equality, so "A", "B", "A" gives [A,
                // B] and number = 2.
                FilteredElementCollector floors_Collector = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Floors).OfClass(typeof(Floor));
                foreach (Element element in floors_Collector)
                {
                    Parameter param = element.LookupParameter(Draft_MainClasses.selectedFilterParameter);
                    if (param == null) continue;

                    string str = param.AsString();
                    if (str == null) continue;

                    if (!selectedFilterParameterValue.Contains(param.AsString())) selectedFilterParameterValue.Add(param.AsString());
                }
                // With no values found, number stays 1 and the single schedule gets no value
                // filter.
                if (selectedFilterParameterValue.Any()) number = selectedFilterParameterValue.Count();
            }

            // Получение некоторых параметров экспликаций
            ElementId editType = null;
            ElementId imageType = null;
            List<ViewSchedule> createdSchedules = new List<ViewSchedule>();

            // Precondition: the document holds at least one FloorType, because parameter ids are
            // read from the first one. The id matching draft_FltImage later selects the image
            // column by ParameterId; if that type lacks it, imageType stays null and the
            // image-field check after the field loop throws.
            var typeCollector = new FilteredElementCollector(document).OfClass(typeof(FloorType));
            var typeParams = typeCollector.FirstElement().Parameters;
            foreach (Parameter param in typeParams)
            {
                if (param.Definition.Name == Zalvovik.Settings.Default.draft_FltNum)
                {
                    editType = param.Id;
                }

                if (param.Definition.Name == Zalvovik.Settings.Default.draft_FltImage)
                {
                    imageType = param.Id;
                }
            }

            // Transaction.Start cannot run inside an open transaction, so this stops early, before
            // anything in the model is changed.
            if (document.IsModifiable)
            {
                throw new InvalidOperationException(
                    "Документ уже находится в изменяемом состоянии. Экспликация полов должна запускаться из внешней команды без открытой транзакции.");
            }

            // Backfill must run before normalization, because NormalizeStairFinishRows picks
            // elements by the flag that the backfill sets. Committing here, before any schedule
            // exists, makes those flags and the merged values visible to the schedule filters. On
            // any failure the changes are rolled back and the exception rethrown, so no schedule
            // is created.
            using (Transaction transaction = new Transaction(document, "Подготовка экспликации полов"))
            {
                try
                {
                    transaction.Start();
                    BackfillLegacyStairFinishFlags(document);
                    NormalizeStairFinishRows(document);
                    transaction.Commit();
                }
                catch
                {
                    if (transaction.HasStarted())
                    {
                        transaction.RollBack();
                    }

                    throw;
                }
            }

            // One schedule per filter value, each in its own transaction.
            for (int i = 0; i < number; i++)
            {
                Transaction trans = new Transaction(document, "Создание экспликации полов");
                trans.Start();

                // Создаем шедул
                ViewSchedule vs = ViewSchedule.CreateSchedule(document, new ElementId(BuiltInCategory.OST_Floors), ElementId.InvalidElementId);
                // Eight hex digits of a new GUID keep the schedule name unique in the document
                // across repeated runs; the name is "Th_" + marker + fixed title + the filter
                // value, if any.
                string TH_Marker = Guid.NewGuid().ToString("N").Substring(0, 8); // Переименовываем, добавив префикс Th_
                string parameterValue = "";
                if (Draft_MainClasses.FilterFloors & selectedFilterParameterValue.Any()) parameterValue = selectedFilterParameterValue[i];
                vs.Name = "Th_" + TH_Marker + " Экспликация полов " + parameterValue;
                // Non-itemized: rows with equal sort and group values collapse into one row, which
                // is why the area field below shows totals.
                vs.Definition.IsItemized = false;

                // Устанавливаем порядок созданных параметров в спецификации
                ScheduleFieldId[] scheduleFieldIds = new ScheduleFieldId[8];
                if (Draft_MainClasses.FilterFloors)
                    scheduleFieldIds = new ScheduleFieldId[9];

                // Создаем поля, сортировку и фильтры и проставляем для них значения из параметров данного пола
                ScheduleSortGroupField sortGroupField1 = new ScheduleSortGroupField();
                ScheduleSortGroupField sortGroupField2 = new ScheduleSortGroupField();
                bool hasGeneratedFinishFilter = false;
                bool hasArea = false;
                bool hasEditTypeField = false;
                bool hasImageTypeField = false;
                bool hasCompositionField = false;
                bool hasStairFinishFilter = false;
                // Each schedulable field is tested against every criterion separately. If a name
                // matches more than one schedulable field, each match is added, and the later one
                // takes the slot.
                foreach (SchedulableField sf in vs.Definition.GetSchedulableFields())
                {
                    ScheduleField sField;

                    // Добавляем параметр для группировки элементов и устанавливаем видимость для группы
                    if (sf.ParameterId == new ElementId(BuiltInParameter.SLAB_SHAPE_EDIT_SCHEDULE))
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.IsHidden = true;
                        sortGroupField1 = new ScheduleSortGroupField(sField.FieldId);
                        sortGroupField1.ShowHeader = true;

                        scheduleFieldIds[0] = sField.FieldId;
                    }

                    // Добавляем параметр списка помещений 
                    if (sf.GetName(document) == RoomListParameterName)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.ColumnHeading = "Номер помещения";
                        sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(25);

                        scheduleFieldIds[1] = sField.FieldId;
                    }

                    // Добавляем параметр для сортировки и группировки по порядковому номеру пола для экспликации.
                    if (sf.GetName(document) == FloorScheduleNumberParameterName)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.ColumnHeading = "Тип пола";
                        sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(15);
                        sortGroupField2 = new ScheduleSortGroupField(sField.FieldId);
                        hasEditTypeField = true;

                        scheduleFieldIds[2] = sField.FieldId;
                    }

                    // Добавляем параметр для схемы или типа по серии
                    if (sf.ParameterId == imageType)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.ColumnHeading = "Схема пола или тип по серии";
                        sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(50);
                        hasImageTypeField = true;

                        scheduleFieldIds[3] = sField.FieldId;
                    }

                    // Добавляем параметр состава из элементов и устанавливаем ему значение из документа
                    if (sf.GetName(document) == FloorScheduleCompositionParameterName)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.ColumnHeading = "Данные элементов пола";
                        sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(75);
                        hasCompositionField = true;

                        scheduleFieldIds[4] = sField.FieldId;
                    }

                    // Добавляем параметр площади пола и указываем число с округлением до 1 знака после запятой
                    if (sf.ParameterId == new ElementId(BuiltInParameter.HOST_AREA_COMPUTED))
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.ColumnHeading = "Площадь м2";
                        sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(20);
                        sField.DisplayType = ScheduleFieldDisplayType.Totals;
                        hasArea = true;

                        scheduleFieldIds[5] = sField.FieldId;
                    }

                    // Добавляем фильтр для отсева пола не для проставки
                    if (sf.GetName(document) == FinishElementParameterName)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.IsHidden = true; // Чтобы не выводилась в спецификацию
                        ScheduleFilter filter = new ScheduleFilter(sField.FieldId, ScheduleFilterType.Equal, YesValue);
                        vs.Definition.AddFilter(filter);
                        hasGeneratedFinishFilter = true;

                        scheduleFieldIds[6] = sField.FieldId;
                    }

                    // Hidden NotEqual filter that is the exact opposite of the stair schedule's
                    // Equal filter on the same flag, so a stair finish lands in only one of the
                    // two schedules.
                    if (sf.GetName(document) == StairFinishFlagParameterName)
                    {
                        sField = vs.Definition.AddField(sf);
                        sField.IsHidden = true;
                        ScheduleFilter filter = new ScheduleFilter(sField.FieldId, ScheduleFilterType.NotEqual, YesValue);
                        vs.Definition.AddFilter(filter);
                        hasStairFinishFilter = true;

                        scheduleFieldIds[7] = sField.FieldId;
                    }

                    // The field is added hidden even with no collected values; in that case no
                    // value filter is added and the schedule lists all finish floors.
                    if (Draft_MainClasses.FilterFloors)
                    {
                        if (sf.GetName(document) == Draft_MainClasses.selectedFilterParameter)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.IsHidden = true;
                            if (Draft_MainClasses.FilterFloors & selectedFilterParameterValue.Any())
                            {
                                ScheduleFilter filter = new ScheduleFilter(sField.FieldId, ScheduleFilterType.Equal, selectedFilterParameterValue[i]);
                                vs.Definition.AddFilter(filter);
                            }

                            scheduleFieldIds[8] = sField.FieldId;
                        }
                    }
                }

                // Each check rolls back before throwing, so the half-built schedule is discarded.
                // The order of the checks decides which message the user sees when several
                // parameters are missing.
                if (!hasGeneratedFinishFilter)
                {
                    trans.RollBack();
                    throw new InvalidOperationException(
                        "Не найден параметр \"Th_Элемент отделки\" для фильтрации экспликации полов. Спецификация не создана, чтобы не включить в нее лишние перекрытия.");
                }

                if (!hasStairFinishFilter)
                {
                    trans.RollBack();
                    throw new InvalidOperationException(
                        "Не найден параметр \"Th_Служит отделкой лестницы\" для разделения обычной экспликации полов и экспликации полов на лестнице. Запустите создание общих параметров и повторите команду.");
                }

                if (!hasArea)
                {
                    trans.RollBack();
                    throw new InvalidOperationException(
                        "Не найден системный параметр площади для вывода экспликации полов. Проверьте состояние проекта и повторите команду.");
                }

                if (!hasEditTypeField || !hasImageTypeField || !hasCompositionField)
                {
                    trans.RollBack();
                    throw new InvalidOperationException(
                        "Не найдены экземплярные параметры экспликации пола. Запустите создание общих параметров и повторите команду.");
                }

                // Добавляем критерии сортировки и группировки
                vs.Definition.AddSortGroupField(sortGroupField1);
                vs.Definition.AddSortGroupField(sortGroupField2);

                // Устанавливаем порядок полей в спецификации из ранее заполненного массива
                IList<ScheduleFieldId> vsOrder = scheduleFieldIds;
                try
                {
                    vs.Definition.SetFieldOrder(vsOrder);
                }
                catch
                {
                }

                trans.Commit();
                createdSchedules.Add(vs);
            }

            // Runs only after all main schedules are committed. A failure here is shown in a
            // dialog, and the main schedules are still activated; null means no floor is flagged
            // as a stair finish.
            try
            {
                ViewSchedule stairScheduleFloors = CreateStairScheduleFloors(document);
                if (stairScheduleFloors != null)
                {
                    createdSchedules.Add(stairScheduleFloors);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show(
                    "Экспликация полов",
                    "Не удалось создать экспликацию полов на лестнице. Основная экспликация полов уже создана.\n\n" +
                    ex.Message + (ex.InnerException == null ? string.Empty : "\n\n" + ex.InnerException.Message));
            }

            ActivateCreatedSchedules(uiDocument, createdSchedules);
        }

        /// <summary>
        /// Makes each schedule the active view in turn, so the last one stays in front. It is
        /// called after every transaction has closed, and null entries are skipped.
        /// </summary>
        private static void ActivateCreatedSchedules(UIDocument uidoc, IEnumerable<ViewSchedule> schedules)
        {
            if (uidoc == null || schedules == null)
            {
                return;
            }

            foreach (ViewSchedule schedule in schedules.Where(schedule => schedule != null))
            {
                uidoc.ActiveView = schedule;
            }
        }

        /// <summary>
        /// Returns null when no floor carries the stair flag. Otherwise it builds one schedule of
        /// stair finishes only, with no per-value filter, whatever FilterFloors is. Its area comes
        /// from the finish-area parameter rather than the computed host area, and its columns
        /// follow the order in which the fields are found, not fixed slots.
        /// </summary>
        private ViewSchedule CreateStairScheduleFloors(Document doc)
        {
            if (!HasStairFinishes(doc))
            {
                return null;
            }

            string marker = Guid.NewGuid().ToString("N").Substring(0, 8);
            ViewSchedule vs = null;

            using (Transaction trans = new Transaction(doc, "Создание экспликации полов на лестнице"))
            {
                try
                {
                    trans.Start();
                    vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Floors), ElementId.InvalidElementId);
                    vs.Name = "Th_" + marker + " Экспликация полов на лестнице";
                    vs.Definition.IsItemized = false;

                    ScheduleFieldId scheduleNumberFieldId = null;
                    bool hasScheduleNumber = false;
                    bool hasComposition = false;
                    bool hasArea = false;
                    bool hasFinishFilter = false;
                    bool hasStairFilter = false;
                    // Filled in discovery order; the room list is optional and simply missing from
                    // it when not found.
                    List<ScheduleFieldId> order = new List<ScheduleFieldId>();

                    foreach (SchedulableField sf in vs.Definition.GetSchedulableFields())
                    {
                        ScheduleField sField;
                        if (sf.GetName(doc) == RoomListParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.ColumnHeading = "Номер помещения";
                            sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(25);
                            order.Add(sField.FieldId);
                        }

                        if (sf.GetName(doc) == FloorScheduleNumberParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.ColumnHeading = "Тип пола";
                            sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(15);
                            scheduleNumberFieldId = sField.FieldId;
                            hasScheduleNumber = true;
                            order.Add(sField.FieldId);
                        }

                        if (sf.GetName(doc) == FloorScheduleCompositionParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.ColumnHeading = "Данные элементов пола";
                            sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(75);
                            hasComposition = true;
                            order.Add(sField.FieldId);
                        }

                        if (sf.GetName(doc) == FinishAreaParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.ColumnHeading = "Площадь м2";
                            sField.GridColumnWidth = Core.Utils.ConvertMMToPounds(20);
                            sField.DisplayType = ScheduleFieldDisplayType.Totals;
                            hasArea = true;
                            order.Add(sField.FieldId);
                        }

                        if (sf.GetName(doc) == FinishElementParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.IsHidden = true;
                            vs.Definition.AddFilter(new ScheduleFilter(sField.FieldId, ScheduleFilterType.Equal, YesValue));
                            hasFinishFilter = true;
                            order.Add(sField.FieldId);
                        }

                        if (sf.GetName(doc) == StairFinishFlagParameterName)
                        {
                            sField = vs.Definition.AddField(sf);
                            sField.IsHidden = true;
                            // Equal on the stair flag keeps only the floors that the main
                            // schedules exclude.
                            vs.Definition.AddFilter(new ScheduleFilter(sField.FieldId, ScheduleFilterType.Equal, YesValue));
                            hasStairFilter = true;
                            order.Add(sField.FieldId);
                        }
                    }

                    // All five fields are required; the room column is not.
                    if (!hasScheduleNumber || !hasComposition || !hasArea || !hasFinishFilter || !hasStairFilter)
                    {
                        trans.RollBack();
                        throw new InvalidOperationException(
                            "Не удалось создать экспликацию полов на лестнице: отсутствуют обязательные параметры отделки.");
                    }

                    IList<ScheduleFieldId> vsOrder = order;
                    // Unlike the main schedules, a failure here is not swallowed: it reaches the
                    // catch, rolls back and goes up to the caller's dialog.
                    vs.Definition.SetFieldOrder(vsOrder);

                    if (hasScheduleNumber)
                    {
                        // Grouping with a header by floor number; together with non-itemized rows
                        // and summed area, each normalized composition shows as one row.
                        vs.Definition.AddSortGroupField(new ScheduleSortGroupField(scheduleNumberFieldId) { ShowHeader = true });
                    }

                    trans.Commit();
                    return vs;
                }
                catch
                {
                    // The check skips a second rollback when the validation branch has already
                    // rolled back before throwing.
                    if (trans.HasStarted())
                    {
                        trans.RollBack();
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// True when any floor instance (types excluded) has the stair flag equal to YesValue,
        /// ignoring case; a null document gives false.
        /// </summary>
        private static bool HasStairFinishes(Document doc)
        {
            if (doc == null)
            {
                return false;
            }

            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .Any(element => string.Equals(
                    element?.LookupParameter(StairFinishFlagParameterName)?.AsString(),
                    YesValue,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets the stair flag to YesValue on each floor instance that looks like a stair finish,
        /// and returns how many were changed. It must run inside an open transaction because it
        /// calls Parameter.Set. Elements whose flag is missing, read-only or already YesValue are
        /// left as they are.
        /// </summary>
        private int BackfillLegacyStairFinishFlags(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            int updated = 0;
            foreach (Element finish in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Floors)
                         .WhereElementIsNotElementType())
            {
                if (!IsLegacyStairFinishCandidate(doc, finish))
                {
                    continue;
                }

                Parameter flag = finish.LookupParameter(StairFinishFlagParameterName);
                if (flag == null || flag.IsReadOnly)
                {
                    continue;
                }

                if (string.Equals(flag.AsString(), YesValue, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                flag.Set(YesValue);
                updated++;
            }

            return updated;
        }

        /// <summary>
        /// An element is a candidate when it is a DirectShape with the riser application id, or
        /// when its type name, its own name, its schedule number or its composition contains a
        /// stair marker.
        /// </summary>
        private static bool IsLegacyStairFinishCandidate(Document doc, Element element)
        {
            if (element == null)
            {
                return false;
            }

            bool isStairRiserDirectShape = string.Equals(
                (element as DirectShape)?.ApplicationId,
                StairRiserDirectShapeApplicationId,
                StringComparison.OrdinalIgnoreCase);
            if (isStairRiserDirectShape)
            {
                return true;
            }

            Element type = doc.GetElement(element.GetTypeId());
            string typeName = type?.Name ?? string.Empty;
            string elementName = element.Name ?? string.Empty;
            string scheduleNumber = element.LookupParameter(FloorScheduleNumberParameterName)?.AsString() ?? string.Empty;
            string composition = element.LookupParameter(FloorScheduleCompositionParameterName)?.AsString() ?? string.Empty;

            return ContainsStairMarker(typeName) ||
                   ContainsStairMarker(elementName) ||
                   ContainsStairMarker(scheduleNumber) ||
                   ContainsStairMarker(composition);
        }

        /// <summary>
        /// Lowercases with invariant rules, then searches for either substring anywhere in the
        /// text; "Stair_Tread" gives true, and so does "Upstairs", since only a substring is
        /// needed. Blank text gives false.
        /// </summary>
        private static bool ContainsStairMarker(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.ToLowerInvariant();
            return normalized.Contains("лест") || normalized.Contains("stair");
        }

        /// <summary>
        /// Merges all flagged stair finishes into groups by trimmed composition, ignoring case.
        /// Each group gets one schedule number, one composition and the union of its rooms, written
        /// back to every member. Example: "Tile 10" with number "A-3" and rooms "101", and "tile 10
        /// " with no number and rooms "102,101", both end with "A-3" and "101; 102".
        /// </summary>
        private void NormalizeStairFinishRows(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            List<Element> stairFinishes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .Where(IsMarkedAsStairFinish)
                .ToList();

            if (!stairFinishes.Any())
            {
                return;
            }

            Dictionary<string, StairScheduleGroup> groupsByComposition = new Dictionary<string, StairScheduleGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (Element finish in stairFinishes)
            {
                string composition = NormalizeText(GetStringParameterValue(finish, FloorScheduleCompositionParameterName));
                // A finish with blank composition gets its own "element:<id>" key, so it is never
                // merged with another; its Composition stays empty and is written back empty.
                string compositionKey = string.IsNullOrWhiteSpace(composition)
                    ? "element:" + FormatElementIdValue(finish.Id)
                    : composition;

                if (!groupsByComposition.TryGetValue(compositionKey, out StairScheduleGroup group))
                {
                    group = new StairScheduleGroup();
                    groupsByComposition[compositionKey] = group;
                }

                group.Elements.Add(finish);
                if (string.IsNullOrWhiteSpace(group.Composition))
                {
                    group.Composition = composition;
                }

                // The first non-blank number seen in a group wins; differing numbers on later
                // members are overwritten below.
                string scheduleNumber = NormalizeText(GetStringParameterValue(finish, FloorScheduleNumberParameterName));
                if (string.IsNullOrWhiteSpace(group.ScheduleNumber) && !string.IsNullOrWhiteSpace(scheduleNumber))
                {
                    group.ScheduleNumber = scheduleNumber;
                }

                foreach (string roomNumber in SplitRoomNumbers(GetStringParameterValue(finish, RoomListParameterName)))
                {
                    group.RoomNumbers.Add(roomNumber);
                }
            }

            // Numbers already claimed by groups, compared ignoring case, so a fallback number
            // never repeats one of them.
            HashSet<string> usedNumbers = new HashSet<string>(groupsByComposition.Values
                .Select(group => NormalizeText(group.ScheduleNumber))
                .Where(number => !string.IsNullOrWhiteSpace(number)),
                StringComparer.OrdinalIgnoreCase);

            // Fallback numbers are handed out in dictionary enumeration order. Each group's values
            // are written before the next group is handled, so later fallback scans already see
            // them.
            foreach (StairScheduleGroup group in groupsByComposition.Values)
            {
                if (string.IsNullOrWhiteSpace(group.ScheduleNumber))
                {
                    group.ScheduleNumber = GenerateFallbackStairScheduleNumber(doc, usedNumbers);
                }

                // Ordinal sort ignoring case: "12", "101", "102" come out as "101; 102; 12",
                // because characters are compared one by one.
                string rooms = string.Join("; ", group.RoomNumbers.OrderBy(room => room, StringComparer.OrdinalIgnoreCase));
                foreach (Element finish in group.Elements)
                {
                    // Missing or read-only parameters are skipped for that element without error.
                    SetStringParameterValue(finish, FloorScheduleNumberParameterName, group.ScheduleNumber);
                    SetStringParameterValue(finish, FloorScheduleCompositionParameterName, group.Composition);
                    SetStringParameterValue(finish, RoomListParameterName, rooms);
                }
            }
        }

        private static bool IsMarkedAsStairFinish(Element element)
        {
            return string.Equals(
                element?.LookupParameter(StairFinishFlagParameterName)?.AsString(),
                YesValue,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on semicolon, comma, tab and line breaks, trims each part, and drops blanks and
        /// case-insensitive duplicates: "101, 102;101" gives 101 and 102. A space is not a
        /// separator, so "101 102" stays one entry.
        /// </summary>
        private static IEnumerable<string> SplitRoomNumbers(string roomsValue)
        {
            if (string.IsNullOrWhiteSpace(roomsValue))
            {
                return Enumerable.Empty<string>();
            }

            return roomsValue
                .Split(new[] { ';', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeText)
                .Where(room => !string.IsNullOrWhiteSpace(room))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The prefix comes from the draft_Prefix setting, or a built-in default when that is
        /// blank. It takes the largest number after the prefix among FloorType draft_FltNum values
        /// and floor instance schedule numbers, then counts up past usedNumbers and records the
        /// result. Example: types "P-1" and "P-4", an instance "P-2", and usedNumbers holding "P-5"
        /// give "P-6".
        /// </summary>
        private string GenerateFallbackStairScheduleNumber(Document doc, HashSet<string> usedNumbers)
        {
            string prefix = string.IsNullOrWhiteSpace(Zalvovik.Settings.Default.draft_Prefix)
                ? "П-"
                : Zalvovik.Settings.Default.draft_Prefix;
            int maxNumber = 0;

            foreach (FloorType type in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>())
            {
                maxNumber = Math.Max(maxNumber, ParseNumberAfterPrefix(
                    GetStringParameterValue(type, Zalvovik.Settings.Default.draft_FltNum),
                    prefix));
            }

            foreach (Element finish in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Floors)
                         .WhereElementIsNotElementType())
            {
                maxNumber = Math.Max(maxNumber, ParseNumberAfterPrefix(
                    GetStringParameterValue(finish, FloorScheduleNumberParameterName),
                    prefix));
            }

            string candidate;
            do
            {
                maxNumber++;
                candidate = prefix + maxNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            while (usedNumbers.Contains(candidate));

            usedNumbers.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Trims the value, removes the prefix if present (ignoring case), and parses the rest as
        /// an invariant integer; anything unparsable gives 0. Examples: "P-7" and "7" both give 7,
        /// while "P-7a" and "Q-3" give 0. A negative result such as "-3" never raises the Math.Max
        /// total above 0.
        /// </summary>
        private static int ParseNumberAfterPrefix(string value, string prefix)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            string bare = value.Trim();
            if (!string.IsNullOrEmpty(prefix) && bare.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                bare = bare.Substring(prefix.Length);
            }

            return int.TryParse(bare, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int number)
                ? number
                : 0;
        }

        /// <summary>
        /// Treats null and whitespace-only values as empty; otherwise returns the value trimmed at
        /// both ends.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Invariant culture keeps the numeric id free of culture-specific formatting inside
        /// grouping keys.
        /// </summary>
        private static string FormatElementIdValue(ElementId id)
        {
            return id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an empty string when the element, the name or the parameter is missing. String
        /// parameters give AsString, and others give AsValueString, the display-formatted text,
        /// which is how a numeric type number can still be parsed.
        /// </summary>
        private static string GetStringParameterValue(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }

            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null)
            {
                return string.Empty;
            }

            return parameter.StorageType == StorageType.String
                ? parameter.AsString() ?? string.Empty
                : parameter.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// A null value is written as an empty string; missing or read-only parameters are skipped,
        /// and the result of Set is not checked.
        /// </summary>
        private static void SetStringParameterValue(Element element, string parameterName, string value)
        {
            Parameter parameter = element?.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Mutable accumulator for one composition key: its member elements, case-insensitive room
        /// numbers, and the composition and number to write back.
        /// </summary>
        private sealed class StairScheduleGroup
        {
            public List<Element> Elements { get; } = new List<Element>();
            public HashSet<string> RoomNumbers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Composition { get; set; } = string.Empty;
            public string ScheduleNumber { get; set; } = string.Empty;
        }
    }
}
