/*
 * Gathers the data the floor drafting dialog needs from the active document. Prepare refuses to
 * run while a drafting view is active. Otherwise it fills one new DraftMainClass through six
 * collectors in a fixed order: rooms, floors and floor types, floor type parameters, floor
 * instance parameters, line styles and dimension types. The outcome is wrapped in a
 * DraftPreparationResult, which carries the filled object on success and a null object when
 * stopped. Draft_Clases holds small name-plus-object holders used as list items.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace drafting
{
    /// <summary>
    /// The constructor is private, so instances come only from Success or Stop. Stop always pairs
    /// its result with a null DraftMainClass, so callers must check Result before touching
    /// DraftMainClass.
    /// </summary>
    internal sealed class DraftPreparationResult
    {
        private DraftPreparationResult(Autodesk.Revit.UI.Result result, DraftMainClass draftMainClass)
        {
            Result = result;
            DraftMainClass = draftMainClass;
        }

        public Autodesk.Revit.UI.Result Result { get; }
        public DraftMainClass DraftMainClass { get; }

        public static DraftPreparationResult Success(DraftMainClass draftMainClass)
        {
            return new DraftPreparationResult(Autodesk.Revit.UI.Result.Succeeded, draftMainClass);
        }

        public static DraftPreparationResult Stop(Autodesk.Revit.UI.Result result)
        {
            return new DraftPreparationResult(result, null);
        }
    }

    internal class DraftCommandService
    {
        /// <summary>
        /// This name is matched exactly in CollectInstanceFilterParameters to keep that parameter
        /// out of FilterParameters.
        /// </summary>
        private const string StairFinishFlagParameterName = "Th_Служит отделкой лестницы";
        /// <summary>
        /// The document is taken from the active UI document once, at construction, and every
        /// collector queries it.
        /// </summary>
        private readonly Document _document;

        public DraftCommandService(ExternalCommandData commandData)
        {
            _document = commandData.Application.ActiveUIDocument.Document;
        }

        public DraftPreparationResult Prepare()
        {
            // The warning is shown before Cancelled is returned, so the caller only has to pass
            // the result on.
            if (_document.ActiveView.ViewType == ViewType.DraftingView)
            {
                TaskDialog.Show("Предупреждение", "Активным видом сейчас является чертежный вид. Для продолжения работы данного инструмента нужно активизировать другой вид.");
                return DraftPreparationResult.Stop(Autodesk.Revit.UI.Result.Cancelled);
            }

            DraftMainClass draftMainClass = new DraftMainClass();
            CollectRooms(draftMainClass);
            CollectFloors(draftMainClass);
            CollectTypeParameters(draftMainClass);
            CollectInstanceFilterParameters(draftMainClass);
            CollectLineStyles(draftMainClass);
            CollectDimensionTypes(draftMainClass);

            return DraftPreparationResult.Success(draftMainClass);
        }

        /// <summary>
        /// A room is kept only if it is a Room, has a Location, has a nonzero Area, and its phase
        /// parameter's display text equals the phasename setting. Unplaced rooms have no Location,
        /// and unenclosed ones report an area of 0.
        /// </summary>
        private void CollectRooms(DraftMainClass draftMainClass)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            ICollection<Autodesk.Revit.DB.Element> collection = collector.OfCategory(BuiltInCategory.OST_Rooms).ToElements();

            foreach (Autodesk.Revit.DB.Element element in collection)
            {
                Room room = element as Room;
                if (room == null)
                {
                    continue;
                }

                if (room.Location == null)
                {
                    continue;
                }

                // The comparison is exact, so a room with any nonzero area, however small, passes.
                if (room.Area.Equals(0))
                {
                    continue;
                }

                // The phase is compared by its display string, so a difference in spelling or case
                // from the setting drops every room.
                if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename)
                {
                    continue;
                }

                draftMainClass.mainRooms.Add(room);
            }
        }

        /// <summary>
        /// Counts non-foundation floors into FloorsNumber and records each distinct floor type id
        /// once. For example, three floors of type A and one of type B add 4 to FloorsNumber and
        /// leave the list holding A and B. Foundation slabs are neither counted nor listed.
        /// </summary>
        private void CollectFloors(DraftMainClass draftMainClass)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            ICollection<Autodesk.Revit.DB.Element> collection = collector
                .OfCategory(BuiltInCategory.OST_Floors)
                .OfClass(typeof(Autodesk.Revit.DB.Floor))
                .ToElements();

            foreach (Autodesk.Revit.DB.Element element in collection)
            {
                Autodesk.Revit.DB.Floor floor = element as Autodesk.Revit.DB.Floor;
                FloorType floorType = floor.FloorType;
                if (floorType.IsFoundationSlab)
                {
                    continue;
                }

                draftMainClass.FloorsNumber++;

                // The Contains check on the list keeps type ids unique. It makes each lookup
                // linear in the number of types already seen.
                if (!draftMainClass.usedFloortypeList.Contains(floorType.Id))
                {
                    draftMainClass.usedFloortypeList.Add(floorType.Id);
                }
            }
        }

        /// <summary>
        /// Only the first FloorType the collector returns is inspected. Its writable Text
        /// parameters become mark choices and its writable Image parameters become image choices.
        /// With no floor types at all, both lists are left as DraftMainClass created them.
        /// </summary>
        private void CollectTypeParameters(DraftMainClass draftMainClass)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            Autodesk.Revit.DB.Element element = collector.OfClass(typeof(FloorType)).FirstElement();

            if (element == null)
            {
                return;
            }

            foreach (Autodesk.Revit.DB.Parameter param in element.Parameters)
            {
                if (param.Definition.GetDataType() == SpecTypeId.String.Text && !param.IsReadOnly)
                    draftMainClass.MarkParameters.Add(param.Definition.Name);

                if (param.Definition.GetDataType() == SpecTypeId.Reference.Image && !param.IsReadOnly)
                    draftMainClass.ImageParameters.Add(param.Definition.Name);
            }
        }

        /// <summary>
        /// Uses the first Floor instance as the sample for instance parameters. Writable Text
        /// parameters become filter choices, except the one named by StairFinishFlagParameterName.
        /// If the model has no floors, FilterParameters is left untouched.
        /// </summary>
        private void CollectInstanceFilterParameters(DraftMainClass draftMainClass)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            Autodesk.Revit.DB.Element element = collector.OfClass(typeof(Floor)).FirstElement();

            if (element == null)
            {
                return;
            }

            foreach (Autodesk.Revit.DB.Parameter param in element.Parameters)
            {
                if (param.Definition.GetDataType() == SpecTypeId.String.Text && !param.IsReadOnly)
                {
                    if (param.Definition.Name != StairFinishFlagParameterName)
                        draftMainClass.FilterParameters.Add(param.Definition.Name);
                }
            }
        }

        /// <summary>
        /// Adds one LinCat for each subcategory of the Lines category, pairing the subcategory's
        /// name with the Category itself so the dialog can show names and hand back the object.
        /// </summary>
        private void CollectLineStyles(DraftMainClass draftMainClass)
        {
            foreach (Category category in _document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories)
            {
                draftMainClass.Linestyles.Add(new Draft_Clases.LinCat()
                {
                    Name = category.Name,
                    cat = category
                });
            }
        }

        /// <summary>
        /// Keeps only dimension types whose style is Linear and for which GetSimilarTypes returns
        /// at least one type. Each kept type is stored with its element name for display.
        /// </summary>
        private void CollectDimensionTypes(DraftMainClass draftMainClass)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            ICollection<Autodesk.Revit.DB.Element> collection = collector.OfClass(typeof(DimensionType)).ToElements();

            foreach (Autodesk.Revit.DB.Element element in collection)
            {
                DimensionType dimensionType = element as DimensionType;
                if (dimensionType.StyleType != DimensionStyleType.Linear)
                {
                    continue;
                }

                if (dimensionType.GetSimilarTypes().Count <= 0)
                {
                    continue;
                }

                draftMainClass.DimStyles.Add(new Draft_Clases.DimType() { Name = element.Name, DType = dimensionType });
            }
        }
    }

    /// <summary>
    /// Plain holders that pair a display name with a Revit object, or a room with a floor name and
    /// area, so lists can bind by Name while code keeps the object.
    /// </summary>
    public class Draft_Clases
    {
        public class DimType
        {
            public string Name { get; set; }
            public DimensionType DType { get; set; }
        }

        public class LinCat
        {
            public string Name { get; set; }
            public Category cat { get; set; }
        }

        public class rooms_floors
        {
            public string room_number { get; set; }
            public ElementId room_id { get; set; }
            public string floor_name { get; set; }
            public double floor_area { get; set; }
        }

        public class pomesh_s_polami
        {
            public string floor_name { get; set; }
            public string rooms { get; set; }
        }
    }
}
