/*
 * Builds a non-itemized Revit schedule for doors or for windows, adds a fixed set of opening
 * fields by name, and groups and filters rows by opening type. It then makes the new schedule the
 * active view. The two methods differ only in category, field names, schedule name and the prefix
 * used for filtering. Each opens and commits its own transaction, so the caller must not have a
 * transaction open.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Proem_MainClasses;

namespace Proem
{
    internal class Proem_CreateSchedule
    {
        /// <summary>
        /// Door version: fields are found by exact parameter name, and only fields that the
        /// schedule offers as schedulable are added.
        /// </summary>
        public void CreateScheduleProemDoor(ExternalCommandData commandData, ProemUI ui_Settings)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Transaction trans = new Transaction(doc);

            trans.Start("Создание ведомости проемов дверей");

            ViewSchedule buildingSchedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Doors), ElementId.InvalidElementId);
            Random rnd = new Random();
            // A random non-negative number varies the name between runs, for example "Th_1234567
            // Ведомость проемов дверей".
            int rand = rnd.Next();
            buildingSchedule.Name = "Th_" + rand + " Ведомость проемов дверей";
            // Non-itemized: instances that fall into the same sort/group combination are shown as
            // one row.
            buildingSchedule.Definition.IsItemized = false;

            // The slots fix the final column order: 0 type, 1 width, 2 height, 3 bottom elevation,
            // 4 top elevation, 5 hidden exclusion flag, 6 hidden keynote. A slot whose field is
            // not found keeps its default value.
            var newFieldOrder = new ScheduleFieldId[7];
            // Fields are matched in the order Revit enumerates them, so the order of the two
            // sort/group levels (type and keynote) follows that enumeration, not the slot numbers.
            foreach (SchedulableField schedulableField in buildingSchedule.Definition.GetSchedulableFields())
            {
                ScheduleField Field;
                if (schedulableField.GetName(doc) == "Th_Тип проема")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[0] = Field.FieldId;
                    var newFieldSortGroupField = new ScheduleSortGroupField(Field.FieldId);
                    buildingSchedule.Definition.AddSortGroupField(newFieldSortGroupField);
                    // Keeps only rows whose type value begins with the door prefix: a prefix of
                    // "Д" keeps "Д-1" and drops "ОК-1".
                    buildingSchedule.Definition.AddFilter(new ScheduleFilter(Field.FieldId, ScheduleFilterType.BeginsWith, ui_Settings.prefixDoors));
                }

                if (schedulableField.GetName(doc) == "Th_Ширина проема")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[1] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Высота проема")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[2] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Отметка низа проема")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[3] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Отметка верха проема")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[4] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Не учитывать в ведомости дверных проемов")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[5] = Field.FieldId;
                    Field.IsHidden = true;
                }

                // Keynote is matched by built-in parameter id rather than by name; it groups rows
                // under a shown header, while its own column is hidden.
                if (schedulableField.ParameterId == new ElementId(BuiltInParameter.KEYNOTE_PARAM))
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    Field.IsHidden = true;
                    var newFieldSortGroupField = new ScheduleSortGroupField(Field.FieldId);
                    newFieldSortGroupField.ShowHeader = true;
                    buildingSchedule.Definition.AddSortGroupField(newFieldSortGroupField);
                    newFieldOrder[6] = Field.FieldId;
                }
            }

            IList<ScheduleFieldId> fieldOrder = newFieldOrder;
            // If SetFieldOrder throws, the exception is swallowed and the fields keep the order in
            // which they were added; the schedule is still committed.
            try
            {
                buildingSchedule.Definition.SetFieldOrder(fieldOrder);
            }
            catch
            {
            }

            trans.Commit();
            // Switched only after Commit, once the schedule exists in the document.
            uiDoc.ActiveView = buildingSchedule;
        }

        /// <summary>
        /// Window version of the method above: it uses the windows category, the field names ending
        /// in "окна", the window exclusion parameter and prefixWindows as the filter prefix.
        /// </summary>
        public void CreateScheduleProemWindows(ExternalCommandData commandData, ProemUI ui_Settings)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Transaction trans = new Transaction(doc);

            trans.Start("Создание ведомости проемов окон");

            ViewSchedule buildingSchedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Windows), ElementId.InvalidElementId);
            Random rnd = new Random();
            int rand = rnd.Next();
            buildingSchedule.Name = "Th_" + rand + " Ведомость проемов окон";
            buildingSchedule.Definition.IsItemized = false;

            var newFieldOrder = new ScheduleFieldId[7];
            foreach (SchedulableField schedulableField in buildingSchedule.Definition.GetSchedulableFields())
            {
                ScheduleField Field;
                if (schedulableField.GetName(doc) == "Th_Тип проема окна")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[0] = Field.FieldId;
                    var newFieldSortGroupField = new ScheduleSortGroupField(Field.FieldId);
                    buildingSchedule.Definition.AddSortGroupField(newFieldSortGroupField);
                    buildingSchedule.Definition.AddFilter(new ScheduleFilter(Field.FieldId, ScheduleFilterType.BeginsWith, ui_Settings.prefixWindows));
                }

                if (schedulableField.GetName(doc) == "Th_Ширина проема окна")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[1] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Высота проема окна")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[2] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Отметка низа проема окна")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[3] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Отметка верха проема окна")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[4] = Field.FieldId;
                }

                if (schedulableField.GetName(doc) == "Th_Не учитывать в ведомости оконных проемов")
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    newFieldOrder[5] = Field.FieldId;
                    Field.IsHidden = true;
                }

                if (schedulableField.ParameterId == new ElementId(BuiltInParameter.KEYNOTE_PARAM))
                {
                    Field = buildingSchedule.Definition.AddField(schedulableField);
                    Field.IsHidden = true;
                    var newFieldSortGroupField = new ScheduleSortGroupField(Field.FieldId);
                    newFieldSortGroupField.ShowHeader = true;
                    buildingSchedule.Definition.AddSortGroupField(newFieldSortGroupField);
                    newFieldOrder[6] = Field.FieldId;
                }
            }

            IList<ScheduleFieldId> fieldOrder = newFieldOrder;
            try
            {
                buildingSchedule.Definition.SetFieldOrder(fieldOrder);
            }
            catch
            {
            }

            trans.Commit();
            uiDoc.ActiveView = buildingSchedule;
        }
    }
}
