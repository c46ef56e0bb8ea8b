/*
 * Defines small data classes used as list entries: name and id pairs, detail level and display
 * style options with a Num, and granitzy entries that carry a count, a Curve and two points.
 */
using Autodesk.Revit.DB;

namespace razvertki
{
    public class MainClasses
    {
        public class TitleProp { public string Name { get; set; } public ElementId Elid { get; set; } }
        public class DetailProp { public string Name { get; set; } public ViewDetailLevel vdl { get; set; } public int Num{ get; set; } }
        public class DisplayStyleProp { public string Name { get; set; } public DisplayStyle dstl { get; set; } public int Num{ get; set; } }
        /// <summary>
        /// MainAction orders sections by count, and MarksActions renumbers count in place.
        /// </summary>
        public class granitzy { public int count { get; set; } public Curve curv { get; set; } public XYZ x1 { get; set; } public XYZ x2 { get; set; } }
    }
}
