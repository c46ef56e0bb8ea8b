using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using plintus;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class PlinthsTests
{
    [Fact]
    public void RoomsGetPlinthLengthLessDoorways_Corners_EndCaps_AndConnectorsForTheBoardLength()
    {
        var b = new Building();
        const string boards = "Плинтус МДФ (l=2,50)";
        Settings.Default.base_finish = "Отделка плинтуса";
        var office = b.PlacedRoom("Кабинет", "101", P(0, 0), P(4000, 3000));
        // An L: 5 m along the wall with the door, a 2.5 m square notch out of its far corner.
        var hall = b.Room("Холл", "102");
        var corners = new[] { P(6000, 0), P(11000, 0), P(11000, 2500), P(8500, 2500), P(8500, 5000), P(6000, 5000) };
        hall.Boundary.Add(corners.Select((p, i) => new BoundarySegment(Line.CreateBound(p, corners[(i + 1) % 6]), ElementId.InvalidElementId)).ToList());
        hall.Location = new LocationPoint(P(7000, 1000));
        hall.Area = Mm(5000) * Mm(5000) - Mm(2500) * Mm(2500);
        hall.UnboundedHeight = Mm(3000);
        var door = b.Door(b.DoorType("Дверь однопольная", "900x2100"), b.Wall(P(6000, -100), P(11000, -100)), 2500);
        door.FromRoom = hall;
        foreach (var room in new[] { office, hall })
            room.AddParameter("Отделка плинтуса", SpecTypeId.String.Text, boards);
        // A room without a plinth finish, left over with a length from an earlier count, and one
        // that lacks the finish parameter.
        var store = b.PlacedRoom("Кладовая", "103", P(0, 4000), P(2000, 6000));
        store.AddParameter("Отделка плинтуса", SpecTypeId.String.Text, null);
        store.LookupParameter("Th_Длина плинтуса").Init(Mm(8000));
        var porch = b.PlacedRoom("Тамбур", "104", P(3000, 4000), P(5000, 6000));

        var settings = new PlintusMainSettings(b.S.CommandData);
        Assert.Equal(2.5, settings.MainList.Single(row => row.Otdelka == boards).Dlina);
        var actions = new PlintusActions();
        actions.Start(settings, null);
        actions.CreateSchedulePlintus(settings);

        string Counts(Room room) => string.Join(" ", new[] { "Th_Количество внутренних углов", "Th_Количество внешних углов", "Th_Количество заглушек", "Th_Количество соединителей" }
            .Select(name => room.LookupParameter(name).AsInteger()));
        double Length(Room room) => Math.Round(room.LookupParameter("Th_Длина плинтуса").AsDouble() * 304.8);
        Assert.Equal((14000.0, "4 0 0 4"), (Length(office), Counts(office)));
        // 20 m less the 0.9 m doorway; the 5 m wall takes two boards and one connector.
        Assert.Equal((19100.0, "5 1 2 1"), (Length(hall), Counts(hall)));
        Assert.Equal((0.0, "0 0 0 0"), (Length(store), Counts(store)));
        Assert.Equal((0.0, "0 0 0 0"), (Length(porch), Counts(porch)));
        Assert.EndsWith(" Cпецификация плинтусов", b.Doc.ActiveView.Name);
    }
}
