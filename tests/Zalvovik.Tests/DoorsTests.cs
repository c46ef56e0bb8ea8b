/*
 * Tests the door jobs on a small Building model: the whole-model door analysis and its schedule,
 * the door sort window, and the single picked-door service with its view model. Each test builds
 * walls, doors and rooms, runs the job the way its window would, and then reads back the Th_
 * parameters, the extensible-storage record and the active view. Doors are linked to rooms only
 * through FromRoom and ToRoom, because the rooms made here have no boundary. Settings.Default is
 * static, so a test that needs the fire-category parameter name writes kat_pozh itself before
 * running.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Core.Progress;
using Doors;
using select_door;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class DoorsTests
{
    /// <summary>
    /// Room parameter holding the fire-hazard category. It is added to rooms and also written to
    /// Settings.Default.kat_pozh, which is how the analysis knows which parameter to read.
    /// </summary>
    private const string FireCategory = "Категория пожарной опасности";

    /// <summary>
    /// The room comes from Building.Room, so it is unplaced and has no boundary. Only the
    /// fire-category text parameter is added to it.
    /// </summary>
    private static Room RoomWithCategory(Building b, string name, string number, string category)
    {
        var room = b.Room(name, number);
        room.AddParameter(FireCategory, SpecTypeId.String.Text, category);
        return room;
    }

    private static string Text(Element e, string name) => e.LookupParameter(name).AsString();

    /// <summary>
    /// Converts the stored value from feet to whole millimetres. For example, a 900 mm width stored
    /// as 900/304.8 ft reads back as 900.
    /// </summary>
    private static double MmOf(Element e, string name) => Math.Round(e.LookupParameter(name).AsDouble() * 304.8);

    /// <summary>
    /// Builds the view model the dialog binds to, on top of the service's own Preparation, and
    /// copies its current values into the options. Run therefore gets the window's defaults without
    /// any window being shown.
    /// </summary>
    private static DoorAnalysisOptions OptionsAsTheWindowGivesThem(DoorAnalysisService service, Autodesk.Revit.UI.ExternalCommandData data)
    {
        var viewModel = new DoorAnalysisViewModel(data, service, service.Preparation);
        return new DoorAnalysisOptions
        {
            SortPrefix = viewModel.SortPrefix, FireCategoryParameter = viewModel.SelectedFireCategoryParameter,
            Material = viewModel.Material, Nalichnik = viewModel.Nalichnik, Dobor = viewModel.Dobor, Mechanism = viewModel.Mechanism,
            Cilinder = viewModel.Cilinder, Petli = viewModel.Petli, WetRoomKeywords = viewModel.WetRoomKeywords,
            GlassRoomKeywords = viewModel.GlassRoomKeywords, CreateSchedule = viewModel.CreateSchedule,
            SortNumbers = viewModel.SortNumbers, SortTypes = viewModel.SortTypes
        };
    }

    /// <summary>
    /// Runs the full analysis on two doors in one wall and checks the descriptions, sizes,
    /// finishes, fittings, numbering, stored record and the schedule it creates.
    /// </summary>
    [Fact]
    public void DoorSchedule_AnalysesEveryDoor_WritesItsParameters_NumbersThem_AndBuildsTheSchedule()
    {
        var b = new Building();
        Settings.Default.kat_pozh = FireCategory;
        // Building's default wall type is 200 mm thick, which gives the 200 expected for the wall
        // thickness below.
        var wall = b.Wall(P(0, 0), P(8000, 0));
        // The inner door leads into this room. With the view model's default wet-room keywords,
        // that door is expected to be described as moisture-resistant; the empty-keyword test
        // shows that the keywords are what drive this word.
        var office = RoomWithCategory(b, "Санузел", "101", "В4");
        var hall = RoomWithCategory(b, "Коридор", "102", "В3");
        var inner = b.Door(b.DoorType("Дверь однопольная", "900x2100"), wall, 5000);
        inner.FromRoom = hall;
        inner.ToRoom = office;
        // Width 1500 mm, and only ToRoom is set. With a room on one side only, the door is
        // expected to be described as external.
        var entrance = b.Door(b.DoorType("Дверь двупольная", "1500x2100"), wall, 1500, 1500);
        entrance.ToRoom = hall;
        var service = new DoorAnalysisService(b.S.CommandData);
        // Preparation counts the doors and collects candidate fire-category parameters before Run
        // is called.
        Assert.Equal(2, service.Preparation.DoorCount);
        Assert.Contains(FireCategory, service.Preparation.FireCategoryParameters);

        // Run is called with no progress reporter.
        service.Run(OptionsAsTheWindowGivesThem(service, b.S.CommandData), progress: null);

        Assert.StartsWith("Дверной блок однопольный, левый, внутренний, деревянный, противопожарный, EI 45, влагостойкий, ", Text(inner, "Th_Описание двери"));
        Assert.StartsWith("Дверной блок двупольный, наружный, металлический, ", Text(entrance, "Th_Описание двери"));
        Assert.Equal("EI 45", Text(inner, "Th_EIWS-XX"));
        Assert.Equal(900, MmOf(inner, "Th_Ширина проема"));
        Assert.Equal(2100, MmOf(inner, "Th_Высота проема"));
        Assert.Equal(1500, MmOf(entrance, "Th_Ширина проема"));
        Assert.Equal(200, MmOf(inner, "Th_Толщина стены"));
        Assert.Equal("Наличники снаружи и внутри, доборы", Text(inner, "Th_Отделка дверного откоса"));
        Assert.Equal(3, inner.LookupParameter("Th_Количество доборов").AsInteger());
        Assert.EndsWith(" - 2 шт.", Text(inner, "Th_Дополнительные элементы двери"));
        // Types follow the sorted descriptions; numbers run along X on the level.
        Assert.Equal("Д-1", Text(entrance, "Th_Тип двери"));
        // "двупольный" sorts before "однопольный", so the entrance description comes first and
        // takes type Д-1.
        Assert.Equal("Д-2", Text(inner, "Th_Тип двери"));
        // The entrance centre is at 1500 mm along the X-running wall and the inner door at 5000
        // mm, so the entrance is numbered 1.
        Assert.Equal(1, entrance.LookupParameter("Th_Порядковый номер двери").AsInteger());
        Assert.Equal(2, inner.LookupParameter("Th_Порядковый номер двери").AsInteger());
        // The record sits under the service's schema GUID as a markup string. An OutInner of 2
        // here matches the picked-door view model's OutInner for the same pair of rooms.
        var record = inner.GetEntity(Schema.Lookup(new Guid(DoorAnalysisService.dr_schemaGuid)));
        Assert.Contains("<OutInner>2</OutInner>", record.Get<string>("dr_spisok_dannih"));
        // Run leaves the new schedule as the active UI view. Its first three fields and its single
        // NotEqual filter are checked.
        var schedule = Assert.IsType<ViewSchedule>(b.S.UiDoc.ActiveView);
        Assert.EndsWith("Ведомость элементов заполнения дверных проемов", schedule.Name);
        Assert.Equal(new[] { "Th_Порядковый номер двери", "Th_Тип двери", "Th_Ширина проема" },
            Enumerable.Range(0, 3).Select(i => schedule.Definition.GetField(i).GetName()));
        Assert.True(schedule.Definition.GetFilters().Single().FilterType == ScheduleFilterType.NotEqual);
    }

    /// <summary>
    /// In the symbol that Building.Door draws, the leaf line is the full 900 mm width and the frame
    /// line is 300 mm. The longest line is therefore the leaf hinged on the wall's start side,
    /// which is expected to read as left.
    /// </summary>
    [Fact]
    public void DoorSchedule_TakesTheSwingFromTheLongestLineOfTheDoorSymbol()
    {
        var b = new Building();
        var door = b.Door(b.DoorType("Дверь однопольная", "900x2100"), b.Wall(P(0, 0), P(6000, 0)), 3000);
        door.FromRoom = RoomWithCategory(b, "Кабинет", "101", "Д");
        door.ToRoom = RoomWithCategory(b, "Кабинет", "102", "Д");
        var service = new DoorAnalysisService(b.S.CommandData);

        service.Run(OptionsAsTheWindowGivesThem(service, b.S.CommandData), progress: null);

        Assert.Contains("однопольный, левый,", Text(door, "Th_Описание двери"));
    }

    /// <summary>
    /// The window's keywords are replaced with empty strings after they are copied. An empty
    /// keyword must match no room, not every room, so the bathroom door gets neither the
    /// moisture-resistant nor the glazed word.
    /// </summary>
    [Fact]
    public void DoorSchedule_WithEmptyKeywords_MarksNoDoorWetOrGlazed()
    {
        var b = new Building();
        var door = b.Door(b.DoorType("Дверь однопольная", "900x2100"), b.Wall(P(0, 0), P(6000, 0)), 3000);
        door.FromRoom = RoomWithCategory(b, "Санузел", "101", "Д");
        door.ToRoom = RoomWithCategory(b, "Коридор", "102", "Д");
        var service = new DoorAnalysisService(b.S.CommandData);
        var options = OptionsAsTheWindowGivesThem(service, b.S.CommandData);
        options.WetRoomKeywords = "";
        options.GlassRoomKeywords = "";

        service.Run(options, progress: null);

        Assert.DoesNotContain("влагостойкий", Text(door, "Th_Описание двери"));
        Assert.DoesNotContain("остекленный", Text(door, "Th_Описание двери"));
    }

    /// <summary>
    /// The analysed phase is set to Existing, while rooms default to the New phase. The doors are
    /// in Existing and have no rooms, so only size and swing can be worked out.
    /// </summary>
    [Fact]
    public void DoorSchedule_ForAnEarlierPhase_GoesThroughEveryDoor()
    {
        var b = new Building();
        Settings.Default.phasename = b.Existing.Name;
        var wall = b.Wall(P(0, 0), P(6000, 0), phase: b.Existing);
        var solid = wall.GeometryProvider;
        // Wraps the wall's solid provider so its geometry also yields a bare line along the wall.
        // The analysis meets a non-solid object there and must still go through every door.
        wall.GeometryProvider = () => solid().Append(Line.CreateBound(P(0, 0), P(6000, 0)));
        var first = b.Door(b.DoorType("Дверь однопольная", "900x2100"), wall, 1500, phase: b.Existing);
        var second = b.Door(b.DoorType("Дверь однопольная", "800x2100"), wall, 4500, 800, phase: b.Existing);
        b.Room("Кабинет", "101");
        var service = new DoorAnalysisService(b.S.CommandData);

        service.Run(OptionsAsTheWindowGivesThem(service, b.S.CommandData), progress: null);

        Assert.Equal(1, first.LookupParameter("Th_Порядковый номер двери").AsInteger());
        Assert.Equal(2, second.LookupParameter("Th_Порядковый номер двери").AsInteger());
        Assert.IsType<ViewSchedule>(b.S.UiDoc.ActiveView);
        // Only the size and the swing can be had without the rooms of the last phase.
        Assert.Equal(800, MmOf(second, "Th_Ширина проема"));
        Assert.StartsWith("Дверной блок однопольный, левый, ", Text(first, "Th_Описание двери"));
        // The problems parameter records why the room-based properties are missing.
        Assert.StartsWith("Дверь не принадлежит к последней в перечне стадии", Text(first, "Th_Проблемы анализа дверей"));
    }

    /// <summary>
    /// Numbers per level along X and groups equal descriptions into shared types, through the sort
    /// window's start command.
    /// </summary>
    [Fact]
    public void DoorSort_NumbersDoorsPerLevelAlongX_AndGivesEqualDescriptionsOneType()
    {
        var b = new Building();
        var ground = b.Wall(P(0, 0), P(9000, 0));
        var upper = b.Wall(P(0, 0), P(9000, 0), b.Level2);
        var type = b.DoorType("Дверь однопольная", "900x2100");
        // The last door has no description: it gets no type and takes no type number.
        var doors = new[] { b.Door(type, ground, 7000), b.Door(type, ground, 2000), b.Door(type, upper, 4000), b.Door(type, upper, 1000), b.Door(type, upper, 8000) };
        // Four descriptions for five doors: the loop leaves the fifth door's description unset.
        var descriptions = new[] { "Дверной блок Б", "Дверной блок А", "Дверной блок Б", "Дверной блок А" };
        b.S.Build(() =>
        {
            for (var i = 0; i < descriptions.Length; i++)
                doors[i].LookupParameter("Th_Описание двери").Set(descriptions[i]);
        });
        var viewModel = new Sort_Doors.DoorSortViewModel(b.S.CommandData) { Prefix = "ДВ-" };
        bool? closed = null;
        // CloseWindow captures the accepted flag; closed stays null if the window is never asked
        // to close.
        viewModel.CloseWindow = accepted => closed = accepted;

        viewModel.StartCommand.Execute(null);

        Assert.True(closed);
        // On the ground wall the doors at 7000 and 2000 mm become 2 and 1. On the upper wall the
        // doors at 4000, 1000 and 8000 mm become 2, 1 and 3, so numbering restarts on each level.
        Assert.Equal(new[] { 2, 1, 2, 1, 3 }, doors.Select(d => d.LookupParameter("Th_Порядковый номер двери").AsInteger()));
        // "А" sorts before "Б", so the А doors take ДВ-1 and the Б doors ДВ-2. The door without a
        // description gets no type.
        Assert.Equal(new[] { "ДВ-2", "ДВ-1", "ДВ-2", "ДВ-1", null }, doors.Select(d => Text(d, "Th_Тип двери")));
        // Sorting makes no schedule, so the plan stays active.
        Assert.IsType<ViewPlan>(b.S.UiDoc.ActiveView);
    }

    /// <summary>
    /// With both sort options off, the command shows a task dialog and leaves the window open.
    /// </summary>
    [Fact]
    public void DoorSort_AsksForAnOptionWhenNoneIsChosen()
    {
        var b = new Building();
        var viewModel = new Sort_Doors.DoorSortViewModel(b.S.CommandData) { SortNumbers = false, SortTypes = false };
        bool? closed = null;
        viewModel.CloseWindow = accepted => closed = accepted;

        viewModel.StartCommand.Execute(null);

        Assert.Null(closed);
        Assert.Equal("Выберите хотя бы одну опцию сортировки", Autodesk.Revit.UI.TaskDialog.Shown.Last().MainInstruction);
    }

    /// <summary>
    /// Constructing the service consumes the queued pick, and the view model works out the door's
    /// state at construction.
    /// </summary>
    [Fact]
    public void DoorParameters_WorksOutThePickedDoor_AndApplyWritesItsParametersAndRecord()
    {
        var b = new Building();
        Settings.Default.kat_pozh = FireCategory;
        var door = b.Door(b.DoorType("Дверь однопольная", "900x2100"), b.Wall(P(0, 0), P(6000, 0)), 3000);
        door.FromRoom = RoomWithCategory(b, "Коридор", "102", "В3");
        door.ToRoom = RoomWithCategory(b, "Санузел", "101", "В4");
        b.S.UiDoc.Selection.Picks.Enqueue(new Reference(door));

        var viewModel = new SelectedDoorViewModel(new SelectedDoorService(b.S.CommandData));

        Assert.Equal("Дверной блок однопольный, левый, внутренний, деревянный, противопожарный, EI 45, влагостойкий, ", viewModel.Description);
        Assert.Equal("45", viewModel.SelectedFireRating);
        Assert.Equal(2, viewModel.OutInner);
        Assert.Equal("Наличники снаружи и внутри, доборы", viewModel.OtkosOption);
        Assert.Equal("Ручка дверная - 2 шт., накладка на цилиндр, Цилиндровый механизм, Замок врезной, Петли накладные", viewModel.FurnitureDescription);
        // Working out the state does not change the active view.
        Assert.Same(b.Plan, b.Doc.ActiveView);

        // A new material must be added to the list before it can be selected. Apply then writes
        // the parameters and the record, and sets RetryRequested.
        viewModel.NewMaterial = "стальной";
        viewModel.AddMaterialCommand.Execute(null);
        viewModel.SelectedMaterial = "стальной";
        viewModel.ApplyCommand.Execute(null);

        Assert.True(viewModel.RetryRequested);
        Assert.Contains("внутренний, стальной, ", Text(door, "Th_Описание двери"));
        Assert.Equal("EI 45", Text(door, "Th_EIWS-XX"));
        Assert.Equal(200, MmOf(door, "Th_Толщина стены"));
        Assert.Equal(900, MmOf(door, "Th_Ширина проема"));
        Assert.Equal(2100, MmOf(door, "Th_Высота проема"));
        Assert.StartsWith("Наличники снаружи и внутри, доборы, В комплекте двери-", Text(door, "Th_Дополнительные элементы проема"));
        Assert.EndsWith(", В комплекте двери-3, Толщина стены 200", Text(door, "Th_Дополнительные элементы проема"));
        Assert.Contains("<Material>стальной</Material>", door.GetEntity(Schema.Lookup(new Guid(SelectedDoorService.dr_schemaGuid))).Get<string>("dr_spisok_dannih"));

        // A fresh service reading the same door gets the material back from the stored record, and
        // the material is also in its item list.
        b.S.UiDoc.Selection.Picks.Enqueue(new Reference(door));
        var again = new SelectedDoorService(b.S.CommandData).GetState();

        Assert.Equal("стальной", again.SelectedMaterial);
        Assert.Contains("стальной", again.MaterialItems);
    }

    [Fact]
    public void DoorParameters_WithoutAPick_HasNoDoor()
    {
        var b = new Building();

        var service = new SelectedDoorService(b.S.CommandData);

        Assert.False(service.HasSelectedDoor);
        // With nothing picked, no transaction is committed beyond the model setup and the
        // shared-parameter creation done by Building.
        Assert.Empty(b.Doc.CommittedTransactions.Where(name => name != "Модель теста" && name != "Создание параметров Орбис"));
    }
}
