/*
 * Creates a non-itemized roof schedule showing the data MainAction writes onto roof types: the
 * mark, the image and the "Th_Состав кровли" layer list, with total area. The mark and image
 * parameters are found on the first roof type by the names stored in settings, then matched to
 * schedulable fields by parameter id. The new schedule is committed and then opened as the active
 * view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace roofs_drafting
{
    public class Roof_CreateSchedule
    {

        public void CreateScheduleRoofs(ExternalCommandData commandData)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            ElementId m_mark = null;
            ElementId m_image = null;

            // Needs at least one roof type in the document. Its parameters stand for all roof
            // types.
            ParameterSet roofParams = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).FirstElement().Parameters;
            foreach (Parameter param in roofParams)
            {
                if (param.Definition.Name == Zalvovik.Settings.Default.roof_TypeMark)
                {
                    m_mark = param.Id;
                }
                if (param.Definition.Name == Zalvovik.Settings.Default.roof_TypeImage)
                {
                    m_image = param.Id;
                }
            }

            using (Transaction t = new Transaction(doc, "Создание спецификаций кровель"))
            {
                t.Start();
                ViewSchedule tSchedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Roofs), ElementId.InvalidElementId);
                // The random number makes a clash with an existing schedule name unlikely, since
                // Revit rejects duplicate view names.
                tSchedule.Name = "Th_" + new Random().Next() + " Спецификация кровель";
                // Non-itemized, so roofs with equal values in the grouping fields share one row.
                tSchedule.Definition.IsItemized = false;
                // Fixed column order: mark, image, layer list, area, manufacturer. A field that is
                // not found leaves its slot null.
                ScheduleFieldId[] array = new ScheduleFieldId[5];
                foreach (SchedulableField tField in tSchedule.Definition.GetSchedulableFields())
                {
                    ScheduleField tFieldMainArea = null;
                    if (tField.ParameterId == m_mark)
                    {
                        tFieldMainArea = tSchedule.Definition.AddField(tField);
                        ScheduleSortGroupField tSortGroupField1 = new ScheduleSortGroupField(tFieldMainArea.FieldId);
                        tSchedule.Definition.AddSortGroupField(tSortGroupField1);
                        array[0] = tFieldMainArea.FieldId;
                    }
                    if (tField.ParameterId == m_image)
                    {
                        tFieldMainArea = tSchedule.Definition.AddField(tField);
                        array[1] = tFieldMainArea.FieldId;
                    }
                    if (tField.GetName(doc) == "Th_Состав кровли")
                    {
                        tFieldMainArea = tSchedule.Definition.AddField(tField);
                        array[2] = tFieldMainArea.FieldId;
                    }
                    if (tField.ParameterId == new ElementId(BuiltInParameter.HOST_AREA_COMPUTED))
                    {
                        tFieldMainArea = tSchedule.Definition.AddField(tField);
                        tFieldMainArea.DisplayType = ScheduleFieldDisplayType.Totals;
                        array[3] = tFieldMainArea.FieldId;
                    }
                    if (tField.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_MANUFACTURER))
                    {
                        tFieldMainArea = tSchedule.Definition.AddField(tField);
                        tFieldMainArea.IsHidden = true;
                        // Manufacturer is hidden but still groups rows, with a header per group,
                        // as a second level after the mark.
                        ScheduleSortGroupField tSortGroupField2 = new ScheduleSortGroupField(tFieldMainArea.FieldId);
                        tSortGroupField2.ShowHeader = true;
                        tSchedule.Definition.AddSortGroupField(tSortGroupField2);
                        array[4] = tFieldMainArea.FieldId;
                    }
                }

                IList<ScheduleFieldId> tFieldIds = array;

                // Any exception from SetFieldOrder is ignored, leaving the columns in the order
                // they were added.
                try
                {
                    tSchedule.Definition.SetFieldOrder(tFieldIds);
                }
                catch { }

                t.Commit();

                // The schedule is opened only after Commit, since the active view cannot change
                // while a transaction is open.
                uiDoc.ActiveView = tSchedule; //вывести окно спецификации
            }
        }
    }
}
