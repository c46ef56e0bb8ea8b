/*
 * Builds a non-itemized Revit schedule of opening parameters for doors or for windows and then
 * makes it the active view. The two methods follow the same steps and differ only in category,
 * parameter names, prefix filter and view name. Each method opens its own transaction and scans
 * the category's schedulable fields, adding the ones matched by name or by the built-in type-name
 * parameter. Each added field's id goes into a fixed slot, and the slot order becomes the column
 * order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Proem_MainClasses;
using System;
using System.Collections.Generic;
using Zalvovik;

namespace Proem
{
    class Proem_CreateSchedule
    {
        public void CreateScheduleProemDoor(ExternalCommandData commandData,
            ProemUI ui_Settings)
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            // The method starts its own transaction, and switching the active view happens only
            // after Commit.
            using (Transaction t = new Transaction(doc, "Создание ведомости проемов дверей"))
            {
                t.Start();
                ViewSchedule viewSchedule =
                    ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Doors), ElementId.InvalidElementId);
                Random random = new Random();
                // Next() gives a non-negative number, for example 123, which yields "Th_123
                // Ведомость проемов дверей". Names therefore differ between runs.
                int px = random.Next();
                viewSchedule.Name = "Th_" + px + " Ведомость проемов дверей";
                // With itemizing off, instances whose values match in every field collapse into
                // one row.
                viewSchedule.Definition.IsItemized = false;
                // The slots are 0 opening type, 1 width, 2 height, 3 bottom elevation, 4 top
                // elevation, 5 exclusion flag and 6 type name. Array position is the column order
                // given to SetFieldOrder. A field that is not found leaves its slot empty.
                ScheduleFieldId[] scheduleFieldIDs = new ScheduleFieldId[7];


                foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
                {
                    ScheduleField sfield;


                    // The opening-type field is added as a sort/group level. It also filters rows
                    // to values beginning with the door prefix from the settings. For example,
                    // prefix "D" keeps "D1" and drops "W1".
                    if (schedulableField.GetName(doc) == "Th_Тип проема")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[0] = sfield.FieldId;
                        ScheduleSortGroupField ss = new ScheduleSortGroupField(sfield.FieldId);
                        viewSchedule.Definition.AddSortGroupField(ss);
                        viewSchedule.Definition.AddFilter
                            (new ScheduleFilter(sfield.FieldId, ScheduleFilterType.BeginsWith, ui_Settings.prefixDoors));
                    }


                    if (schedulableField.GetName(doc) == "Th_Ширина проема")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[1] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Высота проема")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[2] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Отметка низа проема")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[3] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Отметка верха проема")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[4] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Не учитывать в ведомости дверных проемов")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[5] = sfield.FieldId;
                        // The exclusion flag stays in the schedule definition but is hidden as a
                        // column.
                        sfield.IsHidden = true;
                    }

                    // The type name is matched by built-in parameter id rather than display name.
                    // It is hidden and becomes another sort/group level with a header. Sort/group
                    // levels are added in the order the fields are met during the scan.
                    if(schedulableField.ParameterId==new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME))
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        sfield.IsHidden = true;
                        ScheduleSortGroupField ss = new ScheduleSortGroupField(sfield.FieldId);
                        ss.ShowHeader = true;
                        viewSchedule.Definition.AddSortGroupField(ss);
                        scheduleFieldIDs[6] = sfield.FieldId;
                    }
                }
                IList<ScheduleFieldId> scheduleFieldIds = scheduleFieldIDs;
                try
                {
                    // If SetFieldOrder throws, the fields keep the order in which they were added.
                    viewSchedule.Definition.SetFieldOrder(scheduleFieldIds);
                }
                catch { }
                t.Commit();
                // Opens the new schedule for the user once it exists in the committed document.
                uidoc.ActiveView = viewSchedule;
            }
        }

        /// <summary>
        /// Same steps as the door method, using the window category, window parameters and
        /// prefixWindows.
        /// </summary>
        public void CreateScheduleProemWindows(ExternalCommandData commandData,
            ProemUI ui_Settings)
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            using (Transaction t = new Transaction(doc, "Создание ведомости проемов окон"))
            {
                t.Start();
                ViewSchedule viewSchedule =
                    ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Windows), ElementId.InvalidElementId);
                Random random = new Random();
                int px = random.Next();
                viewSchedule.Name = "Th_" + px + " Ведомость проемов окон";
                viewSchedule.Definition.IsItemized = false;
                ScheduleFieldId[] scheduleFieldIDs = new ScheduleFieldId[7];
                foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
                {
                    ScheduleField sfield;

                    // The window parameter names end in " окна", so the window schedule reads
                    // parameters separate from the door ones.
                    if (schedulableField.GetName(doc) == "Th_Тип проема окна")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[0] = sfield.FieldId;
                        ScheduleSortGroupField ss = new ScheduleSortGroupField(sfield.FieldId);
                        viewSchedule.Definition.AddSortGroupField(ss);
                        viewSchedule.Definition.AddFilter
                            (new ScheduleFilter(sfield.FieldId, ScheduleFilterType.BeginsWith, ui_Settings.prefixWindows));
                    }


                    if (schedulableField.GetName(doc) == "Th_Ширина проема окна")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[1] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Высота проема окна")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[2] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Отметка низа проема окна")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[3] = sfield.FieldId;
                    }

                    if (schedulableField.GetName(doc) == "Th_Отметка верха проема окна")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[4] = sfield.FieldId;
                    }

                    // The same exclusion parameter name that ProemViewModel checks when it
                    // collects windows.
                    if (schedulableField.GetName(doc) == "Th_Не учитывать в ведомости оконных проемов")
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        scheduleFieldIDs[5] = sfield.FieldId;
                        sfield.IsHidden = true;
                    }

                    if (schedulableField.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME))
                    {
                        sfield = viewSchedule.Definition.AddField(schedulableField);
                        sfield.IsHidden = true;
                        ScheduleSortGroupField ss = new ScheduleSortGroupField(sfield.FieldId);
                        ss.ShowHeader = true;
                        viewSchedule.Definition.AddSortGroupField(ss);
                        scheduleFieldIDs[6] = sfield.FieldId;
                    }
                }
                IList<ScheduleFieldId> scheduleFieldIds = scheduleFieldIDs;
                try
                {
                    viewSchedule.Definition.SetFieldOrder(scheduleFieldIds);
                }
                catch { }
                t.Commit();
                // Opens the new window schedule for the user after Commit.
                uidoc.ActiveView = viewSchedule;
            }
        }
    }
}
