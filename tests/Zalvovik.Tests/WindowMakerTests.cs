/*
 * Checks that WindowMakerService turns the detail lines selected in an elevation into a saved
 * window family, and that it refuses to run from a plan. The test draws a closed 1200 x 1500 mm
 * rectangle plus one vertical line and selects them. It writes a template file, then reopens the
 * saved family and reads the subcategory and material of each extrusion.
 */
using Autodesk.Revit.DB;
using Zalvovik.WindowsMaker;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class WindowMakerTests
{
    [Fact]
    public void DetailLinesOfAnElevation_MakeAWindowFamily_WithFrameGlassAndMuntin_SavedAtTheOutputPath_AndAPlanIsRefused()
    {
        var b = new Building();
        // The view looks along -Y with X to the right, so lines drawn in the XZ plane at y = 0
        // face it.
        var elevation = b.S.Add(new View(ViewType.Elevation, "Фасад 1-4") { ViewDirection = -XYZ.BasisY, RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ });
        b.Doc.ActiveView = elevation;
        // A window 1200 x 1500 mm drawn in the elevation, split by a vertical muntin.
        var corners = new[] { P(0, 0, 900), P(1200, 0, 900), P(1200, 0, 2400), P(0, 0, 2400) };
        var lines = new List<ElementId>();
        b.S.Build(() =>
        {
            // Each side runs from corner i to the next corner, wrapping back to the first, which
            // gives a closed outline.
            lines.AddRange(corners.Select((p, i) => b.Doc.Create.NewDetailCurve(elevation, Line.CreateBound(p, corners[(i + 1) % 4])).Id));
            // The line at x = 600 splits the width in half and becomes the muntin.
            lines.Add(b.Doc.Create.NewDetailCurve(elevation, Line.CreateBound(P(600, 0, 900), P(600, 0, 2400))).Id);
        });
        b.S.UiDoc.Selection.SetElementIds(lines);
        var folder = Repo.TempDir();
        var template = Path.Combine(folder, "Метрическая система, окно.rft");
        // The template file is created at the path the options give.
        File.WriteAllBytes(template, new byte[] { 0 });

        // What the window hands on with its default sizes and materials.
        var options = new WindowMakerOptions
        {
            TemplatePath = template, OutputPath = Path.Combine(folder, "Окно 1200х1500.rfa"),
            FrameWidthMm = 80, FrameDepthMm = 80, GlassDepthMm = 20, MuntinWidthMm = 40, MuntinDepthMm = 50,
            FrameMaterialName = "Материал рамы", GlassMaterialName = "Стекло"
        };
        new WindowMakerService(b.S.UiApp).CreateFamily(options);

        // The search includes subfolders, and Single requires exactly one saved file with that
        // name.
        var saved = Directory.GetFiles(folder, "Окно 1200х1500.rfa", SearchOption.AllDirectories).Single();
        var family = b.S.App.OpenDocumentFile(saved);
        var forms = new FilteredElementCollector(family).OfClass(typeof(Extrusion)).Cast<Extrusion>().ToList();
        string Subcategory(Extrusion e) => family.Settings.Categories.get_Item(BuiltInCategory.OST_Windows).SubCategories.Cast<Category>()
            .Single(c => c.Id == e.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY).AsElementId()).Name;
        string Material(Extrusion e) => family.GetElement(e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).AsElementId()).Name;
        // The extrusions come back in the order frame, glass, muntin; the glass has its own
        // material, and the muntin uses the frame's material.
        Assert.Equal(new[] { "Рама: Материал рамы", "Стекло: Стекло", "Импосты: Материал рамы" }, forms.Select(e => Subcategory(e) + ": " + Material(e)));
        // The frame is a ring: the window's outline with the inner outline 80 mm in.
        Assert.Equal(2, forms[0].Profile.Size);

        b.Doc.ActiveView = b.Plan;
        // With a plan active, CreateFamily throws a message telling the user to switch to an
        // elevation or a section.
        var refusal = Assert.Throws<InvalidOperationException>(() => new WindowMakerService(b.S.UiApp).CreateFamily(options));
        Assert.StartsWith("Перейдите на фасад или разрез", refusal.Message);
    }
}
