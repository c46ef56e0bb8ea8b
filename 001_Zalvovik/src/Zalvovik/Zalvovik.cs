/*
 * Revit application entry point that builds the plugin's ribbon at startup. It first hooks an
 * assembly resolver so the plugin's dependencies can be found beside its DLL. It then runs the
 * migration service and creates one tab, showing any migration message only after the tab exists.
 * Next it adds panels of push and pulldown buttons, each bound by class-name string to a command
 * in this same assembly, with icons converted from bitmap resources. Last, it hands the stored
 * mode setting and the application to a button enabler once every button exists.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Windows.Interop;
using System.Drawing;
using System.IO;
using Autodesk.Revit.UI.Events;
using tn;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using static System.Resources.ResXFileRef;
using Application = Autodesk.Revit.ApplicationServices.Application;
using View = Autodesk.Revit.DB.View;
using Zalvovik.Core.Installation;

namespace Zalvovik; // не менять никогда. Из-зи этого не работала кнопыка

/// <summary>
/// The ribbon buttons below name their commands by full type name inside this same assembly, for
/// example "Zalvovik.WindowsMaker.WindowMakerCommand". Renaming a namespace or class breaks the matching
/// button at click time, not at compile time.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class Zalvovik : IExternalApplication
{
    /// <summary>
    /// Turns a GDI+ bitmap resource into a WPF ImageSource that ribbon items accept. It goes
    /// through an HBITMAP handle, uses no palette (IntPtr.Zero), and takes the whole bitmap
    /// (Int32Rect.Empty) with default sizing.
    /// </summary>
    private ImageSource GetImageSourceByBitMapFromResource (Bitmap source)
    {
        return Imaging.CreateBitmapSourceFromHBitmap (
            source.GetHbitmap (),
            IntPtr.Zero,
            System.Windows.Int32Rect.Empty,
            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions ());
    }

    private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
    {
        // Parses the full display name so that version, culture and key can be dropped and only
        // the short name compared.
        var requestedName = new System.Reflection.AssemblyName(args.Name!);
        var shortName = requestedName.Name;

        // Requests for satellite ".resources" assemblies are declined here, so resource lookups
        // fall back to the main assembly instead of searching for a DLL by that name.
        if (string.IsNullOrWhiteSpace(shortName) || shortName!.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            return null!;

        // Matching by short name alone lets an already loaded copy satisfy a request for a
        // different version.
        var loadedAssembly = AppDomain.CurrentDomain
            .GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, shortName, StringComparison.OrdinalIgnoreCase));

        if (loadedAssembly != null)
            return loadedAssembly;

        // Location is the path of this plugin DLL. An empty Location, as with an assembly loaded
        // from bytes, yields no directory and ends the search.
        var pluginDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(pluginDirectory))
            return null!;

        var candidatePath = Path.Combine(pluginDirectory, shortName + ".dll");
        if (!File.Exists(candidatePath))
            return null!;

        // LoadFrom loads the file from disk. Any further dependency it needs will come back
        // through this same handler.
        return System.Reflection.Assembly.LoadFrom(candidatePath);
    }




    /// <summary>
    /// Called once by Revit when the add-in loads. A failure partway through leaves the ribbon only
    /// partly built.
    /// </summary>
    public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication uiApp)
    {
        // Registered before migration and before any ribbon work, so anything those steps load can
        // be resolved from the plugin folder. OnShutdown does not remove it.
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        // Migration runs on every startup. Its result is used only to decide whether to show a
        // message once the tab exists.
        PluginMigrationResult migrationResult = new PluginMigrationService().TryRun();

        // создание вкладки
        string tabName = "Техник-Архитектор";
        // Every panel below is created on this tab by the same name string, so the tab must exist
        // first.
        uiApp.CreateRibbonTab (tabName);
        // A message appears only when a migration actually happened and left non-blank text.
        if (migrationResult.Migrated && !string.IsNullOrWhiteSpace(migrationResult.UserMessage))
        {
            TaskDialog.Show("Technic-Architect", migrationResult.UserMessage);
        }



        #region панель Утилиты

        // путь к библиотеке, из которой запускаются функции
        string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // создание панели
        RibbonPanel panelUtils = uiApp.CreateRibbonPanel (tabName, "Утилиты");
        // кнопка-выпадающий список

        PulldownButtonData pdBtnDataUtils = new PulldownButtonData ("utils", "BIM утилиты");
        // AddItem returns a general RibbonItem, so it is cast to the concrete button type before
        // setting its images.
        PulldownButton pdBtnUtils = panelUtils.AddItem (pdBtnDataUtils) as PulldownButton;

        // Only the large image is set on this pulldown. The three commands added under it get text
        // labels with no icons.
        pdBtnUtils.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Utils32);

        // создание кнопок
        PushButton shpPurge = pdBtnUtils.AddPushButton ( new PushButtonData ("shpPurge", "Очистка общих параметров", assemblyPath, "DeleteShP.Command"));

        PushButton revitServer = pdBtnUtils.AddPushButton (new PushButtonData ("buttonRevitServer", "Выгрузка с Revit Server", assemblyPath, "RevitServerFileProcessor.Command"));

        PushButton familyExtractor = pdBtnUtils.AddPushButton (new PushButtonData ("familyExtractor", "Сохранение семейств проекта определенных категорий", assemblyPath, "ExportFamilies.Command"));

        // The "\n" splits the label over two lines on a large button. The first argument is the
        // internal name, kept unique within the panel.
        PushButtonData sheetDimensions = new PushButtonData ("Dimensions", "Образмеривание\nпланов", assemblyPath, "Dimensions.Command");
        PushButton sheetsDims = panelUtils.AddItem (sheetDimensions) as PushButton;
        // LargeImage is used when the button is shown large, and Image when it is shown small.
        // That is why most buttons set both from the Images and SmallImages resources.
        sheetsDims.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Dimensions);
        sheetsDims.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Dimensions);
        sheetsDims.ToolTip = "Образмеривание кладочных планов.";

        #endregion


        #region Панель Двери
        // The Doors panel has one direct button and a pulldown holding two more commands.
        RibbonPanel panelDoors = uiApp.CreateRibbonPanel (tabName, "Двери");



        PushButtonData sortDoors = new PushButtonData ("doors_sel", "Параметры\nдвери",
                 assemblyPath, "select_door.Command");
        PushButton btnParamDoor = panelDoors.AddItem (sortDoors) as PushButton;
        btnParamDoor.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Doors);
        btnParamDoor.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Doors);
        btnParamDoor.ToolTip = "Редактирование параметров дверей с помощью удобного интерфейса. Если дверь не была обработана прежде командой 'Создание ведомости', эта команда сама первично присвоит параметрам двери значения. ";

        // This button's data is built here, but the button itself is added inside the pulldown
        // created just below.
        PushButtonData btn2Data = new PushButtonData ("doors_auto", "Создание\nведомости",
             assemblyPath, "Doors.Command");

        PulldownButtonData pdBtnDoor = new PulldownButtonData ("doors_extra", "Дополнительно");
        PulldownButton pdBtnDoors = panelDoors.AddItem (pdBtnDoor) as PulldownButton;
        // The pulldown uses the same icons as its first item, the schedule command.
        pdBtnDoors.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.DoorSchedule);
        pdBtnDoors.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.DoorSchedule);
        pdBtnDoors.ToolTip = "Дополнительные инструменты обработки дверей.";
        PushButton btn2 = pdBtnDoors.AddPushButton (btn2Data);

        btn2.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.DoorSchedule);
        btn2.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.DoorSchedule);
        btn2.ToolTip = "Автоматическое создание ведомости дверей.";


        PushButtonData btn2Data2 = new PushButtonData ("doors_sort", "Сортировка\nдверей",
         assemblyPath, "Sort_Doors.Command");


        PushButton btn2_2 = pdBtnDoors.AddPushButton (btn2Data2);
        btn2_2.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.DoorSoort);
        btn2_2.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.DoorSort);
        btn2_2.ToolTip = "Сортировка дверей по типу и по порядковому номер слева направо.";


        #endregion
        #region Панель Проемы



        // The Openings panel holds a single command button.
        RibbonPanel panelProem = uiApp.CreateRibbonPanel (tabName, "Проемы");

        PushButtonData sortProem = new PushButtonData ("doors_proem", "Ведомость\nпроемов",
           assemblyPath, "Proem.Command");

        PushButton btnProem = panelProem.AddItem (sortProem) as PushButton;
        btnProem.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Proem);
        btnProem.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Proem);

        btnProem.ToolTip = "Заполнение параметров, необходимых для формирования ведомости проемов - отметок и типов проема.";

        #endregion



        #region Панель Полы

        // The Floors panel adds four direct buttons, which appear in the order they are added.
        RibbonPanel panelFloors = uiApp.CreateRibbonPanel (tabName, "Полы");



        PushButtonData sortFloor = new PushButtonData ("sootvetstvie", "Создание\nполов",
         assemblyPath, "sootvetstvie.Command");
        PushButton btnFloor = panelFloors.AddItem (sortFloor) as PushButton;
        btnFloor.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.CreateFloors);
        btnFloor.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.CreateFloors);
        btnFloor.ToolTip = "Создание геометрии полов. Желательно к этому моменту заполнить параметр отделки пола у помещений. Если на момент запуска команды выбраны несколько помещений, возможно создание полов только в выбранных помещениях.";


        // The internal name "refresh" differs from the ceiling panel's "CeilingRebuild", although
        // both show the same label text.
        PushButtonData refreshFloor = new PushButtonData ("refresh", "Обновить\nконтуры",
          assemblyPath, "refresh.Command");
        PushButton refsresh = panelFloors.AddItem (refreshFloor) as PushButton;
        refsresh.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.RebuildFloors);
        refsresh.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.RebuildFloors);
        refsresh.ToolTip = "Если контуры помещения или расположение дверей изменились, вы можете использовать этот инструмент для изменения контуров полов. Если на момент запуска команды выбраны несколько помещений, пол будет перестроен только в выбранных, еслы выбранных помещений нет, будут проанализированы все помещения в проекте. Это, скорее всего, займет больше времени.";

        PushButtonData drafting = new PushButtonData ("drafting", "Экспликация\nполов",
       assemblyPath, "drafting.Command");
        PushButton draf = panelFloors.AddItem (drafting) as PushButton;
        draf.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.FloorSchedule);
        draf.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.FloorSchedule);
        draf.ToolTip = "Инструмент создает чертежные виды с разрезами полов, сохраняет их в виде изображений, помещает их в параметр 'тип изображения' и заполняет параметр описания состава пола.";


        PushButtonData porozhki = new PushButtonData ("porozhki", "Порожки",
             assemblyPath, "porozhki.Command");

        PushButton btnPorozhki = panelFloors.AddItem (porozhki) as PushButton;
        btnPorozhki.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Porozhki);
        btnPorozhki.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Porozhki);
        btnPorozhki.ToolTip = "Этот инструмент размещает экземпляр семейства дверного порожка в дверном проеме между помещениями с разным значением параметра отделки пола.";
        #endregion

        #region Панель Кровли

        // The Roofs panel holds one command.
        RibbonPanel panelRoofs = uiApp.CreateRibbonPanel (tabName, "Кровли");
        PushButtonData drafting_roofs = new PushButtonData ("roof_drafting", "Спецификация\nкровель",
         assemblyPath, "roofs_drafting.Command");
        PushButton draf_roofs = panelRoofs.AddItem (drafting_roofs) as PushButton;
        draf_roofs.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Roofs);
        draf_roofs.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Roofs);
        draf_roofs.ToolTip = "Инструмент создает чертежные виды с разрезами кровель, сохраняет их в виде изображений, помещает их в параметр 'тип изображения' и заполняет параметр описания состава кровли.";
        #endregion


        #region Панель Потолки

        // The Ceilings panel has two buttons, one to create ceilings and one to rebuild their
        // outlines.
        RibbonPanel panelCeiling = uiApp.CreateRibbonPanel (tabName, "Потолки");
        PushButtonData if_Ceiling = new PushButtonData ("CeilingCreate", "Создание\nпотолков",
        assemblyPath, "CeilingCreator.Command");
        PushButton of_Ceiling = panelCeiling.AddItem (if_Ceiling) as PushButton;
        of_Ceiling.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.CeilingCreate);
        of_Ceiling.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.CeilingCreate);
        of_Ceiling.ToolTip = "Создание потолков в выбранных помещениях.";


        PushButtonData ceilingRebuild = new PushButtonData ("CeilingRebuild", "Обновить\nконтуры",
           assemblyPath, "RebuildCeiling.Command");
        PushButton btnCeilingRebuild = panelCeiling.AddItem (ceilingRebuild) as PushButton;
        btnCeilingRebuild.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.RebuildCeiling);
        btnCeilingRebuild.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.RebuildCeiling);
        btnCeilingRebuild.ToolTip = "Обновление контуров потолков в выбранных помещениях.";
        #endregion




        #region Панель Отделка

        // The Finishing panel has four direct buttons, followed by a pulldown for the two less
        // used tools.
        RibbonPanel panelFinish = uiApp.CreateRibbonPanel (tabName, "Отделка");

        PushButtonData calcFinish = new PushButtonData ("podschet", "Подсчет\nплощадей",
           assemblyPath, "podschet_otdelki.Command");
        PushButton podschet = panelFinish.AddItem (calcFinish) as PushButton;
        podschet.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.CalculateFinish);
        podschet.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.CalculateFinish);
        podschet.ToolTip = "Быстрый подсчет площади отделки стен. Площадь стен суммируется и из нее вычитается площадь проемов. Если в параметре отделки откосов дверей есть на это указание, то считается площадь отделки дверных откосов. Также считается площадь откосов окон, если в семействе окна есть соответствующий параметр. Если в проекте размещены семейства допэлемента отделки, то считается их площадь в соответствии с настройками семейства.";

        PushButtonData wallsFinish = new PushButtonData ("layers", "Отделочные\nслои",
         assemblyPath, "wall_finish.Command");
        PushButton layers = panelFinish.AddItem (wallsFinish) as PushButton;
        layers.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.WallFinish);
        layers.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.WallFinish);
        layers.ToolTip = "Создание отделочных слоев вдоль стен для подсчета черновой отделки. Созданные стены объединяются со стенами помещений, для корректного вычитания проемов, и привязываются к ним, чтобы двигаться при перемещении. При этом заполняются параметры с номером и наименованием помещений.";


        PushButtonData stairFinish = new PushButtonData ("stair", "Отделка\nлестниц",
             assemblyPath, "stair.Command");
        PushButton stair = panelFinish.AddItem (stairFinish) as PushButton;
        stair.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Stairs);
        stair.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Stairs);
        stair.ToolTip = "Создание отделочных стен, перекрытий и потолков для выбранных лестниц с заполнением параметров для ведомостей отделки.";


        PushButtonData plintusFinish = new PushButtonData ("plintus", "Плинтусы",
              assemblyPath, "plintus.Command");
        PushButton plintus = panelFinish.AddItem (plintusFinish) as PushButton;
        plintus.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Plintus);
        plintus.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Plintus);
        plintus.ToolTip = "Подсчет плинтусов. Внимание! Если в параметре отделки помещения, относящимся к плинтусам, есть текст вида 'l=2.15 м', то будут подсчитаны все соединительные элементы плинтуса (внутренние и внешние углы, заглушки, соединители). ";

        PulldownButtonData pdBtnFinish = new PulldownButtonData ("finish_extra", "Дополнительно");
        PulldownButton pdBtnFnish = panelFinish.AddItem (pdBtnFinish) as PulldownButton;
        // The pulldown borrows the icons of its first item, the assign command.
        pdBtnFnish.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Assign);
        pdBtnFnish.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Assign);
        pdBtnFnish.ToolTip = "Редко используемые инструменты отделки.";

        // The class name here is "assign.Assign" rather than the usual ".Command" form. The string
        // must match the command's namespace and class exactly.
        PushButtonData assign = new PushButtonData ("assign", "Назначение отделки",
             assemblyPath, "assign.Assign");
        PushButton btnAssign = pdBtnFnish.AddPushButton (assign);
        btnAssign.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Assign);
        btnAssign.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Assign);
        btnAssign.ToolTip = "Назначение отделки с помощью нечеткой логики. Возможно подгрузить старую ведомость отделки из Excel.";

        PushButtonData wallRoom = new PushButtonData ("layers_walls", "Отделка в помещениях",
             assemblyPath, "WallsInRoom.Command");
        PushButton btnWallRooms = pdBtnFnish.AddPushButton (wallRoom);

        btnWallRooms.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.WallRooms);
        btnWallRooms.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.WallRooms);
        btnWallRooms.ToolTip = "Составления перечня помещений, где применен каждый из типов отделочных слоев.";

        #endregion


        #region Панель Окна

        RibbonPanel panelWindows = uiApp.CreateRibbonPanel (tabName, "Окна");
        // Unlike the other buttons, this command lives under the Zalvovik namespace, so its full path
        // includes the prefix.
        PushButtonData windowMakerData = new PushButtonData ("window_maker", "Оконщик",
        assemblyPath, "Zalvovik.WindowsMaker.WindowMakerCommand");
        PushButton windowMaker = panelWindows.AddItem (windowMakerData) as PushButton;
        windowMaker.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.WindowMaker);
        windowMaker.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.WindowMaker);
        windowMaker.ToolTip = "Создание семейства окна по выбранным линиям детализации на фасаде или разрезе.";
        #endregion

        #region Панель Развертки

        // The Development Views panel holds one command.
        RibbonPanel panelDevelopmentView = uiApp.CreateRibbonPanel (tabName, "Развертки");
        PushButtonData creatingDevelopment = new PushButtonData ("razvertki", "Развертки",
        assemblyPath, "razvertki.Command");
        PushButton options = panelDevelopmentView.AddItem (creatingDevelopment) as PushButton;
        options.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Razvertki);
        options.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Razvertki);
        options.ToolTip = "Генерация разверток помещения.";


        #endregion

        #region Панель Настройки

        // The Settings panel holds the settings, about and support chat buttons.
        RibbonPanel panelSettings = uiApp.CreateRibbonPanel (tabName, "Настройки");
        PushButtonData settingsData = new PushButtonData ("settings", "Настройки",
        assemblyPath, "data.Command");
        PushButton button_settings = panelSettings.AddItem (settingsData) as PushButton;
        button_settings.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.Settings);
        button_settings.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.Settings);
        button_settings.ToolTip = "Настройки приложения.";

        PushButtonData logoData = new PushButtonData ("help", "О программе",
        assemblyPath, "help.Command");
        PushButton button_logotype = panelSettings.AddItem (logoData) as PushButton;
        button_logotype.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.AboutProgramm);
        button_logotype.Image = GetImageSourceByBitMapFromResource (Properties.SmallImages.AboutProgramm);
        button_logotype.ToolTip = "О приложении.";

        PushButtonData telegramData = new PushButtonData ("telegram", "Чат в Telegram",
        assemblyPath, "Telegram.Command");
        // Only the large icon is set, so the small form of this button shows no image.
        PushButton button_telegram = panelSettings.AddItem (telegramData) as PushButton;
        button_telegram.LargeImage = GetImageSourceByBitMapFromResource (Properties.Images.TelegrammLogo);
        button_telegram.ToolTip = "Чат поддержки пользователей в Telegramm, где вы можете получить консультацию или сообщить о проблеме.";
        #endregion



        // This runs last, once every panel and button exists, passing the stored tnMode setting
        // together with the application.
        ButtonEnabler.EnableDisable(Settings.Default.tnMode, uiApp);
        return Result.Succeeded;
    }
    /// <summary>
    /// Does no cleanup, so the assembly resolver added at startup stays attached.
    /// </summary>
    public Autodesk.Revit.UI.Result OnShutdown (UIControlledApplication uiApp)
    {

        return Result.Succeeded;
    }
}
