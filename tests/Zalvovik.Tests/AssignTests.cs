/*
 * Tests the finish assignment window's view model. Flat puts three rooms into the shared static
 * AssignClasses.mainTableClass, as the command would. Each test then fills Rows and calls Apply,
 * which writes a matched row's floor, wall, ceiling and base finishes into the room. The first
 * test covers exact and fuzzy matching and the wall switch. The second loads rows from a finish
 * statement that FindAllWalls exported and checks that the rooms get their old values back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using assign;
using podschet_otdelki;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class AssignTests
{
    private static readonly BuiltInParameter[] Finishes =
        { BuiltInParameter.ROOM_FINISH_FLOOR_PARAM, BuiltInParameter.ROOM_FINISH_WALL, BuiltInParameter.ROOM_FINISH_CEILING, BuiltInParameter.ROOM_FINISH_BASE };

    /// <summary>Rooms as the command gathers them before it opens the window.</summary>
    private static (Building B, Room Kitchen, Room Hall, Room Store) Flat()
    {
        var b = new Building();
        var rooms = (b, b.PlacedRoom("Кухня 1", "101", P(0, 0), P(4000, 3000)), b.PlacedRoom("Коридор", "102", P(4000, 0), P(6000, 3000)),
            b.PlacedRoom("Кладовая", "103", P(0, 3000), P(2000, 5000)));
        // mainTableClass is static, so each test sets its document and replaces its rooms before
        // it builds a view model; without the Clear, rooms from an earlier Building would stay in
        // the list.
        AssignClasses.mainTableClass.Document = b.Doc;
        AssignClasses.mainTableClass.Rooms.Clear();
        AssignClasses.mainTableClass.Rooms.AddRange(new[] { rooms.Item2, rooms.Item3, rooms.Item4 });
        return rooms;
    }

    /// <summary>
    /// Each field gets its own suffix, so FinishesOf shows which finish came from which row; for
    /// example, Row("Кухня 1", "Плитка") puts "Плитка пол" on the floor.
    /// </summary>
    private static AssignClasses.Otdelka_pat Row(string pattern, string finish)
        => new() { RoomPattern = pattern, FloorFinish = finish + " пол", WallFinish = finish + " стены", CeilingFinish = finish + " потолок", PlintusFinish = finish + " плинтус" };

    private static string FinishesOf(Room room) => string.Join(", ", Finishes.Select(p => room.get_Parameter(p).AsString()));

    [Fact]
    public void RoomsGetTheFinishesOfTheirRow_ByExactName_OrByTheMostSimilarPattern()
    {
        var (b, kitchen, hall, store) = Flat();
        var viewModel = new AssignViewModel(b.S.CommandData) { SelectedParameter = "Имя", UseCertain = true };
        viewModel.Rows.Clear();
        viewModel.Rows.Add(Row("Кухня 1", "Плитка"));
        viewModel.Rows.Add(Row("Коридор", "Ламинат"));

        // Apply returns each room that no row matched, as its name and number; the store room has
        // no row here.
        Assert.Equal(new[] { "Кладовая 103" }, viewModel.Apply());
        Assert.Equal("Плитка пол, Плитка стены, Плитка потолок, Плитка плинтус", FinishesOf(kitchen));
        Assert.Equal("Ламинат пол, Ламинат стены, Ламинат потолок, Ламинат плинтус", FinishesOf(hall));
        Assert.EndsWith(" Ведомость отделки", b.Doc.ActiveView.Name);

        viewModel.Rows.Clear();
        // "Кухня" and "Коридор общий" no longer equal any room name, so only fuzzy matching
        // reaches the kitchen and hall; with SetWalls off, their wall finishes keep the values
        // from the first pass.
        viewModel.Rows.Add(Row("Кухня", "Керамогранит"));
        viewModel.Rows.Add(Row("Коридор общий", "Линолеум"));
        viewModel.UseFuzzy = true;
        viewModel.SetWalls = false;
        viewModel.Apply();
        Assert.Equal("Керамогранит пол, Плитка стены, Керамогранит потолок, Керамогранит плинтус", FinishesOf(kitchen));
        Assert.Equal("Линолеум пол, Ламинат стены, Линолеум потолок, Линолеум плинтус", FinishesOf(hall));
        viewModel.SetWalls = true;
    }

    [Fact]
    public void TheTableLoadsFromAFinishStatement_AndGivesItsRoomsTheirFinishesBack()
    {
        var (b, kitchen, hall, store) = Flat();
        // Adding the parameter's enum number makes all eight values distinct, so a mix-up between
        // finishes or between rooms shows in the comparison.
        foreach (var (room, finish) in new[] { (kitchen, "Плитка"), (hall, "Ламинат") })
            foreach (var parameter in Finishes)
                room.get_Parameter(parameter).Init(finish + " " + (int)parameter);
        var before = new[] { kitchen, hall }.Select(FinishesOf).ToList();
        // The finish area count writes the statement of these rooms.
        FinishUISettings.ExportFolderPath = Repo.TempDir();
        new FindAllWalls().FindWalls(b.Doc, false, true, new List<Room> { kitchen, hall });
        foreach (var room in new[] { kitchen, hall })
            foreach (var parameter in Finishes)
                room.get_Parameter(parameter).Init(null);

        var viewModel = new AssignViewModel(b.S.CommandData) { SelectedParameter = "Имя", UseCertain = true };
        // Single needs the fresh temporary folder to hold exactly the one statement that FindWalls
        // wrote.
        viewModel.LoadTable(Directory.GetFiles(FinishUISettings.ExportFolderPath).Single());
        Assert.Equal(new[] { "Кухня 1", "Коридор" }, viewModel.Rows.Select(row => row.RoomPattern));
        viewModel.Apply();

        Assert.Equal(before, new[] { kitchen, hall }.Select(FinishesOf));
        Assert.Equal(new[] { "Кухня 1", "Коридор" }, AssignClasses.mainTableClass.mainList.Select(row => row.RoomPattern));
    }
}
