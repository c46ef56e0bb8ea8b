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
        Settings.Default.fl_finish = "Отделка пола";
        Settings.Default.base_finish = "Отделка основания";
        Settings.Default.calc_room_wall = true;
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
    public FamilyInstance Door(FamilySymbol type, Wall wall, double alongMm, double widthMm = 900, double heightMm = 2100, Phase phase = null, double offsetMm = 0)
    {
        var door = Opening(type, wall, alongMm, widthMm, heightMm, offsetMm, phase);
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
        opening.AddParameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM, Mm(sillMm));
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
    /// A room placed in a rectangle (mm corners), bounded as Revit bounds it: the outer loop
    /// counter-clockwise, then a clockwise loop for each column (mm corners) standing in it.
    /// </summary>
    public Room PlacedRoom(string name, string number, XYZ min, XYZ max, Level level = null, params (XYZ Min, XYZ Max)[] columns)
    {
        var room = Room(name, number, level);
        Bound(room, min, max, columns);
        room.UnboundedHeight = Mm(3000);
        return room;
    }

    /// <summary>Sets (or changes) where Revit finds the room's boundary, its location and its area.</summary>
    public void Bound(Room room, XYZ min, XYZ max, params (XYZ Min, XYZ Max)[] columns)
    {
        var z = ((Level)Doc.GetElement(room.LevelId)).Elevation;
        room.Location = new LocationPoint(new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, z));
        room.Boundary.Clear();
        room.Boundary.Add(Rectangle(min, max, z, clockwise: false));
        foreach (var column in columns)
            room.Boundary.Add(Rectangle(column.Min, column.Max, z, clockwise: true));
        room.Area = (max.X - min.X) * (max.Y - min.Y) - columns.Sum(c => (c.Max.X - c.Min.X) * (c.Max.Y - c.Min.Y));
    }

    private static List<BoundarySegment> Rectangle(XYZ min, XYZ max, double z, bool clockwise)
    {
        var corners = new List<XYZ> { new(min.X, min.Y, z), new(max.X, min.Y, z), new(max.X, max.Y, z), new(min.X, max.Y, z) };
        if (clockwise)
            corners.Reverse();
        return corners.Select((p, i) => new BoundarySegment(Line.CreateBound(p, corners[(i + 1) % 4]), ElementId.InvalidElementId)).ToList();
    }

    public Material Material(string name) => S.Add(new Material(name));

    public FloorType FloorType(string name, string materialName, double thicknessMm = 50)
        => S.Add(new FloorType(name, new CompoundStructureLayer(Mm(thicknessMm), MaterialFunctionAssignment.Finish1, Material(materialName).Id)));

    /// <summary>
    /// The wall's solid: its elevation outline from its base offset up its unconnected height,
    /// cut by every hosted door and window still in the model (a notch where the cut reaches the
    /// wall's base, a hole otherwise), extruded through the wall's thickness.
    /// </summary>
    private Solid WallSolid(Wall wall)
    {
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var across = XYZ.BasisZ.CrossProduct(line.Direction);
        var origin = line.GetEndPoint(0) - across * (wall.Width / 2);
        var bottom = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
        var top = bottom + wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        var cuts = Cuts.Where(c => c.Key.Host == wall && Doc.GetElement(c.Key.Id) == c.Key)
            .Select(c => (Left: Mm(c.Value.Along - c.Value.Width / 2), Right: Mm(c.Value.Along + c.Value.Width / 2), Bottom: Mm(c.Value.Sill), Top: Mm(c.Value.Sill + c.Value.Height)))
            .OrderBy(c => c.Left).ToList();
        var outline = new List<(double Along, double Up)> { (0, bottom) };
        foreach (var notch in cuts.Where(c => c.Bottom <= bottom))
            outline.AddRange(new[] { (notch.Left, bottom), (notch.Left, notch.Top), (notch.Right, notch.Top), (notch.Right, bottom) });
        outline.AddRange(new[] { (line.Length, bottom), (line.Length, top), (0.0, top) });
        var loops = new List<CurveLoop> { Loop(outline) };
        foreach (var hole in cuts.Where(c => c.Bottom > bottom))
            loops.Add(Loop(new[] { (hole.Left, hole.Bottom), (hole.Right, hole.Bottom), (hole.Right, hole.Top), (hole.Left, hole.Top) }));
        return GeometryCreationUtilities.CreateExtrusionGeometry(loops, across, wall.Width).On(wall);

        CurveLoop Loop(IList<(double Along, double Up)> points)
        {
            var corners = points.Select(p => origin + line.Direction * p.Along + XYZ.BasisZ * p.Up).ToList();
            return CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Count])).ToList());
        }
    }
}
