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

    /// <summary>
    /// A door in a wall at a distance along it (mm), with its plan symbol: the leaf drawn open
    /// from the hinge on the wall's start side, and a shorter frame line on the other side.
    /// </summary>
    public FamilyInstance Door(FamilySymbol type, Wall wall, double alongMm, double widthMm = 900, double heightMm = 2100, Phase phase = null)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var level = (Level)Doc.GetElement(wall.LevelId);
        var door = S.Add(new FamilyInstance(type, wall, level));
        var centre = line.GetEndPoint(0) + line.Direction * Mm(alongMm);
        door.Location = new LocationPoint(centre);
        door.get_Parameter(BuiltInParameter.PHASE_CREATED).Init((phase ?? New).Id);
        door.AddParameter(BuiltInParameter.DOOR_HEIGHT, Mm(heightMm));
        door.AddParameter(BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, Mm(widthMm));
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var half = line.Direction * Mm(widthMm / 2);
        var depth = across * (wall.Width / 2);
        var a = centre - half - depth;
        var b = centre + half + depth + new XYZ(0, 0, Mm(heightMm));
        door.BoundingBox = new BoundingBoxXYZ(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), a.Z), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), b.Z));
        var hinge = centre - half;
        var leaf = Line.CreateBound(hinge, hinge - across * Mm(widthMm));
        var frame = Line.CreateBound(centre + half, centre + half - across * Mm(widthMm / 3));
        door.Geometry.Add(new GeometryInstance(new GeometryObject[] { leaf, frame }, Transform.Identity));
        return door;
    }

    public Room Room(string name, string number, Level level = null, Phase phase = null)
    {
        var room = S.Add(new Room(phase ?? New, level ?? Level1));
        room.get_Parameter(BuiltInParameter.ROOM_NAME).Init(name);
        room.get_Parameter(BuiltInParameter.ROOM_NUMBER).Init(number);
        return room;
    }

    /// <summary>
    /// The wall's solid: its elevation outline, notched by every hosted door still in the model,
    /// extruded through the wall's thickness.
    /// </summary>
    private Solid WallSolid(Wall wall)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var origin = line.GetEndPoint(0) - across * (wall.Width / 2);
        var height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        var outline = new List<(double Along, double Up)> { (0, 0) };
        var doors = new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(d => d.Host == wall)
            .Select(d => (Centre: (((LocationPoint)d.Location).Point - line.GetEndPoint(0)).DotProduct(line.Direction),
                Width: d.get_Parameter(BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM).AsDouble(),
                Height: d.get_Parameter(BuiltInParameter.DOOR_HEIGHT).AsDouble()))
            .OrderBy(d => d.Centre);
        foreach (var door in doors)
        {
            outline.Add((door.Centre - door.Width / 2, 0));
            outline.Add((door.Centre - door.Width / 2, door.Height));
            outline.Add((door.Centre + door.Width / 2, door.Height));
            outline.Add((door.Centre + door.Width / 2, 0));
        }

        outline.Add((line.Length, 0));
        outline.Add((line.Length, height));
        outline.Add((0, height));
        var points = outline.Select(p => origin + line.Direction * p.Along + XYZ.BasisZ * p.Up).ToList();
        var curves = points.Select((p, i) => (Curve)Autodesk.Revit.DB.Line.CreateBound(p, points[(i + 1) % points.Count])).ToList();
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { CurveLoop.Create(curves) }, across, wall.Width).On(wall);
    }
}
