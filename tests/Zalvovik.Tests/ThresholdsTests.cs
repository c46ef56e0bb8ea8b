/*
 * Drives the door-threshold command end to end on an in-memory building: three rooms on a raised
 * floor, two doors between them, and a threshold family added by name. PorozhkiService is used in
 * a fixed order. It first confirms that the family is available, then counts the candidate doors,
 * then Run places instances, numbers their type marks from the given prefix and, when asked,
 * creates a schedule view that becomes active.
 */
using Autodesk.Revit.DB;
using porozhki;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class ThresholdsTests
{
    [Fact]
    public void AThresholdGoesIntoTheDoorBetweenDifferentFinishes_AsLongAsTheOpening_MarkedByPrefix_WithASchedule()
    {
        var b = new Building();
        // The family and a type of the same name are added before the service is created, so that
        // EnsureThresholdFamilyLoaded below can return true.
        var family = b.S.Add(new Family(BuiltInCategory.OST_GenericModel, "Th_Дверной порог"));
        _ = new FamilySymbol(family, "Th_Дверной порог");
        // A raised floor: the rooms start 50 mm above the level, and so do their doors.
        var office = b.PlacedRoom("Кабинет", "101", P(0, 100), P(4000, 3100));
        var hall = b.PlacedRoom("Коридор", "103", P(4100, 100), P(6000, 3100));
        var bath = b.PlacedRoom("Санузел", "102", P(0, -3100), P(4000, -100));
        foreach (var (room, finish) in new[] { (office, "Ламинат"), (hall, "Ламинат"), (bath, "Керамическая плитка") })
        {
            room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR_PARAM).Init(finish);
            room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).Init(Mm(50));
        }

        var doorType = b.DoorType("Дверь однопольная", "900x2100");
        var toBath = b.Door(doorType, b.Wall(P(0, 0), P(4000, 0)), 2000, offsetMm: 50);
        // The wall at x = 4050 mm lies between the office, which ends at 4000, and the hall, which
        // starts at 4100.
        var toHall = b.Door(doorType, b.Wall(P(4050, 0), P(4050, 3200)), 1600, offsetMm: 50);
        (toBath.FromRoom, toBath.ToRoom) = (office, bath);
        (toHall.FromRoom, toHall.ToRoom) = (office, hall);

        var service = new PorozhkiService(b.S.CommandData);
        Assert.True(service.EnsureThresholdFamilyLoaded());
        // Only the bathroom door counts, because the office and the hall have the same floor
        // finish, so the door between them gets no threshold.
        Assert.Equal(1, service.GetDoorCandidateCount());
        service.Run("ПГ-", createSchedule: true, progress: null);

        var threshold = Assert.Single(new FilteredElementCollector(b.Doc).OfCategory(BuiltInCategory.OST_GenericModel).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
        // The threshold is placed at the door's own insertion point.
        Assert.True(((LocationPoint)threshold.Location).Point.IsAlmostEqualTo(((LocationPoint)toBath.Location).Point));
        // The length is stored in feet, and multiplying by 304.8 gives mm: about 2.953 ft becomes
        // 900, the width of the door type.
        Assert.Equal(900, Math.Round(threshold.LookupParameter("Th_Длина порога").AsDouble() * 304.8));
        // The first numbered threshold gets the prefix followed by 1.
        Assert.Equal("ПГ-1", threshold.LookupParameter("Th_Тип дверного порога").AsString());
        Assert.EndsWith(" Ведомость дверных порожков", b.Doc.ActiveView.Name);
        // The walls lowered to measure the openings are back where they were.
        Assert.Equal(0, toBath.Host.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble());
    }
}
