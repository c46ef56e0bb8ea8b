/*
 * Sums, for one room, a chosen door instance parameter over every door whose from-room in the
 * configured phase is that room and whose creation phase has the same name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using Autodesk.Revit.UI;
using System.Windows;
using podschet_otdelki;

namespace podschet_otdelki
{
	public static class GetDoorSlopesArea
	{
		//метод для вычиcления площади дверных откосов
		public static double DoorSlopesArea(Document doc, Room room, Guid parameterGUID)
		{
			//коллектор для сбора всех дверей модели
			double slopeDoorArea = 0;
			var dslopeDoorcollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
				.OfClass(typeof(FamilyInstance));

			Phase phase = GetPhase(doc, Zalvovik.Settings.Default.phasename);
			//перебор дверей
			foreach (FamilyInstance door in dslopeDoorcollector)
			{
				Room room1;
				try
				{
					// Doors that throw when asked for their room are skipped; when no phase
					// matches the name, the phase-less FromRoom is used.
					room1 = phase != null ? door.get_FromRoom(phase) : door.FromRoom;
				}
				catch
				{
					continue;
				}
				if (door.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename)
					continue;
				if (room1 == null)
					continue;
				if (room.Id != room1.Id)
					continue;

				try
				{
					// A door without the parameter throws here and adds nothing, e.g. doors with
					// 1.2, 0.8 and no value sum to 2.0.
					slopeDoorArea += door.get_Parameter(parameterGUID).AsDouble();
				}
				catch
				{
				}
			}

			return slopeDoorArea;
		}

		internal static Phase GetPhase(Document doc, string name)
		{
			foreach (Phase p in doc.Phases)
				if (p.Name == name)
					return p;
			return null;
		}
	}
}
