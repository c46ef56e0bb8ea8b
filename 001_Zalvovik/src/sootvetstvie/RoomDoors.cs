/*
 * Holds a room together with the ids of doors tied to that room.
 */
using Autodesk.Revit.DB.Architecture;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace sootvetstvie
{
    public class RoomDoors
    {
        public Room RoomWithDoor { get; set; }
        public List<ElementId> DoorIdsFromCertainRoom { get; set; }

    }
}
