/*
 * Carries the inputs for creating ceilings: the rooms to process, the height mode with a fixed
 * millimetre value, and the finish-to-ceiling-type mappings. Both lists start empty rather than
 * null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingCreationOptions
    {
        public IList<Room> Rooms { get; set; } = new List<Room>();
        public CeilingHeightMode HeightMode { get; set; }
        public int FixedHeightMillimeters { get; set; }
        public IList<CeilingFinishMapping> Mappings { get; set; } = new List<CeilingFinishMapping>();
    }
}
