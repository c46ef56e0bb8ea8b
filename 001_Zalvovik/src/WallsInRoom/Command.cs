/*
 * Runs a Revit command in four steps. It checks entitlement through Entitl.Command, confirms the
 * model has at least one room with non-zero area, then shows a modal options window.
 * WallsInRoomViewModel binds four checkboxes straight through to persisted settings and exposes
 * RunCommand. Run executes the selected stages in a fixed order on the calling thread and advances
 * a modeless progress window after each one. It then closes the options window, and the progress
 * window is closed in every case, even when a stage throws.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Core.Progress;
using System.Windows;
using System.Windows.Input;
using Entitl;
using podschet_otdelki;
using RelayCommand = Core.Mvvm.RelayCommand;
using Result = Autodesk.Revit.UI.Result;

namespace WallsInRoom;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand
{
    public UIApplication rvtUiApp;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;
        var uiDoc = uiapp.ActiveUIDocument;
        var app = uiapp.Application;
        var doc = uiDoc.Document;

        var ats = new Entitl.Command();
        // Any result other than Succeeded from the entitlement check ends the command as Failed,
        // before the model is read.
        if (ats.Execute(commandData, ref message, elements) != Result.Succeeded) return Result.Failed;

        var roomsall = new List<Room>();
        var filterRoom = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms);
        foreach (var element in filterRoom)
        {
            var room = element as Room;
            // Rooms with zero area are left out, and the list is only used to decide whether there
            // is anything to process.
            if (room!.Area != 0)
                roomsall.Add(room);
        }


        if (!roomsall.Any())
        {
            TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
            return Result.Cancelled;
        }

        // The options window is owned by Revit's main window handle and shown modally, so Execute
        // returns only after it closes.
        var window = new WallsInRoomWindow(
     new WallsInRoomViewModel(commandData),
     Core.RevitWindowHandleHelper.GetMainWindowHandle(uiapp));

window.ShowDialog();
return Result.Succeeded;
        
    }
}

public class WallsInRoomViewModel : ObservableObject
{
    private readonly ExternalCommandData _commandData;
    private readonly WallIsInRoom_MainClasses.WallIsInRoomUI _ui;

    /// <summary>
    /// WallsInRoomWindow sets this so it can close itself, and Run calls it after all chosen stages
    /// finish.
    /// </summary>
    public Action CloseWindow { get; set; }

    /// <summary>
    /// Each of the four flags reads and writes WallIsInRoomUI, which saves to settings on every
    /// set, so a checkbox change persists immediately.
    /// </summary>
    public bool FillWallParameters
    {
        get => _ui.fillWallParameters;
        set
        {
            _ui.fillWallParameters = value;
            OnPropertyChanged(nameof(FillWallParameters));
        }
    }

    public bool CreateWallSchedule
    {
        get => _ui.createWallSchedule;
        set
        {
            _ui.createWallSchedule = value;
            OnPropertyChanged(nameof(CreateWallSchedule));
        }
    }

    public bool FillRoomParameters
    {
        get => _ui.fillRoomParameters;
        set
        {
            _ui.fillRoomParameters = value;
            OnPropertyChanged(nameof(FillRoomParameters));
        }
    }

    public bool CreateRoomSchedule
    {
        get => _ui.createRoomSchedule;
        set
        {
            _ui.createRoomSchedule = value;
            OnPropertyChanged(nameof(CreateRoomSchedule));
        }
    }

    public ICommand RunCommand { get; }

    public WallsInRoomViewModel(ExternalCommandData commandData)
    {
        _commandData = commandData;
        _ui = new WallIsInRoom_MainClasses.WallIsInRoomUI();

        RunCommand = new RelayCommand(Run);
    }
    /// <summary>
    /// Invoking an empty action at Render priority lets queued layout and render work run. This
    /// makes the progress window repaint between stages, even though the stages block this same
    /// thread.
    /// </summary>
    private static void FlushRender()
    {
        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() => { }));
    }
private static void StepProgress(
    OperationProgressViewModel progress,
    System.Diagnostics.Stopwatch sw)
{
    progress.IsIndeterminate = false;
    progress.Progress++;

    // Example: with three stages selected, Progress is 2 after the second step, and 2/3*100 =
    // 66.67 truncates to 66, shown as "66%  00:05". The backslash escapes the colon in the mm:ss
    // format.
    int percent = (int)((double)progress.Progress / progress.ProgressMax * 100);
    progress.ProgressText = $"{percent}%  {sw.Elapsed:mm\\:ss}";

    FlushRender();
}
    private void Run()
    {
        // total counts the selected stages and becomes ProgressMax, so the bar reaches 100%
        // exactly when the last selected stage finishes.
        int total = 0;
        if (_ui.fillWallParameters) total++;
        if (_ui.createWallSchedule) total++;
        if (_ui.fillRoomParameters) total++;
        if (_ui.createRoomSchedule) total++;

        if (total == 0)
        {
            System.Windows.MessageBox.Show("Не выбрано ни одной операции.");
            return;
        }

        // ✅ VM прогресса
        var progVm = new OperationProgressViewModel
        {
            WindowTitle = "Сопоставление отделки",
            Message = "Выполняется обработка стен и помещений",

            StageText = "Подготовка",
            StatusText = "Подготовка к выполнению",

            ProgressMax = total,
            Progress = 0,
            ProgressText = "0%  00:00",

            CanCancel = false,
            IsIndeterminate = true
        };
        
        // ✅ Окно прогресса (Show)
        var progWin = new OperationProgressWindow(
    progVm,
    Core.RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
        // Show is used, not ShowDialog, so control returns here and the stages run while the
        // progress window stays visible.
        progWin.Show();

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var doc = _commandData.Application.ActiveUIDocument.Document;

            // ЭТАП 1
            if (_ui.fillWallParameters)
            {
                // The stage labels stay "N из 4" even when fewer stages are selected, while the
                // percentage uses the real count.
                progVm.StageText = "Этап 1 из 4";
                progVm.StatusText = "Заполнение параметров стен";
                new WallIsInRoom_MainActions().WallsAndRooms(doc);
                StepProgress(progVm, sw);
            }

            // ЭТАП 2
            if (_ui.createWallSchedule)
            {
                progVm.StageText = "Этап 2 из 4";
                progVm.StatusText = "Создание спецификации стен";
                // This schedule shows the wall parameter that stage 1 writes, so stage 1 must keep
                // running before it.
                new WallsIsInRooms_CreateSchedule().CreateScheduleWall(_commandData);
                StepProgress(progVm, sw);
            }

            // ЭТАП 3
            if (_ui.fillRoomParameters)
            {
                progVm.StageText = "Этап 3 из 4";
                progVm.StatusText = "Заполнение параметров помещений";
                // Stages 1 and 3 each start and commit their own transaction, so a later failure
                // leaves their changes in place.
                new WallIsInRoom_MainActions().RoomsAndWalls(doc);
                StepProgress(progVm, sw);
            }

            // ЭТАП 4
            if (_ui.createRoomSchedule)
            {
                progVm.StageText = "Этап 4 из 4";
                progVm.StatusText = "Создание ведомости отделки";
                new CreateWallFinishSchedule().CreateFinishSchedule(_commandData);
                StepProgress(progVm, sw);
            }

            // This is reached only if no stage throws. On an exception the options window stays
            // open, and the finally block still closes the progress window.
            CloseWindow?.Invoke();
        }
        finally
        {
            progVm.CloseWindow?.Invoke();
        }
    }
}
