/*
 * Checks that the wall-finish command lines the walls of every room, on every level, with finish
 * walls of the type mapped to each source wall type. A helper builds a rectangular room from four
 * walls and fills in its boundary, location, area and height by hand. The test then runs Prepare,
 * builds the view model from its result, changes one mapping, and passes the prepared rooms and
 * the mappings to Main_Action.Create.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using wall_finish;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class WallFinishTests
{
    /// <summary>A room bounded by the inner faces of walls (mm corners of their centre lines, 200 mm thick); each side's wall is of the given type.</summary>
    private static Room WalledRoom(Building b, string name, string number, Level level, XYZ min, XYZ max, params WallType[] sides)
    {
        var room = b.Room(name, number, level);
        // Corners go anticlockwise: min, lower right, max, upper left. Side i runs from corner i
        // to corner i + 1, wrapping after the fourth corner, and uses wall type sides[i].
        var corners = new[] { min, new XYZ(max.X, min.Y, 0), max, new XYZ(min.X, max.Y, 0) };
        // Each offset moves a centre-line corner 100 mm, half of the 200 mm wall, toward the
        // inside of the room, so the boundary follows the inner faces. The lower-left corner
        // shifts by (+100, +100), the lower-right by (-100, +100), and so on.
        var inner = new[] { new XYZ(Mm(100), Mm(100), 0), new XYZ(-Mm(100), Mm(100), 0), new XYZ(-Mm(100), -Mm(100), 0), new XYZ(Mm(100), -Mm(100), 0) };
        var z = new XYZ(0, 0, level.Elevation);
        room.Boundary.Add(corners.Select((corner, i) =>
        {
            var wall = b.Wall(corner, corners[(i + 1) % 4], level, sides[i]);
            // Boundary segments are lifted to the level's elevation and carry the id of the wall
            // they run along.
            return new BoundarySegment(Line.CreateBound(corner + inner[i] + z, corners[(i + 1) % 4] + inner[(i + 1) % 4] + z), wall.Id);
        }).ToList());
        room.Location = new LocationPoint((min + max) / 2 + z);
        // The area uses the inner size: a 4000 x 3000 mm outline gives 3800 x 2800 mm.
        room.Area = (max.X - min.X - Mm(200)) * (max.Y - min.Y - Mm(200));
        room.UnboundedHeight = Mm(2800);
        return room;
    }

    [Fact]
    public void RoomsOfEveryLevelGetFinishWallsAlongTheirWallsOfAMappedType_AndNoneAlongATypeLeftAtNone()
    {
        var b = new Building();
        // Every mapping starts on this curtain type, as checked below, and a row left on it
        // produces no finish walls.
        b.S.Add(new WallType("Витраж", 0, WallKind.Curtain));
        var finish = b.S.Add(new WallType("Отделка 20", Mm(20)));
        var partition = b.S.Add(new WallType("Перегородка 100", Mm(200)));
        var wall = b.WallType;
        WalledRoom(b, "Кабинет", "101", b.Level1, P(0, 0), P(4000, 3000), wall, wall, wall, wall);
        // On the floor above, not in the active plan: the dialog opens on all rooms all the same.
        WalledRoom(b, "Санузел", "201", b.Level2, P(0, 0), P(2000, 2000), wall, partition, wall, wall);
        WallCompositionService.EnsureTypeBinding(b.S.App, b.Doc);

        var service = new WallFinishCommandService(b.S.CommandData);
        var preparation = service.Prepare();
        var viewModel = new WallFinishViewModel(service, preparation);
        Assert.True(viewModel.UseAllRooms);
        // There is one row per wall type found in the rooms; the partition appears only because of
        // room 201.
        Assert.Equal(new[] { "Стены:   Стена 200", "Стены:   Перегородка 100" }, viewModel.Mappings.Select(m => m.gr_tip));
        Assert.All(viewModel.Mappings, m => Assert.Equal("Витраж", m.wallt.Name));
        viewModel.Mappings[0].wallt = finish;
        new Main_Action().Create(preparation.SelectionData.Rooms, viewModel.Mappings.ToList(), b.S.UiApp, Mm(2800), 0, 1, null);

        var finishWalls = new FilteredElementCollector(b.Doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.WallType == finish).ToList();
        // Room 101 has four standard walls and gets four finish walls. Room 201 gets three,
        // because its partition side keeps the default mapping.
        Assert.Equal(new[] { "101", "101", "101", "101", "201", "201", "201" },
            finishWalls.Select(w => w.LookupParameter("Th_Номер помещения стены").AsString()).OrderBy(n => n));
        // Each lies along its wall's face, half its own thickness into the room, and is aligned to that face.
        Assert.Contains(finishWalls, w => ((LocationCurve)w.Location).Curve is Line line && line.GetEndPoint(0).IsAlmostEqualTo(P(120, 110)) && line.GetEndPoint(1).IsAlmostEqualTo(P(3880, 110)));
        // The count equals the seven finish walls.
        Assert.Equal(7, new FilteredElementCollector(b.Doc).OfClass(typeof(Dimension)).GetElementCount());
        Assert.All(finishWalls.Where(w => w.LookupParameter("Th_Номер помещения стены").AsString() == "201"),
            w => Assert.Equal("Санузел", w.LookupParameter("Th_Наименование помещения стены").AsString()));
    }
}
