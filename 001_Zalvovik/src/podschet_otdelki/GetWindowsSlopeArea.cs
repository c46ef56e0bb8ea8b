using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;

namespace podschet_otdelki
{
	/// <summary>
	/// Sums the chosen area parameter over windows that open into the given room (their ToRoom).
	/// </summary>
	public static class GetWindowsSlopeArea
	{
		public static double WindowsSlopesArea(Document doc, Room room, Guid parameterGUID)
		{
			double slopeWindowArea = 0;
			Phase phase = GetDoorSlopesArea.GetPhase(doc, Zalvovik.Settings.Default.phasename);
			foreach (FamilyInstance window in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).OfClass(typeof(FamilyInstance)))
			{
				Room toRoom;
				try
				{
					// Windows whose ToRoom cannot be read are skipped.
					toRoom = phase != null ? window.get_ToRoom(phase) : window.ToRoom;
				}
				catch
				{
					continue;
				}
				// Only windows created in the phase named in settings are counted, as for doors.
				if (window.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename)
					continue;
				if (toRoom == null || room.Id != toRoom.Id)
					continue;

				try
				{
					// A window lacking the parameter adds nothing instead of stopping the sum.
					slopeWindowArea += window.get_Parameter(parameterGUID).AsDouble();
				}
				catch
				{
				}
			}

			return slopeWindowArea;
		}
	}
}
