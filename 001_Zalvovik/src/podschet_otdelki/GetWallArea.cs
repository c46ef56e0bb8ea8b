using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Core;

namespace podschet_otdelki
{
	/// <summary>
	/// Sums the area of the room's finish walls (the layers placed along its walls, tagged with its
	/// level, number and name), whose computed area already excludes the openings, plus the
	/// "Площадь" of the extra finish elements ("Фартук") hosted on them.
	/// </summary>
	public static class GetWallArea
	{
		public static double WallArea(Document doc, Room room)
		{
			double wallArea = 0;
			var wallIds = new HashSet<int>();
			foreach (Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
			{
				if (wall.LookupParameter("Th_Уровень размещения стены")?.AsString() != room.get_Parameter(BuiltInParameter.ROOM_LEVEL_NAME).AsString() ||
					wall.LookupParameter("Th_Номер помещения стены")?.AsString() != room.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() ||
					wall.LookupParameter("Th_Наименование помещения стены")?.AsString() != room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString())
					continue;

				wallArea += wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
				wallIds.Add(Utils.GetValueOfID(wall.Id));
			}

			foreach (FamilyInstance element in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
			{
				if (element.Symbol?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.AsString() != "Фартук" ||
					element.Host == null || !wallIds.Contains(Utils.GetValueOfID(element.Host.Id)))
					continue;

				wallArea += element.LookupParameter("Площадь")?.AsDouble() ?? 0;
			}

			return wallArea;
		}
	}
}
