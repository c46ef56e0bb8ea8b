/*
 * Exercises two utilities against a fake Revit session. The first test writes a shared parameter
 * file, binds its three parameters to rooms, and drives the purge view model as its dialog would:
 * rows start ticked, SelectAll sets every row, and DeleteCommand removes only the ticked
 * parameters and reports how many. The second test builds a dimension that has a duplicate
 * reference and a grid reference. It then checks zero-segment removal, the line-extension helper,
 * and which dimension style is selected when the saved one no longer exists.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DeleteShP.ViewModels;
using static Zalvovik.Tests.Building;

namespace Zalvovik.Tests;

public class UtilitiesTests
{
    [Fact]
    public void SharedParametersPurge_DeletesTheTickedOnes_AndSelectAllTicksAndUnticksEveryRow()
    {
        var session = new Session();
        var file = Path.Combine(Repo.TempDir(), "общие.txt");
        // The file is tab-separated: a *GROUP header, group 1 named Проект, then one PARAM row per
        // name with a new GUID and type TEXT, placed in group 1.
        File.WriteAllLines(file, new[] { "*GROUP\tID\tNAME", "GROUP\t1\tПроект" }.Concat(new[] { "Марка секции", "Корпус", "Этаж" }
            .Select((name, i) => $"PARAM\t{Guid.NewGuid()}\t{name}\tTEXT\t\t1\t1\t\t1\t0")));
        session.App.SharedParametersFilename = file;
        var categories = session.App.Create.NewCategorySet();
        categories.Insert(session.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms));
        // Binding the parameters changes the document, so it is done inside session.Build like
        // every other model change in these tests.
        session.Build(() =>
        {
            foreach (var definition in session.App.OpenSharedParameterFile().Groups.get_Item("Проект").Definitions)
                session.Doc.ParameterBindings.Insert(definition, session.App.Create.NewInstanceBinding(categories));
        });

        // What the command lists once the licence gate has passed.
        var list = new FilteredElementCollector(session.Doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
        var viewModel = new DeleteShPViewModel(session.CommandData, list);
        // A new view model starts with every row ticked for deletion.
        Assert.All(viewModel.ShPList, row => Assert.True(row.Del));
        viewModel.SelectAll = false;
        Assert.All(viewModel.ShPList, row => Assert.False(row.Del));
        viewModel.SelectAll = true;
        // With all rows ticked again, unticking one leaves two to delete.
        viewModel.ShPList.Single(row => row.Name == "Корпус").Del = false;
        viewModel.DeleteCommand.Execute(null);

        Assert.Equal(new[] { "Корпус" }, new FilteredElementCollector(session.Doc).OfClass(typeof(SharedParameterElement)).Select(e => e.Name));
        // The message reports the count: three listed parameters minus one unticked gives 2.
        Assert.Equal("Удалено 2 общих параметров", TaskDialog.Shown.Last().MainInstruction);
    }

    [Fact]
    public void PlanDimensions_RebuildWithoutZeroSegments_ExtendWallLines_AndFallBackToTheFirstStyle()
    {
        var b = new Building();
        var grid = b.S.Add(new Grid(Line.CreateBound(P(2500, -1000), P(2500, 1000))));
        var view = b.Plan;
        var along = Line.CreateBound(P(0, 0), P(5000, 0));
        Dimension dimension = null;
        b.S.Build(() =>
        {
            // References at 0, 1000, 1000 (a zero segment) and the grid at 2500 mm along the line.
            var ticks = new[] { 0, 1000, 1000 }.Select(x => b.Doc.Create.NewDetailCurve(view, Line.CreateBound(P(x, -200), P(x, 200))).GeometryCurve.Reference).ToList();
            var references = new ReferenceArray();
            foreach (var reference in ticks.Append(grid.Curve.Reference))
                references.Append(reference);
            dimension = b.Doc.Create.NewDimension(view, along, references);
        });

        // TryRemoveZeroes drops one of the two coincident references, so four references become
        // three: 0, 1000 and the grid.
        Assert.True(global::Dimensions.Command.TryRemoveZeroes(dimension, out var kept));
        Assert.Equal(3, kept.Size);
        // The grid's reference becomes a reference to the grid element itself.
        Assert.Null(kept.get_Item(2).GeometryObject);
        Assert.Equal(grid.Id, kept.get_Item(2).ElementId);

        // 3048 mm is exactly 10 ft. The extension of 10 is in feet and is added at both ends, so a
        // line from 0 to 10 ft runs from -10 to 20 ft.
        var extended = global::Dimensions.MainDimClasses.ExtendLine(Line.CreateBound(P(0, 0), P(3048, 0)), 10);
        Assert.Equal((-10.0, 20.0), (Math.Round(extended.GetEndPoint(0).X, 6), Math.Round(extended.GetEndPoint(1).X, 6)));

        var styles = new[] { new DimensionType("Линейный 2.5", DimensionStyleType.Linear), new DimensionType("Линейный 3.5", DimensionStyleType.Linear) };
        global::Dimensions.MainDimClasses.DimStyles = styles.ToList();
        // A saved style name that no longer matches any entry in DimStyles makes SelectedDimstyle
        // return the first style.
        Settings.Default.dimension_Dimstyle = "Удаленный стиль";
        Assert.Same(styles[0], global::Dimensions.MainDimClasses.SelectedDimstyle);
        // Assigning a style makes the getter return that style instead of the fallback.
        global::Dimensions.MainDimClasses.SelectedDimstyle = styles[1];
        Assert.Same(styles[1], global::Dimensions.MainDimClasses.SelectedDimstyle);
    }
}
