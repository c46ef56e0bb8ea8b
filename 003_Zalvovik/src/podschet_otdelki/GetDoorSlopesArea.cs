/*
 * Sums a chosen shared area parameter over the doors of the configured phase whose FromRoom is the
 * given room. Doors that throw on FromRoom, lack the parameter or belong to another room add
 * nothing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using Zalvovik;

namespace podschet_otdelki
{
    public static class GetDoorSlopesArea
    {
        public static double DoorSlopesArea(Document doc, Room room, Guid parameterGUID)
        {
            double doorSlopesArea = 0;

            foreach (FamilyInstance element in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance)))
            {
                // Reading FromRoom can throw for some doors, and probing it here skips such doors
                // before the checks below read it again.
                try
                {
                    Room doorRoom = element.FromRoom;
                }
                catch
                {
                    continue;
                }

                if (element.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Settings.Default.phasename)
                {
                    continue;
                }

                if (element.FromRoom == null)
                {
                    continue;
                }

                if (room.Id != element.FromRoom.Id)
                {
                    continue;
                }

                // For a door without the parameter, get_Parameter returns null and AsDouble
                // throws. The empty catch drops that door from the sum, so a missing parameter
                // adds 0 instead of raising an error.
                try
                {
                    doorSlopesArea += element.get_Parameter(parameterGUID).AsDouble();
                }
                catch
                {
                }
            }

            return doorSlopesArea;
        }
    }
}
