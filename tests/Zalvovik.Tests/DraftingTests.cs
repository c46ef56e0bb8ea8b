/*
 * Runs the floor and roof sketch tools on a test project. Each layered type gets a drafting view
 * that draws its layers as filled regions with dimensions; that view becomes the type image, and
 * the type gets a mark and a composition text before a schedule is made. Project seeds the view
 * types, line style, dimension types and fill the tools choose from. FloorUnder places floors
 * under rooms so the floor pass can list each floor's rooms. Floor options come from
 * DraftCommandService.Prepare, while the roof test builds RoofMainClasses by hand. Layers too thin
 * to draw are reported in a closing dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using drafting;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class DraftingTests
{
    /// <summary>What a sketch needs in a project: drafting and 3D view types, a line style, linear dimension types, a solid fill and a filled region type.</summary>
    private static Building Project()
    {
        var b = new Building();
        b.S.Add(new ViewFamilyType(ViewFamily.Drafting, "Чертежный вид"));
        b.S.Add(new ViewFamilyType(ViewFamily.ThreeDimensional, "3D вид"));
        b.S.Add(new DimensionType("Линейный 2.5", DimensionStyleType.Linear));
        b.S.Add(new DimensionType("Линейный 3.5", DimensionStyleType.Linear));
        b.S.Add(new FillPatternElement(new FillPattern("Сплошная заливка", FillPatternTarget.Drafting, true)));
        b.S.Add(new FilledRegionType("Сплошная черная"));
        // NewSubcategory changes the document, so it runs inside Build; the new subcategory of
        // Lines gives the tools a line style to pick.
        b.S.Build(() => b.Doc.Settings.Categories.NewSubcategory(b.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines), "Тонкие линии"));
        return b;
    }

    private static CompoundStructureLayer Layer(Building b, string material, double mm)
        => new(Mm(mm), MaterialFunctionAssignment.Finish1, b.Material(material).Id);

    private static Floor FloorUnder(Building b, FloorType type, XYZ min, XYZ max)
    {
        Floor floor = null;
        // Corners go min, (max X, min Y), max, (min X, max Y), all at Z 0; the (i + 1) % 4 index
        // joins the fourth corner back to the first to close the loop.
        var corners = new[] { min, new XYZ(max.X, min.Y, 0), max, new XYZ(min.X, max.Y, 0) };
        b.S.Build(() => floor = Floor.Create(b.Doc, new[] { CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList()) }, type.Id, b.Level1.Id));
        return floor;
    }

    private static View SketchOf(Building b, string typeName, string viewTypeName)
        => new FilteredElementCollector(b.Doc).OfClass(typeof(ViewDrafting)).Cast<View>()
            .Single(v => v.Name == typeName && b.Doc.GetElement(v.GetTypeId()).Name == viewTypeName);

    private static IEnumerable<double> DimensionsIn(Building b, View view)
        => new FilteredElementCollector(b.Doc).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => d.OwnerViewId == view.Id).Select(d => Math.Round(d.Value.Value * 304.8));

    private static string Text(Element element, string parameter) => element.LookupParameter(parameter).AsString();

    [Fact]
    public void FloorTypesGetSketches_Images_Marks_Composition_TheirFloorsListTheirRooms_AndASchedule()
    {
        var b = Project();
        // The third laminate layer is 0 mm, the one the report names as too thin.
        var laminate = b.S.Add(new FloorType("Пол Ламинат", Layer(b, "Ламинат", 10), Layer(b, "Стяжка", 50), Layer(b, "Пленка", 0)));
        var tile = b.S.Add(new FloorType("Пол Плитка", Layer(b, "Плитка", 10), Layer(b, "Клей", 5), Layer(b, "Стяжка цементная", 40)));
        b.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000));
        b.PlacedRoom("Коридор", "103", P(4000, 0), P(6000, 3000));
        b.PlacedRoom("Санузел", "102", P(0, 3000), P(4000, 5000));
        b.PlacedRoom("Кладовая", "104", P(4000, 3000), P(6000, 5000));
        // Rooms 101 and 103 get laminate floors, 102 a tile floor, and 104 none.
        var officeFloor = FloorUnder(b, laminate, P(0, 0), P(4000, 3000));
        var hallFloor = FloorUnder(b, laminate, P(4000, 0), P(6000, 3000));
        var bathFloor = FloorUnder(b, tile, P(0, 3000), P(4000, 5000));
        DirectShape riser = null;
        b.S.Build(() =>
        {
            // A floor-category DirectShape whose ApplicationId marks it as a stair riser finish,
            // expected to be flagged and scheduled apart.
            riser = DirectShape.CreateElement(b.Doc, new ElementId(BuiltInCategory.OST_Floors));
            riser.ApplicationId = "FensaTor.StairRiserFinish";
            riser.Name = "Подступенок";
        });

        var preparation = new DraftCommandService(b.S.CommandData).Prepare();
        Assert.Equal(Result.Succeeded, preparation.Result);
        var options = preparation.DraftMainClass;
        // Filtering off, so floors are grouped by type alone.
        options.FilterFloors = false;
        new Draft_Actions().MainAction(b.S.CommandData, options, null);
        new Draft_CreateSchedule().CreateScheduleFloors(b.S.CommandData, options);

        // Tile layers of 10, 5 and 40 mm give one dimension each, in layer order.
        Assert.Equal(new double[] { 10, 5, 40 }, DimensionsIn(b, SketchOf(b, "Пол Плитка", "Эскизы полов")));
        // Laminate's three layers yield two filled regions; the 0 mm layer is reported below
        // rather than drawn.
        Assert.Equal(2, new FilteredElementCollector(b.Doc).OfClass(typeof(FilledRegion)).OwnedByView(SketchOf(b, "Пол Ламинат", "Эскизы полов").Id).GetElementCount());
        Assert.Equal("draft_Пол Плитка", b.Doc.GetElement(tile.LookupParameter("Изображение типоразмера").AsElementId()).Name);
        // Marks follow the type order: laminate П-1, tile П-2.
        Assert.Equal(new[] { "П-1", "П-2" }, new[] { laminate, tile }.Select(t => Text(t, "Маркировка типоразмера")));
        Assert.Equal("1. Плитка - 10 мм" + Environment.NewLine + "2. Клей - 5 мм" + Environment.NewLine + "3. Стяжка цементная - 40 мм" + Environment.NewLine, Text(tile, "Th_Состав пола"));
        // Grouped by type, both laminate floors list both laminate rooms, while the tile floor
        // lists only 102.
        Assert.Equal(new[] { "101, 103", "101, 103", "102" }, new[] { officeFloor, hallFloor, bathFloor }.Select(f => Text(f, "Th_В каких помещениях")));
        Assert.Equal("П-2", Text(bathFloor, "Th_Номер пола для экспликации"));
        Assert.Equal("Да", Text(bathFloor, "Th_Элемент отделки"));
        // The room with no floor under it is reported when the run ends.
        var report = TaskDialog.Shown.Last(d => d.Title == "Результат выполнения команды").ExpandedContent;
        Assert.Contains("Кладовая 104", report);
        // So is the layer too thin to draw, by its number in the type.
        Assert.Contains("Слой №3 в типе пола Пол Ламинат имеет слишком маленькое", report);
        // The stair job's risers go to a schedule of their own, opened last.
        Assert.Equal("Да", Text(riser, "Th_Служит отделкой лестницы"));
        // Exactly one floor schedule is made besides the stair one, which is opened last.
        Assert.Single(new FilteredElementCollector(b.Doc).OfClass(typeof(ViewSchedule)).Cast<View>(), v => v.Name.EndsWith(" Экспликация полов "));
        Assert.EndsWith(" Экспликация полов на лестнице", b.Doc.ActiveView.Name);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FloorsSplitByAFilterValue_ListOnlyTheRoomsOfTheirOwnValue(bool everyFloor)
    {
        var b = Project();
        var laminate = b.S.Add(new FloorType("Пол Ламинат", Layer(b, "Ламинат", 10)));
        b.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000));
        b.PlacedRoom("Коридор", "103", P(4000, 0), P(6000, 3000));
        var officeFloor = FloorUnder(b, laminate, P(0, 0), P(4000, 3000));
        var hallFloor = FloorUnder(b, laminate, P(4000, 0), P(6000, 3000));
        b.S.Build(() =>
        {
            // Different values in this parameter split the two laminate floors into separate
            // groups.
            officeFloor.LookupParameter("Комментарии").Set("Секция 1");
            hallFloor.LookupParameter("Комментарии").Set("Секция 2");
        });

        var options = new DraftCommandService(b.S.CommandData).Prepare().DraftMainClass;
        options.FilterFloors = true;
        options.selectedFilterParameter = "Комментарии";
        // Both room-listing methods are run against the same expectation.
        if (everyFloor)
            new Draft_Actions().inRoomsNew(b.Doc, options);
        else
            new Draft_Actions().inRooms(b.Doc, options);

        // Each floor lists only its own room, where without the filter both would read "101, 103".
        Assert.Equal(new[] { "101", "103" }, new[] { officeFloor, hallFloor }.Select(f => Text(f, "Th_В каких помещениях")));
    }

    [Fact]
    public void RoofTypesGetSketches_Images_Marks_Composition_AndASchedule()
    {
        var b = Project();
        var soft = b.S.Add(new RoofType("Кровля мягкая", Layer(b, "Гибкая черепица", 5), Layer(b, "Фанера", 18)));
        var flat = b.S.Add(new RoofType("Кровля плоская", Layer(b, "Мембрана", 2), Layer(b, "Пленка", 0), Layer(b, "Утеплитель", 150)));
        b.S.Add(new RoofBase(soft, b.Level2));
        b.S.Add(new RoofBase(flat, b.Level2));
        // What the command gathers before it opens its window.
        var options = new roofs_drafting.RoofMainClasses { RoofsNumber = 2, usedRooftypeList = { soft.Id, flat.Id } };
        // Line styles are taken from every subcategory of Lines, including the one Project adds.
        foreach (Category lineStyle in b.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories)
            options.Linestyles.Add(new roofs_drafting.Roof_Clases.LinCat { Name = lineStyle.Name, cat = lineStyle });
        foreach (DimensionType dimensionType in new FilteredElementCollector(b.Doc).OfClass(typeof(DimensionType)))
            options.DimStyles.Add(new roofs_drafting.Roof_Clases.DimType { Name = dimensionType.Name, DType = dimensionType });

        new roofs_drafting.Draft_Actions().MainAction(b.S.CommandData, options, null);
        new roofs_drafting.Roof_CreateSchedule().CreateScheduleRoofs(b.S.CommandData);

        // The flat roof's layers are 2, 0 and 150 mm; the 0 mm film gets no dimension, leaving 2
        // and 150.
        Assert.Equal(new double[] { 2, 150 }, DimensionsIn(b, SketchOf(b, "Кровля плоская", "Эскизы кровель")));
        Assert.Equal("draft_roof_Кровля мягкая", b.Doc.GetElement(soft.LookupParameter("Изображение типоразмера").AsElementId()).Name);
        Assert.Equal(new[] { "К-1", "К-2" }, new[] { soft, flat }.Select(t => Text(t, "Маркировка типоразмера")));
        // The zero-thickness film is listed without a thickness, unlike the other layers.
        Assert.Equal("1. Мембрана - 2 мм" + Environment.NewLine + "2. Пленка" + Environment.NewLine + "3. Утеплитель - 150 мм" + Environment.NewLine, Text(flat, "Th_Состав кровли"));
        Assert.Contains("Слой №2 в типе кровли Кровля плоская имеет слишком маленькое", TaskDialog.Shown.Last(d => d.Title == "Результат выполнения команды").ExpandedContent);
        // The roof schedule is left as the active view.
        Assert.EndsWith("Спецификация кровель", b.Doc.ActiveView.Name);
    }
}
