/*
 * Nested data holders used by Wall_Actions: gran is one boundary segment, and Soot links a gr_tip
 * text to the WallType whose width sets segment offsets.
 */
using Autodesk.Revit.DB;
using wall_finish;

namespace wall_finish
{
    public class Wall_Clases
    {
        public class Soot
        {
            public string gr_tip { get; set; }
            public WallType wallt { get; set; }
            public bool gr_border { get; set; }
        }

        public class saved_soot
        {
            public string gr_tip { get; set; }
            public int walltypeId { get; set; }
            public bool gr_border { get; set; }
        }

        public class wltType
        {
            public string Name { get; set; }
            public WallType WallType { get; set; }
        }

        public class gran
        {
            public Curve curve { get; set; }
            public ElementId elid { get; set; }
            public bool disallow { get; set; }
            /// <summary>
            /// soed_end and soed_start hold the join codes from OptimizedGrans: 1 leaves the end as
            /// it is, 2 lengthens it and 3 shortens it by half the wall width.
            /// </summary>
            public int soed_end { get; set; }
            public int soed_start { get; set; }
        }
    }
}
