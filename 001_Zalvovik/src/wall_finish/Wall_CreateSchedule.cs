/*
 * Builds a non-itemized wall schedule in one transaction and opens it. Four passes over the
 * schedulable fields match fields by shared-parameter name or built-in parameter id, and each
 * match fills one slot of a five-slot field order. The level and room fields are hidden grouping
 * fields with headers, and the area column shows totals. The new view is made active only after
 * the commit.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace wall_finish
{
    public class Wall_CreateSchedule
    {

        public void CreateWallSchedule(ExternalCommandData commandData)
        {
            UIApplication rvtUiApp = commandData.Application;
            UIDocument rvtUiDoc = rvtUiApp.ActiveUIDocument;
            Document doc = rvtUiDoc.Document;
            Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(doc, "Создание ведомости отделочных слоев стен");
            transaction.Start();

            // The category is walls; InvalidElementId is passed as the area scheme, as non-area
            // schedules require.
            ViewSchedule viewSchedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls), ElementId.InvalidElementId);


            Random random = new Random();
            // The random prefix makes a clash with an existing view name unlikely; a clash would
            // make the Name setter throw.
            int randomInt = random.Next();

            viewSchedule.Name = "Th_" + randomInt.ToString() + " Ведомость отделочных слоев стен";

            // Slots are level 0, room 1, number 2, composition 3 and area 4; a slot whose field is
            // never found stays unset.
            ScheduleFieldId[] order = new ScheduleFieldId[5];

            // With itemizing off, rows with equal sort/group values collapse into one, which is
            // why area is shown as totals.
            viewSchedule.Definition.IsItemized = false;

            foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
            {
                ScheduleField f;

                // A name that appears more than once among the schedulable fields is added each
                // time, and its slot keeps the last field id.
                if (schedulableField.GetName(doc) == "Th_Уровень размещения стены")
                {
                    f = viewSchedule.Definition.AddField(schedulableField);
                    f.IsHidden = true;

                    ScheduleSortGroupField field = new ScheduleSortGroupField(f.FieldId);
                    field.ShowHeader = true;
                    viewSchedule.Definition.AddSortGroupField(field);
                    order[0] = f.FieldId;

                    viewSchedule.Definition.AddFilter(new ScheduleFilter(f.FieldId, ScheduleFilterType.BeginsWith, ""));
                }

                if (schedulableField.ParameterId == new ElementId(BuiltInParameter.HOST_AREA_COMPUTED))
                {
                    f = viewSchedule.Definition.AddField(schedulableField);
                    order[4] = f.FieldId;
                    f.DisplayType = ScheduleFieldDisplayType.Totals;
                }
            }

            // Separate passes fix the order in which sort/group fields are added, and that order
            // is their priority: level groups first, then room, then number.
            foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
            {
                if (schedulableField.GetName(doc) == "Th_Помещение")
                {
                    ScheduleField f = viewSchedule.Definition.AddField(schedulableField);
                    order[1] = f.FieldId;

                    ScheduleSortGroupField field = new ScheduleSortGroupField(f.FieldId);
                    field.ShowHeader = true;
                    viewSchedule.Definition.AddSortGroupField(field);

                    f.IsHidden = true;
                }
            }

            foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
            {
                // Grouped by this field without a header row.
                if (schedulableField.ParameterId == new ElementId(BuiltInParameter.DOOR_NUMBER))
                {
                    ScheduleField f = viewSchedule.Definition.AddField(schedulableField);
                    order[2] = f.FieldId;

                    ScheduleSortGroupField field = new ScheduleSortGroupField(f.FieldId);

                    viewSchedule.Definition.AddSortGroupField(field);
                }
            }

            foreach (SchedulableField schedulableField in viewSchedule.Definition.GetSchedulableFields())
            {
                if (schedulableField.GetName(doc) == "Th_Состав отделочной стены")
                {
                    ScheduleField f = viewSchedule.Definition.AddField(schedulableField);
                    order[3] = f.FieldId;
                }
            }


            var listorder = order;

            try
            {
                // Any failure of SetFieldOrder, for example from an unset slot, is swallowed, and
                // the fields keep the order they were added in.
                viewSchedule.Definition.SetFieldOrder(listorder);
            }
            catch { }

            transaction.Commit();

            // Set after Commit because Revit does not allow the active view to change while a
            // transaction is open.
            rvtUiDoc.ActiveView = viewSchedule;
        }
    }
}
