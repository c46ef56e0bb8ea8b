using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using stair;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class StairsTests
{
    /// <summary>
    /// Joins each corner to the next, and the modulo joins the last corner back to the first, so
    /// the loop always closes.
    /// </summary>
    private static CurveLoop Loop(params XYZ[] corners)
        => CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Length])).ToList());

    /// <summary>
    /// A straight stair 1 m wide in a stair hall: a run of three 150 mm risers and 400 mm treads up +X
    /// with a sloped underside, then a landing 200 mm thick whose top is one more riser up.
    /// </summary>
    private static (Building B, Stairs Stair, Room Hall) StairHall()
    {
        var b = new Building();
        var hall = b.PlacedRoom("Лестничная клетка", "001", P(-500, -500), P(2700, 1500));
        var run = b.S.Add(new StairsRun(Loop(P(0, 0), P(1200, 0), P(1200, 1000), P(0, 1000))));
        // The run's side profile lies in the XZ plane: a sloped underside from 0 to 300 mm, treads
        // at 150, 300 and 450 mm, and an end at 1200. It is extruded 1000 mm along Y.
        var side = Loop(P(0, 0, 0), P(1200, 0, 300), P(1200, 0, 450), P(800, 0, 450), P(800, 0, 300), P(400, 0, 300), P(400, 0, 150), P(0, 0, 150));
        run.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { side }, XYZ.BasisY, Mm(1000)).On(run));
        var landing = b.S.Add(new StairsLanding());
        // The landing is extruded 200 mm up from z 400, so its top is at 600 mm.
        landing.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Loop(P(1200, 0, 400), P(2200, 0, 400), P(2200, 1000, 400), P(1200, 1000, 400)) }, XYZ.BasisZ, Mm(200)).On(landing));
        var stair = b.S.Add(new Stairs { BoundingBox = new BoundingBoxXYZ(P(0, 0, 0), P(2200, 1000, 600)) });
        stair.Runs.Add(run.Id);
        stair.Landings.Add(landing.Id);
        // The one floor type has a single 20 mm finish layer, which sets the heights checked
        // below.
        b.S.Add(new FloorType("Пол лестницы", new CompoundStructureLayer(Mm(20), MaterialFunctionAssignment.Finish1, b.Material("Керамогранит").Id)));
        b.S.Add(new WallType("Отделка лестницы", Mm(20)));
        b.S.Add(new CeilingType("Потолок лестницы", new CompoundStructureLayer(Mm(12.5), MaterialFunctionAssignment.Finish1, b.Material("Гипсокартон").Id)));
        return (b, stair, hall);
    }

    [Fact]
    public void AStairGetsFloorsOnItsTreads_CeilingsUnder_WallsAlongItsSides_AndOneRiserFinish_EachInItsRoom()
    {
        var (b, stair, hall) = StairHall();
        var service = new StairFinishService(b.S.CommandData);
        var preparation = service.Prepare();
        Assert.True(preparation.HasStairs);

        // Every kind of finish is turned on, with the schedules, over the whole project.
        var result = service.CreateFinish(new StairFinishOptions
        {
            SelectionMode = StairFinishSelectionMode.WholeProject,
            SideWallType = preparation.WallTypes.Single(t => t.Name == "Отделка лестницы"),
            TopFloorType = preparation.FloorTypes.Single(),
            BottomCeilingType = preparation.CeilingTypes.Single(),
            RiserFinishTypeName = "Отделка подступенков",
            RiserFloorComposition = "1. Керамогранит - 10 мм.",
            RiserFinishThicknessMm = 10,
            CreateTopFloors = true,
            CreateSideWalls = true,
            CreateBottomCeilings = true,
            CreateRiserFinishes = true,
            CreateSchedules = true
        }, null);

        // Four floors (three treads and the landing), six side walls, two ceilings and one riser
        // finish for the whole stair.
        Assert.Equal((4, 6, 2, 1), (result.CreatedFloors, result.CreatedWalls, result.CreatedCeilings, result.CreatedRiserFinishes));
        Assert.Empty(result.Messages);
        string Text(Element element, string name) => element.LookupParameter(name).AsString();
        // A floor on each tread and on the landing, its finish face on the stair's.
        var floors = new FilteredElementCollector(b.Doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
        // Each floor sits 20 mm above its surface: 150, 300 and 450 for the treads, 600 for the
        // landing, giving 170, 320, 470 and 620 mm.
        Assert.Equal(new double[] { 170, 320, 470, 620 }, floors.Select(f => Math.Round(f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8)));
        Assert.All(floors, f => Assert.Equal(("001", "Да"), (Text(f, "Th_В каких помещениях"), Text(f, "Th_Служит отделкой лестницы"))));
        // Under the run a sloped ceiling, under the landing a flat one.
        var ceilings = new FilteredElementCollector(b.Doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().ToList();
        // Only the ceiling under the run has a slope arrow; the landing's ceiling is flat.
        Assert.Equal(new[] { true, false }, ceilings.Select(c => c.SlopeArrow != null));
        Assert.All(ceilings, c => Assert.Equal("001", Text(c, "Th_В каких помещениях")));
        // Profile walls along both sides of the run and round the landing, half their width off its faces.
        var walls = new FilteredElementCollector(b.Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        Assert.All(walls, w => Assert.Equal(("001", "001. Лестничная клетка"), (Text(w, "Th_Номер помещения стены"), Text(w, "Th_Помещение"))));
        // Every wall is drawn from a profile sketch, so its SketchId is valid.
        Assert.All(walls, w => Assert.NotEqual(ElementId.InvalidElementId, w.SketchId));
        // One wall starts at y −10, half of the 20 mm wall type off the run's side at y 0, and is
        // 1200 mm long like the run.
        Assert.Contains(walls, w => Math.Round(((LocationCurve)w.Location).Curve.GetEndPoint(0).Y * 304.8) == -10 && Math.Round(((LocationCurve)w.Location).Curve.Length * 304.8) == 1200);
        var riser = new FilteredElementCollector(b.Doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single();
        // The riser finish is a DirectShape that carries the stair's id as its application data
        // id, the type name given in the options, and the room number.
        Assert.Equal(("FensaTor.StairRiserFinish", stair.Id.ToString(), "Отделка подступенков", "001", "Да"),
            (riser.ApplicationId, riser.ApplicationDataId, riser.Name, Text(riser, "Th_В каких помещениях"), Text(riser, "Th_Служит отделкой лестницы")));
        // Three schedules are made, each named with the "Th_Ведомость отделки лестниц - " prefix.
        Assert.Equal(3, new FilteredElementCollector(b.Doc).OfClass(typeof(ViewSchedule)).Cast<View>().Count(v => v.Name.StartsWith("Th_Ведомость отделки лестниц - ")));
    }

    [Fact]
    public void AShortRunWiderThanItsLength_GetsItsRiserFinishOnTheRisersAcrossItsPath()
    {
        var b = new Building();
        b.PlacedRoom("Лестничная клетка", "001", P(-500, -500), P(1300, 1700));
        // Two 150 mm risers up +X, 800 mm long and 1200 mm wide.
        var run = b.S.Add(new StairsRun(Loop(P(0, 0), P(800, 0), P(800, 1200), P(0, 1200)), CurveLoop.Create(new List<Curve> { Line.CreateBound(P(0, 600), P(800, 600)) })));
        var side = Loop(P(0, 0, 0), P(800, 0, 200), P(800, 0, 300), P(400, 0, 300), P(400, 0, 150), P(0, 0, 150));
        run.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { side }, XYZ.BasisY, Mm(1200)).On(run));
        var stair = b.S.Add(new Stairs { BoundingBox = new BoundingBoxXYZ(P(0, 0, 0), P(800, 1200, 300)) });
        stair.Runs.Add(run.Id);

        // Only riser finishes are requested, so no wall, floor or ceiling type is needed in the
        // options.
        var result = new StairFinishService(b.S.CommandData).CreateFinish(new StairFinishOptions
        {
            SelectionMode = StairFinishSelectionMode.WholeProject,
            RiserFinishTypeName = "Отделка подступенков",
            RiserFloorComposition = "1. Керамогранит - 10 мм.",
            RiserFinishThicknessMm = 10,
            CreateRiserFinishes = true
        }, null);

        Assert.Equal(1, result.CreatedRiserFinishes);
        // The faces across the run, 1200 mm wide: two risers 150 mm high and its 100 mm top end, not its sides.
        var riser = new FilteredElementCollector(b.Doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single();
        // Areas go from ft² to m² through 0.3048²: 1.2 × (0.15 + 0.15 + 0.10) = 0.48 m², taking
        // the faces at x 0, 400 and 800 and leaving out the two sides, which face along Y.
        Assert.Equal(0.48, Math.Round(riser.LookupParameter("Th_Площадь элемента отделки").AsDouble() * 0.3048 * 0.3048, 2));
    }
}
