/*
 * Small data holders. LinCat and DimType each pair a display name, matched against stored settings
 * in RoofMainClasses, with the line category whose projection style outlines the layers or with
 * the dimension type used for layer thicknesses.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace roofs_drafting
{
    public class Roof_Clases
    {
        public class pomesh_s_polami
        {
            public string roof_name { get; set; }
            public string rooms { get; set; }
        }

        public class rooms_floors
        {
            public string room_number { get; set; }
            public ElementId room_id { get; set; }
            public string Roof_name { get; set; }
            public double roof_area { get; set; } // площадь с р.ед.Imperial(но число в м/кв.)
        }

        public class LinCat
        {
            public string Name { get; set; }
            public Category cat { get; set; }

        }

        public class DimType
        {
            public string Name { get; set; }
            public DimensionType DType { get; set; }

        }


    }
}
