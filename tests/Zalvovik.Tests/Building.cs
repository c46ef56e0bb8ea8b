using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalvovik.Tests;

/// <summary>
/// A small project on the stand-in, built the way the add-in finds it: phases, levels, a plan
/// view, wall and door types, and the shared parameters bound as the licence gate's last step
/// binds them. Walls are cut by the doors they host, as Revit would cut them.
/// </summary>
internal sealed class Building
{
    public Building()
    {
        S = new Session();
        Existing = S.Add(new Phase("Существующие"));
        New = S.Add(new Phase("Новая конструкция"));
        Level1 = S.Add(new Level("Уровень 1", 0));
        Level2 = S.Add(new Level("Уровень 2", Mm(3000)));
        S.Add(new ViewFamilyType(ViewFamily.FloorPlan, "План этажа"));
        Plan = S.Add(new ViewPlan(ViewType.FloorPlan, "План 1", Level1));
        S.Doc.ActiveView = Plan;
        WallType = S.Add(new WallType("Стена 200", Mm(200)));
        Settings.Default.phasename = New.Name;
        Settings.Default.fop_copy_path8 = Repo.TempDir();
        Entitl.CreateSHP.CreateSharedParameters(S.CommandData, S.App, S.Doc);
    }

    public Session S { get; }
    public Document Doc => S.Doc;
    public Phase Existing { get; }
    public Phase New { get; }
    public Level Level1 { get; }
    public Level Level2 { get; }
    public ViewPlan Plan { get; }
    public WallType WallType { get; }

    public static double Mm(double millimetres) => millimetres / 304.8;

    public static XYZ P(double xMm, double yMm, double zMm = 0) => new XYZ(Mm(xMm), Mm(yMm), Mm(zMm));

    /// <summary>A straight wall between two points (mm), 3 m high, cut by the doors it hosts.</summary>
    public Wall Wall(XYZ start, XYZ end, Level level = null, WallType type = null, Phase phase = null)
    {
        level ??= Level1;
        var wall = S.Add(new Wall(type ?? WallType, Line.CreateBound(start + new XYZ(0, 0, level.Elevation), end + new XYZ(0, 0, level.Elevation)), level, Mm(3000)));
        wall.get_Parameter(BuiltInParameter.PHASE_CREATED).Init((phase ?? New).Id);
        wall.GeometryProvider = () => new GeometryObject[] { WallSolid(wall) };
        return wall;
    }

    public FamilySymbol DoorType(string familyName, string typeName)
        => new FamilySymbol(S.Add(new Family(BuiltInCategory.OST_Doors, familyName)), typeName);

    public FamilySymbol WindowType(string familyName, string typeName)
        => new FamilySymbol(S.Add(new Family(BuiltInCategory.OST_Windows, familyName)), typeName);

    /// <summary>
    /// A door in a wall at a distance along it (mm), with its plan symbol: the leaf drawn open
    /// from the hinge on the wall's start side, and a shorter frame line on the other side.
    /// </summary>
    public FamilyInstance Door(FamilySymbol type, Wall wall, double alongMm, double widthMm = 900, double heightMm = 2100, Phase phase = null)
    {
        var door = Opening(type, wall, alongMm, widthMm, heightMm, 0, phase);
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var centre = ((LocationPoint)door.Location).Point;
        var hinge = centre - line.Direction * Mm(widthMm / 2);
        var leaf = Line.CreateBound(hinge, hinge - across * Mm(widthMm));
        var frameStart = centre + line.Direction * Mm(widthMm / 2);
        var frame = Line.CreateBound(frameStart, frameStart - across * Mm(widthMm / 3));
        door.Geometry.Add(new GeometryInstance(new GeometryObject[] { leaf, frame }, Transform.Identity));
        return door;
    }

    /// <summary>A window in a wall at a distance along it, of a width and height, at a sill height (mm).</summary>
    public FamilyInstance Window(FamilySymbol type, Wall wall, double alongMm, double widthMm, double heightMm, double sillMm, Phase phase = null)
    {
        var window = Opening(type, wall, alongMm, widthMm, heightMm, sillMm, phase);
        window.AddParameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, Mm(sillMm));
        return window;
    }

    private FamilyInstance Opening(FamilySymbol type, Wall wall, double alongMm, double widthMm, double heightMm, double sillMm, Phase phase)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var level = (Level)Doc.GetElement(wall.LevelId);
        var opening = S.Add(new FamilyInstance(type, wall, level));
        var centre = line.GetEndPoint(0) + line.Direction * Mm(alongMm);
        opening.Location = new LocationPoint(centre);
        opening.get_Parameter(BuiltInParameter.PHASE_CREATED).Init((phase ?? New).Id);
        opening.AddParameter(BuiltInParameter.DOOR_HEIGHT, Mm(heightMm));
        opening.AddParameter(BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, Mm(widthMm));
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var a = centre - line.Direction * Mm(widthMm / 2) - across * (wall.Width / 2) + new XYZ(0, 0, Mm(sillMm));
        var b = centre + line.Direction * Mm(widthMm / 2) + across * (wall.Width / 2) + new XYZ(0, 0, Mm(sillMm + heightMm));
        opening.BoundingBox = new BoundingBoxXYZ(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), a.Z), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), b.Z));
        Cuts[opening] = (alongMm, widthMm, heightMm, sillMm);
        return opening;
    }

    private Dictionary<FamilyInstance, (double Along, double Width, double Height, double Sill)> Cuts { get; } = new();

    public Room Room(string name, string number, Level level = null, Phase phase = null)
    {
        var room = S.Add(new Room(phase ?? New, level ?? Level1));
        room.get_Parameter(BuiltInParameter.ROOM_NAME).Init(name);
        room.get_Parameter(BuiltInParameter.ROOM_NUMBER).Init(number);
        return room;
    }

    /// <summary>
    /// The wall's solid: its elevation outline, notched by every hosted door and holed by every
    /// hosted window still in the model, extruded through the wall's thickness.
    /// </summary>
    private Solid WallSolid(Wall wall)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var origin = line.GetEndPoint(0) - across * (wall.Width / 2);
        var height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        var cuts = Cuts.Where(c => c.Key.Host == wall && Doc.GetElement(c.Key.Id) == c.Key)
            .Select(c => (Left: Mm(c.Value.Along - c.Value.Width / 2), Right: Mm(c.Value.Along + c.Value.Width / 2), Bottom: Mm(c.Value.Sill), Top: Mm(c.Value.Sill + c.Value.Height)))
            .OrderBy(c => c.Left).ToList();
        var outline = new List<(double Along, double Up)> { (0, 0) };
        foreach (var door in cuts.Where(c => c.Bottom == 0))
            outline.AddRange(new[] { (door.Left, 0.0), (door.Left, door.Top), (door.Right, door.Top), (door.Right, 0.0) });
        outline.AddRange(new[] { (line.Length, 0.0), (line.Length, height), (0.0, height) });
        var loops = new List<CurveLoop> { Loop(outline) };
        foreach (var window in cuts.Where(c => c.Bottom > 0))
            loops.Add(Loop(new[] { (window.Left, window.Bottom), (window.Right, window.Bottom), (window.Right, window.Top), (window.Left, window.Top) }));
        return GeometryCreationUtilities.CreateExtrusionGeometry(loops, across, wall.Width).On(wall);

        CurveLoop Loop(IList<(double Along, double Up)> points)
        {
            var corners = points.Select(p => origin + line.Direction * p.Along + XYZ.BasisZ * p.Up).ToList();
            return CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Count])).ToList());
        }
    }
}
