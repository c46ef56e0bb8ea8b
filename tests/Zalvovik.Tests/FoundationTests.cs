/*
 * Tests the add-in's foundation. Techno mode turns ribbon buttons off and on. The licence gate
 * refuses before any setting or binding is touched. The about and info commands behave as
 * expected, and the shared parameters are written from the embedded file and bound to their
 * categories, merging with categories already bound. Settings that no longer fit the document are
 * corrected, and the settings window lists phases and room text parameters, writing each change
 * straight through to Settings.Default. Every test starts from a fresh Session but shares the
 * static Settings.Default, so each sets the values it depends on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using tn;

namespace Zalvovik.Tests;

public class FoundationTests
{
    /// <summary>
    /// Item names that stay enabled under the "Техник-Архитектор" tab in techno mode; every other
    /// item on that tab, pulldowns included, is disabled.
    /// </summary>
    private static readonly string[] AllowedInTechnoMode =
        { "sootvetstvie", "refresh", "drafting", "porozhki", "roof_drafting", "CeilingCreate", "CeilingRebuild", "settings", "help", "telegram" };

    [Fact]
    public void TechnoMode_DisablesAllButTheAllowedItems_AndOffEnablesThemAgain()
    {
        var session = new Session();
        var ui = new UIControlledApplication(session.App);
        ui.CreateRibbonTab("Техник-Архитектор");
        var floors = ui.CreateRibbonPanel("Техник-Архитектор", "Полы");
        var doors = ui.CreateRibbonPanel("Техник-Архитектор", "Двери");
        foreach (var name in new[] { "sootvetstvie", "refresh", "drafting", "porozhki" })
            floors.AddItem(new PushButtonData(name, name, "a.dll", "x.Command"));
        doors.AddItem(new PushButtonData("doors_sel", "d", "a.dll", "select_door.Command"));
        doors.AddItem(new PulldownButtonData("doors_extra", "Дополнительно"));

        // Turned on through the UIControlledApplication and off through session.UiApp; the items
        // list captured once is checked after both, so both kinds of application reach the same
        // ribbon.
        ButtonEnabler.EnableDisable(true, ui);

        var items = ui.GetRibbonPanels("Техник-Архитектор").SelectMany(p => p.GetItems()).ToList();
        Assert.All(items, item => Assert.Equal(AllowedInTechnoMode.Contains(item.Name), item.Enabled));

        ButtonEnabler.EnableDisable(false, session.UiApp);

        Assert.All(items, item => Assert.True(item.Enabled));
    }

    [Fact]
    public void TechnoMode_WithoutTheTab_ChangesNothing()
    {
        var session = new Session();
        var ui = new UIControlledApplication(session.App);
        ui.CreateRibbonTab("Другая вкладка");
        var item = ui.CreateRibbonPanel("Другая вкладка", "Двери").AddItem(new PushButtonData("doors_sel", "d", "a.dll", "select_door.Command"));

        // Both overloads run with no "Техник-Архитектор" tab; the item on the other tab keeps its
        // enabled state.
        ButtonEnabler.EnableDisable(true, session.UiApp);
        ButtonEnabler.EnableDisable(true, ui);

        Assert.True(item.Enabled);
    }

    [Fact]
    public void LicenceGate_RefusesHere_BeforeTheCommandsWork_AndRegistersNothing()
    {
        var session = new Session();
        session.Add(new Phase("Новая конструкция"));
        // A phase name that does not exist shows the gate throws before settings are maintained,
        // because elsewhere this name gets replaced.
        Settings.Default.phasename = "Нет такой стадии";
        string message = null;

        // The gate throws instead of returning a result; its message mentions a UUID, and the
        // settings and bindings checked below stay at their defaults.
        var error = Assert.Throws<InvalidOperationException>(() => new Entitl.Command().Execute(session.CommandData, ref message, new ElementSet()));

        Assert.Contains("UUID", error.Message);
        Assert.Equal("Нет такой стадии", Settings.Default.phasename);
        Assert.Equal("no", Settings.Default.regstatus);
        Assert.Equal(0, Settings.Default.reg_user_id);
        Assert.False(Settings.Default.tnMode);
        Assert.Empty(session.Doc.ParameterBindings.Cast<object>());
    }

    [Fact]
    public void About_WithoutACopyId_AsksTheLicenceCheckFirst_WhichRefuses()
    {
        var session = new Session();
        string message = null;

        // Unlike the gate itself, the about command catches the refusal and reports it through the
        // message, with Result.Failed.
        var result = new help.Command().Execute(session.CommandData, ref message, new ElementSet());

        Assert.Equal(Result.Failed, result);
        Assert.Contains("UUID", message);
        Assert.Equal("no", Settings.Default.regstatus);
    }

    [Fact]
    public void TechnoInfo_ShowsItsDialog_ForAnUnexpiredCopy()
    {
        var session = new Session();
        string message = null;

        // The info command needs no licence check here and shows its dialog under that title.
        var result = new tn.Command().Execute(session.CommandData, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        Assert.Equal("Режим работы с использованием продукции SYVENOR", TaskDialog.Shown.Last().Title);
    }

    [Fact]
    public void SharedParameters_FromTheEmbeddedFile_AreBoundToTheirCategories()
    {
        var session = new Session();
        var folder = Repo.TempDir();
        // The folder into which the shared parameter file is copied; the file's name is fixed, and
        // the application is pointed at the copy.
        Settings.Default.fop_copy_path8 = folder;
        var doorFamily = session.Add(new Family(BuiltInCategory.OST_Doors, "Дверь"));
        var doorType = new FamilySymbol(doorFamily, "900x2100");
        var door = session.Add(new FamilyInstance(doorType));
        var floorType = session.Add(new ElementType(BuiltInCategory.OST_Floors, "Пол 1"));

        Entitl.CreateSHP.CreateSharedParameters(session.CommandData, session.App, session.Doc);

        Assert.Equal(Path.Combine(folder, "Zalvovik_spf_v15.txt"), session.App.SharedParametersFilename);
        Assert.True(File.Exists(session.App.SharedParametersFilename));
        var bindings = session.Doc.ParameterBindings;
        var iterator = bindings.ForwardIterator();
        var bound = new Dictionary<string, Binding>();
        // Collects each bound definition by name; a later binding with the same name would
        // overwrite an earlier one.
        while (iterator.MoveNext())
            bound[iterator.Key.Name] = (Binding)iterator.Current;
        Assert.True(bound.Count > 50);
        Assert.IsType<InstanceBinding>(bound["Th_Описание двери"]);
        Assert.IsType<TypeBinding>(bound["Th_Состав пола"]);
        var roomList = (ElementBinding)bound["Th_В каких помещениях"];
        Assert.True(roomList.Categories.Contains(session.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Floors)));
        Assert.True(roomList.Categories.Contains(session.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Ceilings)));
        Assert.Equal(StorageType.Integer, door.LookupParameter("Th_Порядковый номер двери").StorageType);
        Assert.NotNull(floorType.LookupParameter("Th_Состав пола"));
        Assert.Null(door.LookupParameter("Th_Состав пола"));
        // The conditional makes an empty binding map compare Guid.Empty against the expected GUID
        // and fail, instead of throwing inside FindGuid.
        Assert.Equal(new Guid("fd63062e-b10d-412d-80cc-5549fae11a34"),
            session.Doc.ParameterBindings.Cast<object>().Any() ? FindGuid(session, "Th_В каких помещениях") : Guid.Empty);
    }

    [Fact]
    public void SharedParameters_KeepTheCategoriesAlreadyBound()
    {
        var session = new Session();
        Settings.Default.fop_copy_path8 = Repo.TempDir();
        Entitl.CreateSHP.CreateSharedParameters(session.CommandData, session.App, session.Doc);
        var walls = session.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls);
        var definition = session.App.OpenSharedParameterFile().Groups.SelectMany(g => g.Definitions).First(d => d.Name == "Th_Описание двери");
        var categories = session.App.Create.NewCategorySet();
        categories.Insert(walls);
        // The door description is rebound to walls only, so the second call has to add doors back
        // while keeping walls.
        session.Build(() => session.Doc.ParameterBindings.ReInsert(definition, session.App.Create.NewInstanceBinding(categories)));

        Entitl.CreateSHP.CreateSharedParameters(session.CommandData, session.App, session.Doc);

        var binding = (ElementBinding)session.Doc.ParameterBindings.get_Item(definition);
        Assert.True(binding.Categories.Contains(walls));
        Assert.True(binding.Categories.Contains(session.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Doors)));
    }

    [Fact]
    public void MaintainedSettings_FitTheDocument()
    {
        var session = new Session();
        session.Add(new Phase("Существующие"));
        session.Add(new Phase("Стадия 2"));
        Settings.Default.phasename = "Нет такой стадии";
        Settings.Default.fop_copy_path8 = Path.Combine(Repo.TempDir(), "missing");

        // The missing phase is replaced by "Стадия 2", the last phase added here rather than the
        // first, and the missing folder by the system temp path.
        Entitl.Maintain.MaintainInitialSettings(session.Doc);

        Assert.Equal("Стадия 2", Settings.Default.phasename);
        Assert.Equal(Path.GetTempPath(), Settings.Default.fop_copy_path8);
    }

    [Fact]
    public void SettingsWindow_ListsPhasesAndRoomTextParameters_AndWritesThroughToTheSettings()
    {
        var session = new Session();
        session.Add(new Phase("Существующие"));
        session.Add(new Phase("Новая конструкция"));

        // The document has no room, so the view model reads room parameters from a temporary room
        // that it creates and deletes in two committed transactions, leaving no rooms behind.
        var viewModel = new data.DataViewModel(session.CommandData);

        Assert.Equal(new[] { "Существующие", "Новая конструкция" }, viewModel.Phases);
        Assert.Contains("Отделка пола", viewModel.TextParameters);
        Assert.Contains("Имя", viewModel.TextParameters);
        // Only text parameters are listed, sorted by name, so an area parameter such as "Площадь"
        // is left out.
        Assert.DoesNotContain("Площадь", viewModel.TextParameters);
        Assert.Equal(viewModel.TextParameters.OrderBy(n => n), viewModel.TextParameters);
        Assert.Empty(new FilteredElementCollector(session.Doc).OfCategory(BuiltInCategory.OST_Rooms));
        Assert.Equal(new[] { "Создание временного помещения", "Удаление временного помещения" }, session.Doc.CommittedTransactions);

        // Each setter writes straight through to Settings.Default; a folder that does not exist
        // reads back as the temp path.
        viewModel.Settings.FloorFinish = "Пол помещения";
        viewModel.Settings.PhaseName = "Существующие";
        viewModel.Settings.RoomWallCalculations = false;
        viewModel.Settings.SHPFolderPath = Path.Combine(Repo.TempDir(), "missing");

        Assert.Equal("Пол помещения", Settings.Default.fl_finish);
        Assert.Equal("Существующие", Settings.Default.phasename);
        Assert.False(Settings.Default.calc_room_wall);
        Assert.Equal(Path.GetTempPath(), viewModel.Settings.SHPFolderPath);
    }

    [Fact]
    public void SettingsWindow_ReadsTheParametersOfAnExistingRoom_WithoutATemporaryOne()
    {
        var session = new Session();
        var phase = session.Add(new Phase("Новая конструкция"));
        var room = session.Add(new Room(phase));
        room.AddParameter("Категория пожарной опасности", SpecTypeId.String.Text, "В1");

        // An existing room supplies the parameter names, its added text parameter included, so no
        // transaction is committed.
        var viewModel = new data.DataViewModel(session.CommandData);

        Assert.Contains("Категория пожарной опасности", viewModel.TextParameters);
        Assert.Empty(session.Doc.CommittedTransactions);
    }

    /// <summary>
    /// Single throws unless exactly one shared parameter element carries the name.
    /// </summary>
    private static Guid FindGuid(Session session, string name)
        => new FilteredElementCollector(session.Doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().Single(e => e.Name == name).GuidValue;
}
