/*
 * Builds a new wall schedule in one transaction and then opens it. Its fields are the hidden level
 * parameter (grouped with a header), the type mark (sorted), the "Th_Отделочные стены в
 * помещениях" text, and computed area shown as totals. The view gets a random-number name and is
 * activated after commit.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace WallsInRoom;

public class WallsIsInRooms_CreateSchedule
{
    public void CreateScheduleWall(Autodesk.Revit.UI.ExternalCommandData commandData)
    {
        var uiapp = commandData.Application;
        var uiDoc = uiapp.ActiveUIDocument;
        var doc = uiDoc.Document;
        var viewschedule = default(ViewSchedule);
        var trans = new Transaction(doc, "Создание ведомости отделочных слоев стен");
        trans.Start();
        viewschedule =
            ViewSchedule.CreateSchedule(doc,
                new ElementId(BuiltInCategory.OST_Walls),
                ElementId.InvalidElementId); // OST_Walls
        var _random = new Random();
        // A random non-negative int goes into the name, so one run yields a name such as
        // "Th_1804289383 Ведомость отделочных слоев стен c указанием помещения".
        var name = _random.Next();

        // задали имя ведомости
        viewschedule.Name =
            "Th_" + name + " Ведомость отделочных слоев стен c указанием помещения";
        // The slots follow the wanted column order: 0 is the level, 1 the type mark, 2 the room
        // list and 3 the area.
        var sfids = new ScheduleFieldId[4];
        // The schedule is not itemized, so walls with equal values in the sort and group fields
        // merge into one row, and the area column shows their total.
        viewschedule.Definition.IsItemized = false;

        foreach (var fieldId in viewschedule.Definition.GetSchedulableFields())
        {
            ScheduleField field;
            if (fieldId.GetName(doc) == "Th_Уровень размещения стены")
            {
                field = viewschedule.Definition.AddField(fieldId);
                field.IsHidden = true;
                var sortGroupField = new ScheduleSortGroupField(field.FieldId);
                sortGroupField.ShowHeader = true;
                viewschedule.Definition.AddSortGroupField(sortGroupField);
                sfids[0] = field.FieldId;
                viewschedule.Definition.AddFilter(new ScheduleFilter(field.FieldId,
                    ScheduleFilterType.BeginsWith, ""));
            }

            if (fieldId.GetName(doc) == "Th_Отделочные стены в помещениях")
            {
                field = viewschedule.Definition.AddField(fieldId);
                sfids[2] = field.FieldId;
            }

            if (fieldId.ParameterId == new ElementId(BuiltInParameter.HOST_AREA_COMPUTED))
            {
                field = viewschedule.Definition.AddField(fieldId);
                sfids[3] = field.FieldId;
                field.DisplayType = ScheduleFieldDisplayType.Totals;
            }
        }

        // Type mark is handled in a second pass, so its sort field is always added after the level
        // grouping, whatever order GetSchedulableFields returns.
        foreach (var fieldId in viewschedule.Definition.GetSchedulableFields())
            if (fieldId.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK))
            {
                // определяем номер наименования стен
                var field = viewschedule.Definition.AddField(fieldId);
                sfids[1] = field.FieldId;

                // сортируем ведомость по имени
                var sortGroupField = new ScheduleSortGroupField(field.FieldId);
                viewschedule.Definition.AddSortGroupField(sortGroupField);
            }

        // присваиваем ведомости порядок полей в которых мы указали
        IList<ScheduleFieldId> fieldOrder = sfids;
        try
        {
            // Any exception from SetFieldOrder is swallowed, which leaves the columns in the order
            // they were added.
            viewschedule.Definition.SetFieldOrder(fieldOrder);
        }
        catch
        {
        }

        trans.Commit();

        // The schedule is activated after Commit, so it is already in the document when opened.
        uiDoc.ActiveView = viewschedule;
    }
}
