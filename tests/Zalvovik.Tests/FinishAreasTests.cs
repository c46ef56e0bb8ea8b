/*
 * Tests two finish jobs: the room finish calculation, with door and window slope areas and an
 * Excel statement, and the wall-in-room jobs with their two schedules. Both tests start from Flat,
 * which places two rooms, finish walls tagged with each room's level, number and name and given
 * computed areas, aprons, and a door and window carrying shared slope-area parameters. Areas are
 * written in square feet through SquareMetres and read back by dividing by the same factor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DocumentFormat.OpenXml.Packaging;
using podschet_otdelki;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class FinishAreasTests
{
    /// <summary>
    /// Converts square metres to square feet; for example, 15 m² is stored as about 161.46 ft².
    /// </summary>
    private static double SquareMetres(double m2) => m2 * 10.7639;

    /// <summary>
    /// Two rooms with the finish walls the wall-finish job places along their walls (tagged with
    /// the room's level, number and name), an apron on one of them, and a door and a window that
    /// carry a shared slope-area parameter.
    /// </summary>
    private sealed class Flat
    {
        public Flat()
        {
            B = new Building();
            Office = B.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000));
            Bath = B.PlacedRoom("Санузел", "102", P(0, 3200), P(4000, 5000));
            var plaster = B.S.Add(new WallType("Отделка штукатурка", Mm(20)));
            var tile = B.S.Add(new WallType("Отделка плитка", Mm(10)));
            // The office's plaster walls carry 10 and 5 m², giving the 15 m² wall finish the
            // calculation test expects.
            PlasterWalls.Add(FinishWall(plaster, P(0, 10), P(4000, 10), Office, 10));
            PlasterWalls.Add(FinishWall(plaster, P(10, 0), P(10, 3000), Office, 5));
            var bathWall = FinishWall(tile, P(0, 3210), P(4000, 3210), Bath, 12);
            // The bath has 12 m² of tile and 3 m² of plaster. The 2 m² apron hosted on the tile
            // wall makes its expected wall area 17.
            PlasterWalls.Add(FinishWall(plaster, P(10, 3200), P(10, 5000), Bath, 3));
            TileWall = bathWall;
            var apronType = new FamilySymbol(B.S.Add(new Family(BuiltInCategory.OST_GenericModel, "Фартук кухонный")), "Фартук 600");
            apronType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).Init("Фартук");
            // Only this apron has a host wall. The 5 m² apron below has none, and its area appears
            // in no room total.
            B.S.Add(new FamilyInstance(apronType, bathWall, B.Level1)).AddParameter("Площадь", SpecTypeId.Area, SquareMetres(2));
            // An apron stood on the floor, on no wall.
            B.S.Add(new FamilyInstance(apronType, null, B.Level1)).AddParameter("Площадь", SpecTypeId.Area, SquareMetres(5));

            // The returned definitions follow the input order, so slopes[0] is the door parameter
            // and slopes[1] the window parameter. The preparation later offers exactly one of
            // each.
            var slopes = SharedParameters(("Площадь откосов двери", "3e5a3fa2-5a4e-4b8e-9d7e-0f1a2b3c4d5e"), ("Площадь откосов окна", "4f6b4fb3-6b5f-4c9f-8e8f-1a2b3c4d5e6f"));
            // A structural wall along the office's lower edge, with no room tags. It only hosts
            // the door and the window.
            var wall = B.Wall(P(0, 0), P(4000, 0));
            var door = B.Door(B.DoorType("Дверь", "900x2100"), wall, 1000);
            // Both openings face the office, so it gets 1 m² of door slopes and 3 m² of window
            // slopes, and the bath gets 0 for each.
            door.FromRoom = Office;
            door.AddParameter(slopes[0], SquareMetres(1));
            var window = B.Window(B.WindowType("Окно", "1500x1500"), wall, 3000, 1500, 1500, 800);
            window.ToRoom = Office;
            window.AddParameter(slopes[1], SquareMetres(3));
        }

        public Building B { get; }
        public Room Office { get; }
        public Room Bath { get; }
        public List<Wall> PlasterWalls { get; } = new();
        public Wall TileWall { get; }

        /// <summary>
        /// The three Th_ wall parameters exist because Building's constructor binds the shared
        /// parameters. HOST_AREA_COMPUTED supplies the area in square feet.
        /// </summary>
        private Wall FinishWall(WallType type, XYZ start, XYZ end, Room room, double areaM2)
        {
            var wall = B.Wall(start, end, type: type);
            wall.LookupParameter("Th_Уровень размещения стены").Init(B.Level1.Name);
            wall.LookupParameter("Th_Номер помещения стены").Init(room.Number);
            wall.LookupParameter("Th_Наименование помещения стены").Init(room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());
            wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).Init(SquareMetres(areaM2));
            return wall;
        }

        /// <summary>Shared parameters of a family, read from a shared-parameter file as Revit reads them.</summary>
        private List<Definition> SharedParameters(params (string Name, string Guid)[] parameters)
        {
            var file = Path.Combine(Repo.TempDir(), "families.txt");
            File.WriteAllLines(file, new[] { "*GROUP\tID\tNAME", "GROUP\t1\tОткосы" }
                .Concat(parameters.Select(p => $"PARAM\t{p.Guid}\t{p.Name}\tAREA\t\t1\t1\t\t1\t0")));
            B.S.App.SharedParametersFilename = file;
            var group = B.S.App.OpenSharedParameterFile().Groups.get_Item("Откосы");
            return parameters.Select(p => group.Definitions.get_Item(p.Name)).ToList();
        }
    }

    /// <summary>
    /// Runs the calculation the way the window's Run does for all rooms, then checks the per-room
    /// parameters and that an Excel statement naming both rooms is written.
    /// </summary>
    [Fact]
    public void RoomsGetTheirWallFinishArea_SlopeAreas_AndLayerList_AndTheStatementIsWritten()
    {
        var flat = new Flat();
        var folder = Repo.TempDir();
        // Prepare supplies the main rooms and the door and window slope parameters. Single
        // requires exactly one of each.
        var preparation = new FinishPodschetCommandService(flat.B.S.CommandData).Prepare();

        // What the window's Run passes for all rooms with wall area, slopes and Excel on.
        FinishUISettings.ExportFolderPath = folder;
        new FinishPodschetCalculationService(flat.B.S.CommandData).Calculate(new FinishPodschetOptions
        {
            Rooms = preparation.MainRooms,
            CalculateWallArea = true,
            CalculateDoorsSlopeAreas = true,
            CalculateWindowsSlopeAreas = true,
            DoorParameterGuid = preparation.DoorParameters.Single().ParameterGuid,
            WindowParameterGuid = preparation.WindowParameters.Single().ParameterGuid,
            ExportToExcel = true,
        }, null);

        // Reads an area parameter back in square metres, rounded to two places.
        double M2(Room room, string parameter) => Math.Round(room.LookupParameter(parameter).AsDouble() / 10.7639, 2);
        Assert.Equal(new[] { 15.0, 1, 3 }, new[] { "Th_Площадь отделки стен", "Th_Площадь дверных откосов", "Th_Площадь оконных откосов" }.Select(p => M2(flat.Office, p)));
        Assert.Equal(new[] { 17.0, 0, 0 }, new[] { "Th_Площадь отделки стен", "Th_Площадь дверных откосов", "Th_Площадь оконных откосов" }.Select(p => M2(flat.Bath, p)));
        // Each layer line ends with a newline, including the last one.
        Assert.Equal("Отделка штукатурка - 15 м²" + Environment.NewLine, flat.Office.LookupParameter("Th_Перечень отделочных слоев в помещении").AsString());
        Assert.Equal("Отделка плитка - 12 м²" + Environment.NewLine + "Отделка штукатурка - 3 м²" + Environment.NewLine + "Фартук 600 - 2 м²" + Environment.NewLine, flat.Bath.LookupParameter("Th_Перечень отделочных слоев в помещении").AsString());

        using var statement = SpreadsheetDocument.Open(Directory.GetFiles(folder, "Ведомость отделки_*.xlsx").Single(), false);
        var texts = statement.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToList();
        Assert.Contains("Кабинет", texts);
        Assert.Contains("Санузел", texts);
    }

    [Fact]
    public void FinishWallsListTheRoomsOfTheirType_RoomsListTheirLayers_AndBothSchedulesAreMade()
    {
        var flat = new Flat();
        var doc = flat.B.Doc;

        // The window's Run with every stage ticked.
        new WallsInRoom.WallIsInRoom_MainActions().WallsAndRooms(doc);
        new WallsInRoom.WallsIsInRooms_CreateSchedule().CreateScheduleWall(flat.B.S.CommandData);
        // The schedule name is read before the finish schedule replaces it as the active view.
        var wallSchedule = doc.ActiveView.Name;
        new WallsInRoom.WallIsInRoom_MainActions().RoomsAndWalls(doc);
        new CreateWallFinishSchedule().CreateFinishSchedule(flat.B.S.CommandData);

        // Plaster walls are tagged to both rooms, so each one lists "101, 102". The tile wall
        // exists only in 102.
        Assert.All(flat.PlasterWalls, w => Assert.Equal("101, 102", w.LookupParameter("Th_Отделочные стены в помещениях").AsString()));
        Assert.Equal("102", flat.TileWall.LookupParameter("Th_Отделочные стены в помещениях").AsString());
        // Unlike the calculation test, this list has no apron line.
        Assert.Equal("Отделка плитка - 12 м²" + Environment.NewLine + "Отделка штукатурка - 3 м²" + Environment.NewLine, flat.Bath.LookupParameter("Th_Перечень отделочных слоев в помещении").AsString());
        Assert.EndsWith(" Ведомость отделочных слоев стен c указанием помещения", wallSchedule);
        Assert.EndsWith(" Ведомость отделки", doc.ActiveView.Name);
    }
}
