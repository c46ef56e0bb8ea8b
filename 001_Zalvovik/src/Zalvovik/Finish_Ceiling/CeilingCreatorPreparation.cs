/*
 * Holds the starting state for the ceiling dialog: whether rooms were preselected, the initial
 * room-selection mode, the initial height mode and millimetre height, and the levels and ceiling
 * types to offer. Both lists start empty rather than null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingCreatorPreparation
    {
        public bool HasSelectedRooms { get; set; }
        public CeilingRoomSelectionMode InitialSelectionMode { get; set; }
        public CeilingHeightMode InitialHeightMode { get; set; }
        public int InitialHeightMillimeters { get; set; }
        public IList<Level> Levels { get; set; } = new List<Level>();
        public IList<CeilingTypeOption> CeilingTypes { get; set; } = new List<CeilingTypeOption>();
    }
}
