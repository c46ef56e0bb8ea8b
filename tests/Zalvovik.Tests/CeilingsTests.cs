/*
 * Tests automatic ceilings. Flat builds an office with a square column and a bathroom, plus two
 * ceiling types whose finish layer materials carry the rooms' ceiling finish names, and it drives
 * CeilingCreatorService the way its window does. The tests check each ceiling's type, height and
 * column openings. They also check that the RebuildCeiling command replaces the ceiling of a room
 * whose outline changed, even when the room has lost its stored data, and that it rolls back when
 * Revit reports an error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Zalvovik.Finish_Ceiling;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class CeilingsTests
{
    private sealed class Flat
    {
        public Flat()
        {
            B = new Building();
            B.S.Add(new ViewFamilyType(ViewFamily.ThreeDimensional, "3D вид"));
            // Each type's Finish1 layer material carries the name that a room gives as its ceiling
            // finish: "Армстронг" for the office and "Гипсокартон окрашенный" for the bathroom.
            Tiles = B.S.Add(new CeilingType("Потолок Армстронг", new CompoundStructureLayer(Mm(20), MaterialFunctionAssignment.Finish1, B.Material("Армстронг").Id)));
            Plaster = B.S.Add(new CeilingType("Потолок ГКЛ", new CompoundStructureLayer(Mm(12.5), MaterialFunctionAssignment.Finish1, B.Material("Гипсокартон окрашенный").Id)));
            // The office spans 0 to 3000 mm in Y and the bathroom 3200 to 5000 mm, with a gap
            // between them, so CeilingOver can tell their ceilings apart by Y alone; the column is
            // a 400 mm square inside the office.
            Office = B.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000), columns: (P(3000, 2000), P(3400, 2400)));
            Bath = B.PlacedRoom("Санузел", "102", P(0, 3200), P(4000, 5000));
            Office.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING).Init("Армстронг");
            Bath.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING).Init("Гипсокартон окрашенный");
        }

        public Building B { get; }
        public CeilingType Tiles { get; }
        public CeilingType Plaster { get; }
        public Room Office { get; }
        public Room Bath { get; }

        /// <summary>What the window's Start does with all rooms at a fixed height.</summary>
        public void CreateCeilings()
        {
            var service = new CeilingCreatorService(B.S.CommandData);
            var preparation = service.Prepare();
            var rooms = service.GetRooms(CeilingRoomSelectionMode.AllRooms, null);
            // The fixed 2700 mm height applies to every room, and the mappings pair each room with
            // the ceiling type that BuildMappings found for it.
            var options = new CeilingCreationOptions
            {
                Rooms = rooms,
                Mappings = service.BuildMappings(rooms, preparation.CeilingTypes).Mappings,
                HeightMode = CeilingHeightMode.FixedHeight,
                FixedHeightMillimeters = 2700
            };
            Assert.Empty(service.CreateCeilings(options, null).Errors);
        }

        public Ceiling CeilingOver(Room room)
        {
            var point = ((LocationPoint)room.Location).Point;
            // Single throws unless exactly one ceiling's bounding box spans the room's location in
            // Y, which catches both a missing ceiling and a doubled one.
            return new FilteredElementCollector(B.Doc).OfClass(typeof(Ceiling)).Cast<Ceiling>()
                .Single(c => c.get_BoundingBox(null).Min.Y < point.Y && c.get_BoundingBox(null).Max.Y > point.Y);
        }

        public int OpeningsIn(Element host) => new FilteredElementCollector(B.Doc).OfClass(typeof(Opening)).Cast<Opening>().Count(o => o.Host == host);

        public void Rebuild()
        {
            var message = "";
            // The command must report Succeeded even in the rollback test, where it keeps the old
            // ceiling rather than failing as a whole.
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new RebuildCeiling.Command().Execute(B.S.CommandData, ref message, new ElementSet()));
        }
    }

    [Fact]
    public void EachRoomGetsACeilingOfTheTypeMatchingItsFinish_AtTheChosenHeight_WithColumnsCutOut()
    {
        var flat = new Flat();

        flat.CreateCeilings();

        var office = flat.CeilingOver(flat.Office);
        var bath = flat.CeilingOver(flat.Bath);
        Assert.Equal(new[] { "Потолок Армстронг", "Потолок ГКЛ" }, new[] { office, bath }.Select(c => c.Name));
        // The height parameter is in feet; multiplied by 304.8 it gives millimetres, here 2700.
        Assert.Equal(2700, Math.Round(office.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8));
        Assert.Equal(1, flat.OpeningsIn(office));
        Assert.Equal(0, flat.OpeningsIn(bath));
        Assert.Equal("Кабинет", office.LookupParameter("Th_В каких помещениях").AsString());
    }

    [Fact]
    public void Rebuild_ReplacesTheCeilingOfARoomThatChanged_OpeningPerColumn_AndLeavesTheOtherAlone()
    {
        var flat = new Flat();
        flat.CreateCeilings();
        var office = flat.CeilingOver(flat.Office);
        var bath = flat.CeilingOver(flat.Bath);
        // The office grows to 4500 mm in X and gains a second column, so its rebuilt ceiling needs
        // two openings.
        flat.B.Bound(flat.Office, P(0, 0), P(4500, 3000), (P(3000, 2000), P(3400, 2400)), (P(1000, 1000), P(1400, 1400)));

        flat.Rebuild();

        var rebuilt = flat.CeilingOver(flat.Office);
        Assert.False(office.IsValidObject);
        Assert.Equal(4500, Math.Round(rebuilt.get_BoundingBox(null).Max.X * 304.8));
        Assert.Equal(2700, Math.Round(rebuilt.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8));
        Assert.Equal("Потолок Армстронг", rebuilt.Name);
        Assert.Equal(2, flat.OpeningsIn(rebuilt));
        // Assert.Same checks that the bathroom keeps the very same ceiling element and not an
        // equal new one.
        Assert.Same(bath, flat.CeilingOver(flat.Bath));
    }

    [Fact]
    public void Rebuild_ReplacesTheCeilingOfARoomThatHoldsNoStoredOutline()
    {
        var flat = new Flat();
        flat.CreateCeilings();
        var office = flat.CeilingOver(flat.Office);
        // Deleting the room's entity of the command's schema, inside a transaction, leaves no
        // stored outline to compare against.
        flat.B.S.Build(() => flat.Office.DeleteEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new Guid(RebuildCeiling.Command.schemaGuid))));
        flat.B.Bound(flat.Office, P(0, 0), P(4500, 3000));

        flat.Rebuild();

        Assert.False(office.IsValidObject);
        Assert.Equal(4500, Math.Round(flat.CeilingOver(flat.Office).get_BoundingBox(null).Max.X * 304.8));
    }

    [Fact]
    public void Rebuild_RollsBackARoomWhoseNewCeilingRevitRefuses()
    {
        var flat = new Flat();
        flat.CreateCeilings();
        var office = flat.CeilingOver(flat.Office);
        flat.B.Bound(flat.Office, P(0, 0), P(4500, 3000));
        // An error-severity failure in the document stands for Revit refusing the new ceiling, so
        // the old ceiling must survive and the count must stay at two.
        flat.B.Doc.Failures.Add(new FailureMessage(new FailureDefinitionId(Guid.NewGuid())) { Severity = FailureSeverity.Error });

        flat.Rebuild();

        Assert.True(office.IsValidObject);
        Assert.Equal(2, new FilteredElementCollector(flat.B.Doc).OfClass(typeof(Ceiling)).GetElementCount());
    }
}
