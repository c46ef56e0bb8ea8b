/*
 * Drives the floor-creation dialog. A service reads rooms from the active Revit document, a
 * preparation result carries levels and floor types to the view model, and the view model lets the
 * user pick a room scope before running floor creation. Room sets and finish-to-floor mappings are
 * kept in static MainClasses state: ApplyRoomScope writes MainClasses.collectorOfRooms and then
 * refreshes MainClasses.FinishsAndFloors, which the view model binds. Prepare ends by applying the
 * all-rooms scope, which fills the mapping list that the view model constructor reads. Run hands
 * the whole operation to MainActions.CreateFloors while a progress window is shown.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Core.Progress;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Zalvovik;
using View = Autodesk.Revit.DB.View;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace sootvetstvie;

/// <summary>
/// Holds the active document taken from the command data; every room query in this class runs
/// against it.
/// </summary>
public class FloorsCreateCommandService
{
    private readonly UIApplication _uiapp;
    private readonly UIDocument _uidoc;
    private readonly Document _doc;

    public FloorsCreateCommandService(ExternalCommandData commandData)
    {
        _uiapp = commandData.Application;
        _uidoc = _uiapp.ActiveUIDocument;
        _doc = _uidoc.Document;
        // Published into shared static state so that MainClasses members work on the same document
        // as this service.
        MainClasses.Document = _doc;
    }

    public FloorsCreatePreparationResult Prepare()
    {
        // Only rooms with non-zero area count, so a document that holds nothing but zero-area
        // rooms is also cancelled.
        if (GetAllRooms().Any() == false)
        {
            TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
            return FloorsCreatePreparationResult.Stop(Result.Cancelled);
        }

        // When the tnMode setting is on, an empty floor-type list stops the command before any
        // room scope is applied.
        if (Zalvovik.Settings.Default.tnMode && !MainClasses.FloorsInfos.Any())
        {
            var td = new TaskDialog("Внимание")
            {
                MainContent = "Вы работаете с подпиской ПАРТНЕР. " +
                "В этом режиме вы можете создавать только полы с использованием материалов ПАРТНЕР. " +
                "На данный момент в проекте нет типов полов, использующие эти материалы. " +
                "Скачайте <a href=\"https://materials.example/bim/stroitelnye-sistemy/katalog-sistem-revit/\">материалы</a> " +
                "с сайта ПАРТНЕР и задействуйте их в своем проекте."
            };
            td.Show();
            return FloorsCreatePreparationResult.Stop(Result.Cancelled);
        }

        // Evaluated once here, so later changes to the selection are not reflected in
        // HasSelectedRooms.
        bool hasSelectedRooms = GetSelectedRooms().Any();
        FloorsCreatePreparationResult result = FloorsCreatePreparationResult.Success(
            MainClasses.Levels, MainClasses.FloorsInfos, hasSelectedRooms);
        // Builds the initial all-rooms mapping list in MainClasses.FinishsAndFloors, which the
        // view model constructor picks up.
        ApplyRoomScope(RoomSelectionScope.AllRooms, null);
        return result;
    }

    /// <summary>
    /// Each branch replaces MainClasses.collectorOfRooms with a deferred query, which is run again
    /// against the document every time it is enumerated (Any here, Count in Run). ActiveView and
    /// SelectedRooms take rooms of any area, RoomsOnLevel keeps only rooms with positive area, and
    /// AllRooms drops rooms with zero area.
    /// </summary>
    public IList<FinishAndFloor> ApplyRoomScope(RoomSelectionScope scope, Level? selectedLevel)
    {
        switch (scope)
        {
            case RoomSelectionScope.ActiveView:
                MainClasses.collectorOfRooms = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .Cast<Room>();
                break;

            case RoomSelectionScope.SelectedRooms:
                ICollection<ElementId> selection = _uidoc.Selection.GetElementIds();
                MainClasses.collectorOfRooms = new FilteredElementCollector(_doc, selection)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .Cast<Room>();
                break;

            case RoomSelectionScope.RoomsOnLevel:
                if (selectedLevel is null)
                {
                    // A missing level gives an empty room set rather than all rooms.
                    MainClasses.collectorOfRooms = [];
                }
                else
                {
                    var filter = new ElementLevelFilter(selectedLevel.Id);
                    MainClasses.collectorOfRooms = new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WherePasses(filter)
                        .Cast<Room>()
                        .Where(o => o.Area > 0);
                }
                break;

            default:
                MainClasses.collectorOfRooms = GetAllRooms();
                break;
        }

        // Only the active-view scope warns here. RefreshMappings in the view model shows its own
        // warning whenever the mappings end up empty.
        if (MainClasses.collectorOfRooms.Any() == false && scope == RoomSelectionScope.ActiveView)
        {
            TaskDialog.Show("Предупреждение!", "На активном виде не обнаружено помещений. \nНечего обрабатывать.");
        }

        // Runs after collectorOfRooms has been reassigned in every branch; the returned list is
        // the shared static one.
        MainClasses.InitializeFinishsAndFloors();
        return MainClasses.FinishsAndFloors;
    }

    private IEnumerable<Room> GetAllRooms() => new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(t => t.Area != 0);

    private IEnumerable<Room> GetSelectedRooms()
    {
        ICollection<ElementId> selection = _uidoc.Selection.GetElementIds();
        // Returns early on an empty selection, so the id-set collector is built only from at least
        // one id.
        if (selection.Any() == false)
            return [];

        return new FilteredElementCollector(_doc, selection)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .Cast<Room>();
    }
}

/// <summary>
/// Immutable outcome of Prepare. Success carries Succeeded together with the lists; Stop carries
/// only the result code, with null lists and no selection.
/// </summary>
public sealed class FloorsCreatePreparationResult
{
    private FloorsCreatePreparationResult(Result result, IList<Level>? levels,
        IList<FloorsInfo>? floorTypes, bool hasSelectedRooms)
    {
        Result = result;
        Levels = levels;
        FloorTypes = floorTypes;
        HasSelectedRooms = hasSelectedRooms;
    }

    public Result Result { get; }

    public IList<Level>? Levels { get; }

    public IList<FloorsInfo>? FloorTypes { get; }

    public bool HasSelectedRooms { get; }

    public static FloorsCreatePreparationResult Success(IList<Level> levels,
        IList<FloorsInfo> floorTypes, bool hasSelectedRooms) =>
        new(Result.Succeeded, levels, floorTypes, hasSelectedRooms);

    public static FloorsCreatePreparationResult Stop(Result result) => new(result, null, null, false);
}

/// <summary>
/// Binds the dialog: scope options, level choice and the mapping grid, plus the Run and Cancel
/// commands. Every scope change goes through the service and rewrites static MainClasses state.
/// </summary>
public class FloorsCreateViewModel : ObservableObject
{
    private readonly ExternalCommandData _commandData;
    private readonly FloorsCreateCommandService _service;
    private RoomSelectionScope _selectedScope;
    private Level? _selectedLevel;
    private BindingList<FinishAndFloor> _finishMappings;

    public FloorsCreateViewModel(ExternalCommandData commandData, FloorsCreateCommandService service, FloorsCreatePreparationResult preparationResult)
    {
        _commandData = commandData;
        _service = service;
        // A stopped preparation result has null lists, so empty lists are substituted to keep the
        // bindings non-null.
        Levels = preparationResult.Levels ?? [];
        FloorTypes = preparationResult.FloorTypes ?? [];
        HasSelectedRooms = preparationResult.HasSelectedRooms;
        // Defaults to the first level, or to null when there are none; the rooms-on-level scope
        // turns null into an empty room set.
        _selectedLevel = Levels.FirstOrDefault();
        _selectedScope = RoomSelectionScope.AllRooms;
        // Reads the list that Prepare built; it is rebuilt only when the scope changes, or the
        // level changes in rooms-on-level scope.
        _finishMappings = MainClasses.FinishsAndFloors;

        RunCommand = new RelayCommand(Run, CanRun);
        CancelCommand = new RelayCommand(Cancel);
    }

    /// <summary>
    /// Set by the window, with true meaning accepted. It is null-checked at each call.
    /// </summary>
    public Action<bool> CloseWindow { get; set; }

    public IList<Level> Levels { get; }

    public IList<FloorsInfo> FloorTypes { get; }

    public bool HasSelectedRooms { get; }

    public BindingList<FinishAndFloor> FinishMappings
    {
        get => _finishMappings;
        // Also raises HasMappings, since that value is derived from this list; both notifications
        // fire even when the same list instance is assigned again.
        private set
        {
            _finishMappings = value;
            OnPropertyChanged(nameof(FinishMappings));
            OnPropertyChanged(nameof(HasMappings));
        }
    }

    public bool HasMappings => FinishMappings != null && FinishMappings.Count > 0;

    public Level? SelectedLevel
    {
        get => _selectedLevel;
        set
        {
            _selectedLevel = value;
            OnPropertyChanged(nameof(SelectedLevel));

            // A level change affects the room set only in rooms-on-level scope, so the other
            // scopes skip the document query.
            if (UseRoomsOnLevel)
            {
                RefreshMappings();
            }
        }
    }

    public bool UseAllRooms
    {
        get => _selectedScope == RoomSelectionScope.AllRooms;
        // The setters ignore false, so an option being unchecked when another is chosen does not
        // change the scope; only the option set to true calls SetScope.
        set { if (value) SetScope(RoomSelectionScope.AllRooms); }
    }

    public bool UseActiveView
    {
        get => _selectedScope == RoomSelectionScope.ActiveView;
        set { if (value) SetScope(RoomSelectionScope.ActiveView); }
    }

    public bool UseSelectedRooms
    {
        get => _selectedScope == RoomSelectionScope.SelectedRooms;
        set { if (value) SetScope(RoomSelectionScope.SelectedRooms); }
    }

    public bool UseRoomsOnLevel
    {
        get => _selectedScope == RoomSelectionScope.RoomsOnLevel;
        set { if (value) SetScope(RoomSelectionScope.RoomsOnLevel); }
    }

    public bool CanSelectLevel => UseRoomsOnLevel;

    public ICommand RunCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// All four options and CanSelectLevel are notified, because one scope change flips two options
    /// and may enable or disable level selection.
    /// </summary>
    private void SetScope(RoomSelectionScope scope)
    {
        _selectedScope = scope;
        OnPropertyChanged(nameof(UseAllRooms));
        OnPropertyChanged(nameof(UseActiveView));
        OnPropertyChanged(nameof(UseSelectedRooms));
        OnPropertyChanged(nameof(UseRoomsOnLevel));
        OnPropertyChanged(nameof(CanSelectLevel));
        RefreshMappings();
    }

    private void RefreshMappings()
    {
        // The return value is ignored; the list is read back from MainClasses.FinishsAndFloors,
        // which ApplyRoomScope has just rebuilt.
        _service.ApplyRoomScope(_selectedScope, SelectedLevel);
        FinishMappings = MainClasses.FinishsAndFloors;

        if (!HasMappings)
        {
            // When the active-view scope is empty, this warning appears in addition to the one
            // from ApplyRoomScope.
            TaskDialog.Show("Предупреждение",
                "Выборка помещений для создания полов пуста. Скорее всего в настройках установлена другая стадия, чем та, в которой находятся помещения.");
        }
    }

    /// <summary>
    /// Run stays disabled until there is at least one mapping and at least one floor type.
    /// </summary>
    private bool CanRun() => HasMappings && FloorTypes.Any();

    private void Run()
    {
        var progressModel = new OperationProgressViewModel
        {
            WindowTitle = "Создание полов",
            Message = "Идет создание геометрии полов по выбранным помещениям и типам отделки.",
            StageText = "Подготовка",
            StatusText = "Сбор исходных данных",
            Progress = 0,
            ProgressMax = System.Math.Max(MainClasses.collectorOfRooms.Count(), 1),
            ProgressText = $"0 / {System.Math.Max(MainClasses.collectorOfRooms.Count(), 1)}",
            CanCancel = false
        };

        var progressWindow = new OperationProgressWindow(progressModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
        progressWindow.Show();

        try
        {
            var actions = new MainActions();
            // All floor creation happens in MainActions.CreateFloors, which reports into
            // progressModel and returns the text shown to the user.
            var result = actions.CreateFloors(_commandData, progressModel);
            progressModel.Progress = progressModel.ProgressMax;
            progressModel.ProgressText = $"{progressModel.Progress} / {progressModel.ProgressMax}";
            progressModel.StageText = "Завершение";
            progressModel.StatusText = "Готово";
            TaskDialog.Show("Создание полов", result);
            // The dialog closes as accepted only on success; after an exception the message is
            // shown and the dialog stays open.
            CloseWindow?.Invoke(true);
        }
        catch (System.Exception ex)
        {
            TaskDialog.Show("Создание полов", ex.Message);
        }
        finally
        {
            // The progress window closes in every case, after the modal result or error dialog has
            // been dismissed.
            progressWindow.Close();
        }
    }

    private void Cancel()
    {
        CloseWindow?.Invoke(false);
    }
}
