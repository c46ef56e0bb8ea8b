/*
 * Tests room developments on a single 4000 x 3000 mm room, 2700 mm high. Command.Prepare and
 * SpisokSten fill one shared settings object, which lists and numbers the room's four walls. The
 * test then sets the first dialog choices on it; PlaceMarks labels the walls in the plan, and
 * MainActionExecute then makes a section per wall and places them on a new sheet, with a label
 * under each view.
 */
using Autodesk.Revit.DB;
using razvertki;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class RoomDevelopmentsTests
{
    [Fact]
    public void ARoomsFourWallsAreNumbered_MarkedInThePlan_AndDevelopedOnANewSheet()
    {
        var b = new Building();
        b.S.Add(new ViewFamilyType(ViewFamily.Section, "Разрез"));
        var titleBlock = new FamilySymbol(b.S.Add(new Family(BuiltInCategory.OST_TitleBlocks, "Основная надпись")), "А3 горизонтальный");
        titleBlock.AddParameter(BuiltInParameter.SHEET_WIDTH, Mm(420));
        titleBlock.AddParameter(BuiltInParameter.SHEET_HEIGHT, Mm(297));
        b.S.Add(new ElementType(BuiltInCategory.OST_Viewports, "Без названия"));
        b.S.Add(new TextNoteType("2.5 мм"));
        var room = b.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000));
        // Upper offset of 2700 mm sets the room height that the sections develop.
        room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Init(Mm(2700));

        var mainPref = Command.Prepare(b.Doc, room);
        new SpisokSten().spisok_sten(room, mainPref);
        // The dialog's first choices, as its view model hands them on.
        mainPref.TitleId = mainPref.titles[0].Elid;
        mainPref.ViewportId = mainPref.viewports[0].Elid;
        mainPref.TextTypeId = mainPref.texttypes[0].Elid;
        mainPref.ViewFamilyTypeId = mainPref.viewfamilytypes[0].Elid;
        mainPref.UseNewSheet = true;
        mainPref.Prefix = "Стена ";
        // Each of the four boundary walls gets its own number, from 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, mainPref.granitzy_list.Select(w => w.count).OrderBy(n => n));

        // Marks are placed in the plan first, then the developments are built from the same
        // settings.
        new MarksActions().PlaceMarks(b.S.UiApp, mainPref);
        new MainAction().MainActionExecute(b.S.UiApp, mainPref);

        IEnumerable<TextNote> Notes(View view) => new FilteredElementCollector(b.Doc).OfClass(typeof(TextNote)).Cast<TextNote>().Where(n => n.OwnerViewId == view.Id);
        string[] NotesIn(View view) => Notes(view).Select(n => n.Text).OrderBy(t => t).ToArray();
        Assert.Equal(new[] { "Стена 1", "Стена 2", "Стена 3", "Стена 4" }, NotesIn(b.Plan));
        var sheet = Assert.IsType<ViewSheet>(b.Doc.ActiveView);
        Assert.Equal(new[] { "Стена 1", "Стена 2", "Стена 3", "Стена 4" }, NotesIn(sheet));
        var sections = new FilteredElementCollector(b.Doc).OfClass(typeof(ViewSection)).Cast<ViewSection>().ToList();
        // Each section's crop is as wide as its wall: two of 3000 and two of 4000 mm.
        Assert.Equal(new double[] { 3000, 3000, 4000, 4000 }, sections.Select(s => Math.Round((s.CropBox.Max.X - s.CropBox.Min.X) * 304.8)).OrderBy(l => l));
        var viewports = new FilteredElementCollector(b.Doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
        // Every section is placed on the new sheet exactly once.
        Assert.Equal(sections.Select(s => s.Id).OrderBy(id => id.Value), viewports.Where(v => v.SheetId == sheet.Id).Select(v => v.ViewId).OrderBy(id => id.Value));
        // With the default settings the labels sit on the sheet, just under the views.
        var viewsBottom = viewports.Min(v => v.Center.Y) - sections.Max(s => s.Outline.Max.V - s.Outline.Min.V) / 2;
        Assert.All(Notes(sheet), note => Assert.InRange(note.Coord.Y, viewsBottom - Mm(20), viewsBottom));
    }
}
