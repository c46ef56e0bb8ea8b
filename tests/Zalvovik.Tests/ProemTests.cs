/*
 * Tests the openings schedule. Doors and windows on one wall are measured into their text and
 * length parameters. Openings of equal size get one type mark made of the chosen prefix and a
 * number, and one schedule is built for doors and one for windows. The work runs through
 * ProemExternalEventHandler, which needs its own external event handed back before Raise and only
 * runs when the session goes idle.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Progress;
using Proem;
using Proem_MainClasses;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class ProemTests
{
    [Fact]
    public void OpeningsSchedule_MeasuresEachOpening_GivesEqualOpeningsOneType_AndBuildsTheSchedules()
    {
        var b = new Building();
        var wall = b.Wall(P(0, 0), P(14000, 0));
        var doorType = b.DoorType("Дверь однопольная", "900x2100");
        var windowType = b.WindowType("Окно", "1200x1500");
        // The third door, 1200 x 2400, differs from the two 900 x 2100 ones, so it must get a type
        // of its own.
        var doors = new[] { b.Door(doorType, wall, 1500), b.Door(doorType, wall, 4000), b.Door(doorType, wall, 7000, 1200, 2400) };
        var windows = new[] { b.Window(windowType, wall, 9500, 1200, 1500, 900), b.Window(windowType, wall, 12000, 2200, 1400, 900) };
        var viewModel = new ProemViewModel(b.S.CommandData) { PrefixDoors = "ДП-", PrefixWindows = "ОП-" };
        Assert.EndsWith(": 3", viewModel.DoorsCountText);
        Assert.EndsWith(": 2", viewModel.WindowsCountText);

        // What the window's Run hands to the external event, without the progress window.
        var handler = new ProemExternalEventHandler(b.S.CommandData, new ProemUI(), doors.Select(d => d.Id).ToList(),
            windows.Select(w => w.Id).ToList(), new OperationProgressViewModel());
        // The handler is given its event before Raise, and b.S.Idle() is what actually runs the
        // raised event.
        var externalEvent = ExternalEvent.Create(handler);
        handler.SetExternalEvent(externalEvent);
        externalEvent.Raise();
        b.S.Idle();

        string Text(Element e, string name) => e.LookupParameter(name).AsString();
        Assert.Equal(new[] { "±0.000", "±0.000", "±0.000" }, doors.Select(d => Text(d, "Th_Отметка низа проема")));
        Assert.Equal(new[] { "+2.100", "+2.100", "+2.400" }, doors.Select(d => Text(d, "Th_Отметка верха проема")));
        // 304.8 converts the stored feet to millimetres.
        Assert.Equal(new[] { 900.0, 900, 1200 }, doors.Select(d => Math.Round(d.LookupParameter("Th_Ширина проема").AsDouble() * 304.8)));
        Assert.Equal(new[] { "ДП-1", "ДП-1", "ДП-2" }, doors.Select(d => Text(d, "Th_Тип проема")));
        Assert.Equal(new[] { "+0.900", "+0.900" }, windows.Select(w => Text(w, "Th_Отметка низа проема окна")));
        // Tops are sill plus height: 900 + 1500 = 2400 and 900 + 1400 = 2300 mm.
        Assert.Equal(new[] { "+2.400", "+2.300" }, windows.Select(w => Text(w, "Th_Отметка верха проема окна")));
        Assert.Equal(new[] { 1500.0, 1400 }, windows.Select(w => Math.Round(w.LookupParameter("Th_Высота проема окна").AsDouble() * 304.8)));
        // Window numbering does not follow placement order: the second window placed gets number
        // 1.
        Assert.Equal(new[] { "ОП-2", "ОП-1" }, windows.Select(w => Text(w, "Th_Тип проема окна")));
        var schedules = new FilteredElementCollector(b.Doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();
        Assert.Equal(2, schedules.Count);
        Assert.EndsWith("Ведомость проемов дверей", schedules[0].Name);
        // The door schedule filters on the door prefix, and the window schedule is not itemized.
        Assert.Equal("ДП-", schedules[0].Definition.GetFilters().Single().GetStringValue());
        Assert.EndsWith("Ведомость проемов окон", schedules[1].Name);
        Assert.False(schedules[1].Definition.IsItemized);
    }
}
