/*
 * Fills finish text parameters in two directions, each inside its own transaction. WallsAndRooms
 * gathers the distinct wall types and the distinct values of "Th_Уровень размещения стены". For
 * every level and type pair it rescans all walls, collects the sorted room numbers of the matching
 * walls, and writes that comma-separated list onto each of them. RoomsAndWalls takes each room in
 * the configured phase and finds walls whose level, number and name parameters equal the room's.
 * It then sums their computed area per wall name and writes one line per name onto the room.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Core;
using Zalvovik;

namespace WallsInRoom;

public class WallIsInRoom_MainActions
{
    public void WallsAndRooms(Document doc)
    {
        Transaction trans = new Transaction(doc, "Сопоставление отделочных слоев и стен");
        trans.Start();

        var nomerT = new List<string>();

        var wallTypesId = new List<ElementId>(); // получили список типов стен из коллектора
        var filtr = new FilteredElementCollector(doc).OfClass(typeof(Wall));

        foreach (Wall wall in filtr)
        {
            // Walls whose category id value is not -2000011 are skipped, here and in every later
            // wall loop.
            if (Utils.GetValueOfID(wall.Category.Id) != -2000011) continue;

            // получаем все используемые типоразмеры стен
            if (!wallTypesId.Contains(wall.WallType.Id)) wallTypesId.Add(wall.WallType.Id);

            // A wall with no level text still adds its type above but contributes no level value.
            if (wall.LookupParameter("Th_Уровень размещения стены").AsString() == null) continue;
            // получаем уровни размещения отделочных стена
            if (!nomerT.Contains(wall.LookupParameter("Th_Уровень размещения стены").AsString()))
                nomerT.Add(wall.LookupParameter("Th_Уровень размещения стены").AsString());
        }

        // проходимся в цикле по каждому уровню
        foreach (var level in nomerT)
        {
            // Keys are list instances, with a new list for each wall type, so keys never collide.
            // A type with no walls on this level adds an empty list and writes nothing.
            var data = new Dictionary<List<ElementId>, string>();
            foreach (var walltype in wallTypesId)
            {
                var wallIds = new List<ElementId>();
                var NamesRoom = new List<string>();

                foreach (Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
                {
                    if (Utils.GetValueOfID(wall.Category.Id) != -2000011) continue;
                    if (wall.LookupParameter("Th_Уровень размещения стены").AsString() != level) continue;
                    if (wall.WallType.Id != walltype) continue;

                    if (!NamesRoom.Contains(wall.LookupParameter("Th_Номер помещения стены").AsString()))
                        NamesRoom.Add(wall.LookupParameter("Th_Номер помещения стены").AsString());
                    wallIds.Add(wall.Id);
                }

                NamesRoom.Sort();
                var nameRooms = "";
                foreach (var nameRoom in NamesRoom) nameRooms += nameRoom + ", ";
                // This trims the trailing separator: rooms "102" and "101" sort to "101, 102, "
                // and become "101, 102".
                if (nameRooms.Length > 1) nameRooms = nameRooms.Remove(nameRooms.Length - 2);

                data.Add(wallIds, nameRooms);
            }

            // Every wall in one level and type group gets the same room list, replacing its
            // earlier value.
            foreach (var key in data)
            foreach (var id in key.Key)
                doc.GetElement(id).LookupParameter("Th_Отделочные стены в помещениях").Set(key.Value);
        }


        trans.Commit();
    }

    public void RoomsAndWalls(Document doc)
    {
        var trans = new Transaction(doc, "Составление перечня отделочных слоев в помещениях");
        trans.Start();

        var filterRoom = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms);

        foreach (var element in filterRoom)
        {
            var room = element as Room;
            if (room == null) continue;

            // Rooms without a location or with zero area are skipped.
            if (room.Location == null) continue;
            if (room.Area.Equals(0)) continue;

            // Only rooms whose phase display name equals the phasename setting are processed.
            if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename)
                continue;

            var namesFG = new List<string>();
            var namesFinish = new List<TypeArea>();
            var filtr = new FilteredElementCollector(doc).OfClass(typeof(Wall));
            foreach (Wall wall in filtr)
            {
                if (Utils.GetValueOfID(wall.Category.Id) != -2000011) continue;
                if (wall.LookupParameter("Th_Уровень размещения стены").AsString() !=
                    room.get_Parameter(BuiltInParameter.ROOM_LEVEL_NAME).AsString()) continue;

                if (wall.LookupParameter("Th_Номер помещения стены").AsString() !=
                    room.get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString()) continue;

                if (wall.LookupParameter("Th_Наименование помещения стены").AsString() !=
                    room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString()) continue;

                // namesFG records each wall name already seen, and namesFinish holds one TypeArea
                // per name. A repeated name adds its area to the matching entry instead of
                // creating a second one.
                if (namesFG.Contains(wall.Name))
                {
                    foreach (var finish in namesFinish)
                    {
                        if (wall.Name != finish.Type) continue;
                        finish.Area += wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
                        break;
                    }
                }
                else
                {
                    namesFinish.Add(new TypeArea
                    {
                        Type = wall.Name,
                        Area = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble()
                    });
                    namesFG.Add(wall.Name);
                }
            }

            // Sorting the names and then looking each one up in namesFinish prints the lines
            // alphabetically, whatever order the walls were found in.
            namesFG.Sort();
            var araesString = "";
            foreach (var nameunique in namesFG)
            foreach (var finishes in namesFinish)
                if (nameunique == finishes.Type)
                {
                    // Revit area is in square feet, and dividing by 10.7639 gives square metres,
                    // so a name totalling 107.639 ft² prints as "<name> - 10 м²".
                    araesString += finishes.Type + " - " + Math.Round(finishes.Area / 10.7639, 2) + " м²" +
                                   Environment.NewLine;
                    break;
                }

            // Each processed room's earlier value for this parameter is replaced.
            room.LookupParameter("Th_Перечень отделочных слоев в помещении").Set(araesString);
        }

        trans.Commit();
    }


    // класс для объединения покрытий
    public class TypeArea
    {
        public string Type { get; set; }

        public double Area { get; set; }
    }
}
