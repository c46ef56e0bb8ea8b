/*
 * Tests the floor-finish commands against a small two-room model. Creation should make one floor
 * per room, of the floor type mapped from the room's finish text. The floor should take the
 * doorway and have each column cut out as an opening, and its area should be copied onto the room.
 * The door's location should be recorded in the room's extensible storage. The refresh command
 * should rebuild only the floors of rooms whose outline changed. Both tests share the Flat
 * fixture, whose CreateFloors must run before FloorOf or OpeningsIn can find anything.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using sootvetstvie;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class FloorsTests
{
    /// <summary>
    /// Two rooms lie on either side of a wall that runs along X from 0 to 4000 mm: office 101 spans
    /// y 100 to 3100 and bath 102 spans y −3100 to −100, with a door 2000 mm along the wall. The
    /// office holds one 400 x 400 mm column, and each room's finish text matches exactly one floor
    /// type name.
    /// </summary>
    private sealed class Flat
    {
        public Flat()
        {
            B = new Building();
            B.S.Add(new ViewFamilyType(ViewFamily.ThreeDimensional, "3D вид"));
            Laminate = B.FloorType("Пол Ламинат", "Ламинат");
            Tile = B.FloorType("Пол Плитка", "Керамическая плитка");
            var wall = B.Wall(P(0, 0), P(4000, 0));
            Door = B.Door(B.DoorType("Дверь однопольная", "900x2100"), wall, 2000);
            Office = B.PlacedRoom("Кабинет", "101", P(0, 100), P(4000, 3100), columns: (P(3000, 2000), P(3400, 2400)));
            Bath = B.PlacedRoom("Санузел", "102", P(0, -3100), P(4000, -100));
            // The door's sides are set by hand, with the office as its from-room; the tests expect
            // the office's floor, not the bath's, to run through the doorway.
            Door.FromRoom = Office;
            Door.ToRoom = Bath;
            Office.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR_PARAM).Init("Ламинат");
            Bath.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR_PARAM).Init("Керамическая плитка");
        }

        public Building B { get; }
        public FloorType Laminate { get; }
        public FloorType Tile { get; }
        public FamilyInstance Door { get; }
        public Room Office { get; }
        public Room Bath { get; }

        /// <summary>What the window's Run does once the user accepts the mappings.</summary>
        public FloorsCreateViewModel CreateFloors()
        {
            var service = new FloorsCreateCommandService(B.S.CommandData);
            var preparation = service.Prepare();
            Assert.Equal(Result.Succeeded, preparation.Result);
            var viewModel = new FloorsCreateViewModel(B.S.CommandData, service, preparation);
            Assert.Equal("", new MainActions().CreateFloors(B.S.CommandData, progress: null).Split('\n').Skip(1).FirstOrDefault() ?? "");
            return viewModel;
        }

        /// <summary>
        /// Picks the single floor whose bounding box spans the room's location point in Y; Single
        /// throws if no floor or both floors match, which relies on the rooms lying on opposite
        /// sides of the wall.
        /// </summary>
        public Floor FloorOf(Room room)
        {
            var point = ((LocationPoint)room.Location).Point;
            return new FilteredElementCollector(B.Doc).OfClass(typeof(Floor)).Cast<Floor>()
                .Single(f => f.get_BoundingBox(null).Min.Y < point.Y && f.get_BoundingBox(null).Max.Y > point.Y);
        }

        /// <summary>
        /// Counts openings hosted by the given floor, one for each column cut out of it.
        /// </summary>
        public int OpeningsIn(Floor floor) => new FilteredElementCollector(B.Doc).OfClass(typeof(Opening)).Cast<Opening>().Count(o => o.Host == floor);
    }

    [Fact]
    public void FloorsAreCreatedPerRoom_OfTheTypeMatchingItsFinish_UnderItsDoorway_WithColumnsCutOut()
    {
        var flat = new Flat();

        var viewModel = flat.CreateFloors();

        // The mappings come out ordered by finish text, each finish paired with the name of its
        // floor type.
        Assert.Equal(new[] { "Керамическая плитка → Пол Плитка", "Ламинат → Пол Ламинат" },
            viewModel.FinishMappings.Select(m => m.Finish + " → " + m.FloorsInfo.FloorType.Name));
        var officeFloor = flat.FloorOf(flat.Office);
        var bathFloor = flat.FloorOf(flat.Bath);
        Assert.Equal("Пол Ламинат", officeFloor.FloorType.Name);
        Assert.Equal("Пол Плитка", bathFloor.FloorType.Name);
        // The office's floor reaches through the doorway to the far face of the wall.
        Assert.Equal(-100, Math.Round(officeFloor.get_BoundingBox(null).Min.Y * 304.8));
        Assert.Equal(-100, Math.Round(bathFloor.get_BoundingBox(null).Max.Y * 304.8));
        Assert.Equal(1, flat.OpeningsIn(officeFloor));
        // 4000 × 3000 = 12,000,000 mm² of room, less the 400 × 400 = 160,000 column, plus the 900
        // mm doorway across the 200 mm from y 100 to y −100 = 180,000, gives 12,020,000; square
        // feet become mm² through 304.8².
        Assert.Equal(4000 * 3000 - 400 * 400 + 900 * 200, Math.Round(officeFloor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble() * 304.8 * 304.8));
        Assert.Equal(officeFloor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), flat.Office.LookupParameter("Th_Площадь отделки пола").AsDouble());
        // The schema is found by its GUID; the office's entity holds the door's location point as
        // text in its "spisok_dannih" field, and the bath must carry a valid entity too.
        var storage = Schema.Lookup(new Guid("796f2a17-0ba6-4b32-8664-d4d086b10722"));
        Assert.Contains(((LocationPoint)flat.Door.Location).Point.ToString(), flat.Office.GetEntity(storage).Get<string>("spisok_dannih"));
        Assert.True(flat.Bath.GetEntity(storage).IsValid());
    }

    [Fact]
    public void FloorsOutline_IsRebuiltForARoomThatChanged_AndLeftForOneThatDidNot()
    {
        var flat = new Flat();
        flat.CreateFloors();
        var bathFloor = flat.FloorOf(flat.Bath);
        var officeFloor = flat.FloorOf(flat.Office);
        // Only the bath floor's height offset changes, to −20 mm; the same floor instance must
        // survive, so a height change alone does not count as a changed outline.
        flat.B.S.Build(() => bathFloor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(Mm(-20)));
        // The office is widened to 4600 mm and given a second column, so its floor must be rebuilt
        // with two openings and still reach the doorway.
        flat.B.Bound(flat.Office, P(0, 100), P(4600, 3100), (P(3000, 2000), P(3400, 2400)), (P(1000, 2000), P(1400, 2400)));
        flat.B.S.UiDoc.Selection.SetElementIds(new List<ElementId> { flat.Office.Id, flat.Bath.Id });

        var result = new refresh.Command().UpdateFloorOutlines(flat.B.S.UiDoc);

        Assert.Equal(Result.Succeeded, result);
        Assert.Same(bathFloor, flat.B.Doc.GetElement(bathFloor.Id));
        Assert.Null(flat.B.Doc.GetElement(officeFloor.Id));
        var rebuilt = flat.FloorOf(flat.Office);
        Assert.Equal("Пол Ламинат", rebuilt.FloorType.Name);
        Assert.Equal(4600, Math.Round(rebuilt.get_BoundingBox(null).Max.X * 304.8));
        Assert.Equal(-100, Math.Round(rebuilt.get_BoundingBox(null).Min.Y * 304.8));
        Assert.Equal(2, flat.OpeningsIn(rebuilt));
        // The closing dialog's main instruction must not contain the word "ошибки".
        Assert.DoesNotContain("ошибки", TaskDialog.Shown.Last().MainInstruction);

        // A second run over the same selection finds nothing changed and keeps the rebuilt floor.
        new refresh.Command().UpdateFloorOutlines(flat.B.S.UiDoc);

        Assert.Same(rebuilt, flat.FloorOf(flat.Office));
    }
}
