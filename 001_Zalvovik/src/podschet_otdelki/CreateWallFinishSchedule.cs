/*
 * Builds a new Revit room schedule of finish data and opens it. Inside one transaction it creates
 * the schedule for the Rooms category and reads parameter ids from the first room in the document
 * to recognise the finish parameters named in Settings. It then walks every schedulable field,
 * adds the ones it recognises, and records each under a fixed slot number. After the loop the slot
 * numbers are sorted to set the column order, the transaction is committed, and the new schedule
 * becomes the active view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik;
using Settings = Zalvovik.Settings;

namespace podschet_otdelki
{
    public class CreateWallFinishSchedule
    {
        /// <summary>
        /// Needs an open active document. All changes happen inside the single transaction below,
        /// so if an API call throws before Commit, disposing the uncommitted transaction rolls
        /// everything back.
        /// </summary>
        public void CreateFinishSchedule(ExternalCommandData commandData)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Declared outside the using block because it is still needed after the transaction
            // ends, to activate the view.
            ViewSchedule schedule;

            // Создание транзакции
            using (Transaction transaction = new Transaction(doc, "Создание спецификации ведомости отделки"))
            {
                transaction.Start();

                // Создание спецификации
                schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rooms), ElementId.InvalidElementId);
                // InvalidElementId as the area scheme gives an ordinary room schedule. Random.Next
                // returns a non-negative int, so the name is the prefix, a number such as 184467,
                // then the title, and repeated runs are unlikely to reuse a name.
                Random ret_random = new Random();
                int num_random = ret_random.Next();
                schedule.Name = "Th_" + num_random + " Ведомость отделки";

                // Maps a slot number to the id of an added field. The keys, not the order in which
                // fields are met, decide the final column order; slot 18 puts the level column
                // last.
                Dictionary<int, ScheduleFieldId> scheduleFieldsOrder = new Dictionary<int, ScheduleFieldId>();

                ElementId param_kat_pozh = null; // Категория пожароопасности
                ElementId param_fl_finish = null; // Отделка пола
                ElementId param_wall_finish = null; // Отделка стен
                ElementId param_base_finish = null; // Отделка плинтуса
                ElementId param_ceil_finish = null; // Отделка потолка
                // Parameter ids come from one sample room only. If the document has no rooms, the
                // set is empty and all five ids stay null.
                Element firstRoom = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).FirstElement();
                ParameterSet roomParams = firstRoom != null ? firstRoom.Parameters : new ParameterSet(); // Получаем название параметров помещений
                foreach (Parameter roomParam in roomParams)
                {
                    // Names are compared exactly. If two parameters share a configured name, the
                    // one met later in the set wins.
                    if (roomParam.Definition.Name == Settings.Default.kat_pozh)
                    {
                        param_kat_pozh = roomParam.Id;
                    }
                    if (roomParam.Definition.Name == Settings.Default.fl_finish)
                    {
                        param_fl_finish = roomParam.Id;
                    }
                    if (roomParam.Definition.Name == Settings.Default.wall_finish)
                    {
                        param_wall_finish = roomParam.Id;
                    }
                    if (roomParam.Definition.Name == Settings.Default.base_finish)
                    {
                        param_base_finish = roomParam.Id;
                    }
                    if (roomParam.Definition.Name == Settings.Default.ceiling_finish)
                    {
                        param_ceil_finish = roomParam.Id;
                    }
                }

                // Обходим список доступных полей расписания
                foreach (SchedulableField field in schedule.Definition.GetSchedulableFields())
                {
                    // Если это название, то добавляем в расписание
                    ScheduleField scheduleField;
                    // Each test is a separate if, not else-if, so a field that matched two tests
                    // would be added twice. If two fields match the same slot, both are added but
                    // only the later id stays in the dictionary.
                    if (field.ParameterId == new ElementId(BuiltInParameter.ROOM_NAME))
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[0] = scheduleField.FieldId;
                    }
                    // Если это номер, то добавляем в расписание
                    if (field.ParameterId == new ElementId(BuiltInParameter.ROOM_NUMBER))
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[1] = scheduleField.FieldId;
                    }
                    // Если есть площадь, то добавляем в расписание
                    if (field.ParameterId == new ElementId(BuiltInParameter.ROOM_AREA))
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[2] = scheduleField.FieldId;
                    }
                    // Если есть категория пожароопасности, то добавляем в расписание
                    if (field.GetName(doc) == Settings.Default.kat_pozh)
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[3] = scheduleField.FieldId;
                    }
                    // Если есть отделка пола, то добавляем в расписание
                    if (field.ParameterId == param_fl_finish)
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[4] = scheduleField.FieldId;
                    }
                    // Fields without a configured setting are matched by fixed display names, so
                    // they are added only if the project has room parameters named exactly this.
                    if (field.GetName(doc) == "Th_Площадь отделки пола")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[5] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Перечень полов в помещении")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[6] = scheduleField.FieldId;
                    }
                    // Если есть отделка стен, то добавляем в расписание
                    if (field.ParameterId == param_wall_finish)
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[7] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Площадь отделки стен")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[8] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Перечень отделочных слоев в помещении")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[9] = scheduleField.FieldId;
                    }
                    // Если есть отделка откосов окон
                    if (field.GetName(doc) == "Th_Площадь оконных откосов")
                    {
                        // Window slopes take slot 12 and door slopes slot 11, so the door column
                        // comes first even though window slopes are checked first. Slot 10 is
                        // never filled, which leaves no gap because only the order of keys
                        // matters.
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[12] = scheduleField.FieldId;
                    }
                    // Если есть отделка откосов дверей
                    if (field.GetName(doc) == "Th_Площадь дверных откосов")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[11] = scheduleField.FieldId;
                    }
                    // Если есть отделка плинтуса, то добавляем в расписание
                    if (field.ParameterId == param_base_finish)
                    {
                        // Uses the id found for the base finish setting; if no room parameter
                        // matched it, this slot stays empty.
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[13] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Длина плинтуса")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[14] = scheduleField.FieldId;
                    }
                    // Если есть отделка потолка, то добавляем в расписание
                    if (field.ParameterId == param_ceil_finish)
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[15] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Площадь отделки потолка")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[16] = scheduleField.FieldId;
                    }
                    if (field.GetName(doc) == "Th_Перечень потолков в помещении")
                    {
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleFieldsOrder[17] = scheduleField.FieldId;
                    }
                    // Если это уровень, то добавляем скрытым и группируем по нему
                    if (field.ParameterId == new ElementId(BuiltInParameter.ROOM_LEVEL_ID))
                    {
                        // The level column is hidden but still drives sorting and grouping.
                        // ShowHeader makes each level appear as a group header row.
                        scheduleField = schedule.Definition.AddField(field);
                        scheduleField.IsHidden = true;
                        ScheduleSortGroupField sortGroupField = new ScheduleSortGroupField(scheduleField.FieldId);
                        sortGroupField.ShowHeader = true;
                        schedule.Definition.AddSortGroupField(sortGroupField);
                        scheduleFieldsOrder[18] = scheduleField.FieldId;
                    }
                }

                // Разворачиваем в удобный порядок
                IList<ScheduleFieldId> newScheduleFieldsOrder =
                scheduleFieldsOrder.OrderBy(pair => pair.Key)
                .Select(pair => pair.Value)
                .ToList();
                // Sorting by key turns slots into positions. For example, if only name, number,
                // area and level are found, keys 0, 1, 2 and 18 give exactly that order. An
                // exception from SetFieldOrder is ignored, so the fields keep the order in which
                // they were added and the transaction still commits.
                try
                {
                    schedule.Definition.SetFieldOrder(newScheduleFieldsOrder);
                } catch
                {

                }

                // After commit the schedule exists in the document and can be made the active
                // view, which happens outside the transaction.
                transaction.Commit();
            }
            // Активация новой спецификации
            uidoc.ActiveView = schedule;
        }
    }
}
