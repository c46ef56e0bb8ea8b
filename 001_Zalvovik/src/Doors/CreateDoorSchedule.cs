/*
 * Builds an itemized door schedule in one transaction, fills it with up to eighteen door
 * parameters as columns, puts those columns into a fixed order and then makes the new schedule the
 * active view. CreateSchedule goes through every schedulable field once and picks fields by exact
 * parameter name, plus one by built-in parameter id. It stores each chosen field's id in a fixed
 * slot of withName_DATA and adds sorting, grouping, hiding and filtering as each field is added.
 * The slot array then goes to SetFieldOrder, so the column order follows slot order, not the order
 * in which Revit lists the fields.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
#endregion

namespace Doors
{
    public class CreateDoorSchedule
    {
        /// <summary>
        /// Needs an active UI document. It starts its own transaction, so it must be called while
        /// no other transaction is open on the document.
        /// </summary>
        public void CreateSchedule(ExternalCommandData commandData)
        {
            // Получение открытого документа
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Получение интерфейса приложения
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            // Создание транзакции
            Transaction transactuon = new Transaction(doc, "Создание ведомости дверей");
            transactuon.Start();

            // Создание новой спецификации дверей
            ViewSchedule scheduleView = ViewSchedule.CreateSchedule(doc,
                new ElementId(BuiltInCategory.OST_Doors),
                ElementId.InvalidElementId);
            // The random integer between the prefix and the title makes repeated runs produce
            // different schedule names; without it, every run would try to give the new view the
            // same name.
            Random rnd = new Random();
            int rnd_text = rnd.Next();
            scheduleView.Name = "Th_" + rnd_text.ToString() + " Ведомость элементов заполнения дверных проемов";

            // Itemized means each door instance gets its own row instead of rows being merged when
            // all their shown values match.
            scheduleView.Definition.IsItemized = true;


            // Создание массива параметров:
            //
            // 1. Th_Порядковый номер двери
            // 2. Th_Тип двери
            // 3. Th_Ширина проема
            // 4. Th_Высота проема
            // 5. Th_Площадь строительного проема
            // 6. Th_Описание двери
            // 7. Th_Дополнительные элементы проема
            // 8. Th_Толщина стены
            // 9. Th_Отделка дверного откоса
            // 10. Th_Тип наличника
            // 11. Th_Количество наличников
            // 12. Th_Тип добора
            // 13. Th_Количество доборов
            // 14. Th_Дополнительные элементы двери
            // 15. Th_EIWS-XX
            // 16. Th_Проблемы анализа дверей
            // 17. Th_Не включать в спецификацию дверей
            // 18. Скрытый параметр группировки
            // Добавляем поля в спецификацию
            // с названиями параметров, которые мы выбрали ранее
            ScheduleFieldId[] withName_DATA = new ScheduleFieldId[18];
            // Every field is tested against all eighteen conditions. A matching field is added as
            // a column at once. If two schedulable fields carry the same name, both are added and
            // the later one overwrites the slot.
            foreach (SchedulableField schedulableField
                in scheduleView.Definition.GetSchedulableFields())
            {
                // The slot index, not the moment of discovery, decides the final column position:
                // the door number always lands in slot 0 and becomes the first column after
                // SetFieldOrder, wherever it appears in the enumeration.
                if (schedulableField.GetName(doc) == "Th_Порядковый номер двери")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[0] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Тип двери")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[1] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Ширина проема")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[2] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Высота проема")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[3] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Площадь строительного проема")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                   withName_DATA[4] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Описание двери")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[5] = scheduleField.FieldId;
                    // The door description is also a sort and group key. Sort groups are kept in
                    // the order they are added, so whether this key or the hidden grouping field
                    // in slot 17 becomes the primary sort depends on which one the enumeration
                    // meets first.
                    ScheduleSortGroupField sortField
                        = new ScheduleSortGroupField(scheduleField.FieldId);
                    scheduleView.Definition.AddSortGroupField(sortField);
                }
                if (schedulableField.GetName(doc) == "Th_Дополнительные элементы проема")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[6] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Толщина стены")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[7] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Отделка дверного откоса")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[8] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Тип наличника")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[9] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Количество наличников")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[10] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Тип добора")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[11] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Количество доборов")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[12] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Дополнительные элементы двери")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[13] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_EIWS-XX")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[14] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Проблемы анализа дверей")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[15] = scheduleField.FieldId;
                }
                if (schedulableField.GetName(doc) == "Th_Не включать в спецификацию дверей")
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    withName_DATA[16] = scheduleField.FieldId;
                    // The exclusion flag is hidden as a column but still drives the filter.
                    // NotEqual 1 drops every door whose flag is 1, which is the same flag value
                    // SortDoors skips when it renumbers doors.
                    scheduleField.IsHidden = true;
                    scheduleView.Definition.AddFilter(new ScheduleFilter(scheduleField.FieldId, ScheduleFilterType.NotEqual, 1));
                }
                // This field is matched by its built-in parameter id rather than by display name.
                // It is hidden, used only for grouping, and given the last slot.
                if (schedulableField.ParameterId == new ElementId((BuiltInParameter)(-1002062)))
                {
                    ScheduleField scheduleField
                        = scheduleView.Definition.AddField(schedulableField);
                    scheduleField.IsHidden = true;
                    ScheduleSortGroupField sortField
                            = new ScheduleSortGroupField(scheduleField.FieldId);
                    // The group header row is shown even though the grouping column itself is
                    // hidden.
                    sortField.ShowHeader = true;
                    scheduleView.Definition.AddSortGroupField(sortField);
                    withName_DATA[17] = scheduleField.FieldId;
                }
            }

            // Вывод в порядке следования массива параметров

            IList<ScheduleFieldId> fields = withName_DATA;
            // A slot whose parameter was never found keeps its default value. Any exception from
            // SetFieldOrder is swallowed, and in that case the columns stay in the order in which
            // they were added.
            try
            {
                scheduleView.Definition.SetFieldOrder(fields);
            }
            catch {  }

            // The commit comes before the active view is switched, because Revit does not allow
            // changing the active view while a transaction is open.
            transactuon.Commit();

            // Активация создаваемой спецификации
            uiDoc.ActiveView = scheduleView;
        }
    }
}
