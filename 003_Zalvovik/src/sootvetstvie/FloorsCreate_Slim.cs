/*
 * Drives the floor creation command in three steps: a service prepares and filters rooms, a result
 * object carries what it found, and a view model backs the dialog. The service publishes the
 * document and the current room set through static MainClasses members: collectorOfRooms holds the
 * scoped rooms and FinishsAndFloors the rebuilt mapping list. The view model reads that shared
 * list directly instead of the service's return values. Prepare must run before the view model is
 * built, because the constructor takes FinishsAndFloors as Prepare left it. Run then calls
 * MainActions.CreateFloors and sizes its progress by the shared room set.
 */
using drafting;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;

using Core;
using Core.Mvvm;
using Core.Progress;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using Zalvovik;



namespace sootvetstvie
{
    /// <summary>
    /// Construct it first, because the constructor sets MainClasses.Document before any other
    /// MainClasses call made here.
    /// </summary>
    public class FloorsCreateCommandService
    {
        private readonly Autodesk.Revit.UI.UIApplication _uiapp;
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly Autodesk.Revit.DB.Document _doc;

        public FloorsCreateCommandService(Autodesk.Revit.UI.ExternalCommandData commandData)
        {
            _uiapp = commandData.Application;
            _uidoc = _uiapp.ActiveUIDocument;
            _doc = _uidoc.Document;
            MainClasses.Document = _doc;
        }

        /// <summary>
        /// Returns Cancelled when there is no room with nonzero area, or when tnMode is on and
        /// FloorsInfos is empty. Otherwise it captures the levels, the floor types and whether the
        /// selection holds rooms, then fills the mappings for all rooms.
        /// </summary>
        public FloorsCreatePreparationResult Prepare()
        {
            var allRooms = GetAllRooms();
            if (!allRooms.Any())
            {
                Autodesk.Revit.UI.TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
                return FloorsCreatePreparationResult.Stop(Autodesk.Revit.UI.Result.Cancelled);
            }

            // In tnMode, having no eligible floor types stops the command after showing the
            // dialog.
            if (Settings.Default.tnMode && !MainClasses.FloorsInfos.Any())
            {
                var d = new Autodesk.Revit.UI.TaskDialog("Внимание");
                d.MainContent = "Вы работаете с подпиской ПРИМЕР. В этом режиме вы можете создавать только полы с использованием материалов ПРИМЕРСТРОЙ. На данный момент в проекте нет типов полов, использующие эти материалы. Скачайте <a href=\"https://catalog.example/bim/stroitelnye-sistemy/katalog-sistem-revit/\">материалы</a> с сайта ПРИМЕРСТРОЙ и задействуйте их в своем проекте.";
                d.Show();
                return FloorsCreatePreparationResult.Stop(Autodesk.Revit.UI.Result.Cancelled);
            }

            // True when the current selection contains at least one room of any area; the dialog
            // can use it to enable the selected-rooms option.
            bool hasSelectedRooms = GetSelectedRooms().Any();
            var result = FloorsCreatePreparationResult.Success(
                MainClasses.Levels,
                MainClasses.FloorsInfos,
                hasSelectedRooms);

            // Its return value is unused: the view model constructor reads
            // MainClasses.FinishsAndFloors, which this call rebuilt.
            ApplyRoomScope(RoomSelectionScope.AllRooms, null);
            return result;
        }

        /// <summary>
        /// Replaces the shared collectorOfRooms for the scope, rebuilds FinishsAndFloors and
        /// returns that shared list. The collectors are lazy queries, so Any and Count re-run them
        /// against the document. ActiveView and SelectedRooms don't filter by area, RoomsOnLevel
        /// keeps Area &gt; 0, and the default keeps Area != 0.
        /// </summary>
        public IList<FinishAndFloor> ApplyRoomScope(RoomSelectionScope scope, Level selectedLevel)
        {
            switch (scope)
            {
                case RoomSelectionScope.ActiveView:
                    MainClasses.collectorOfRooms = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                    break;
                case RoomSelectionScope.SelectedRooms:
                    // Only the selected elements that are in the Rooms category survive the
                    // filter.
                    var selection = _uidoc.Selection.GetElementIds();
                    MainClasses.collectorOfRooms = new FilteredElementCollector(_doc, selection)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                    break;
                case RoomSelectionScope.RoomsOnLevel:
                    // With no level chosen the scope is empty, and RefreshMappings then shows its
                    // warning.
                    if (selectedLevel == null)
                    {
                        MainClasses.collectorOfRooms = Enumerable.Empty<Room>();
                        break;
                    }
                    var filter = new ElementLevelFilter(selectedLevel.Id);
                    MainClasses.collectorOfRooms = new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WherePasses(filter)
                        .Cast<Room>()
                        .Where(o => o.Area > 0);
                    break;
                default:
                    MainClasses.collectorOfRooms = GetAllRooms();
                    break;
            }

            // Only the active-view scope warns here; emptiness in other scopes is reported by the
            // view model's RefreshMappings.
            if (!MainClasses.collectorOfRooms.Any() && scope == RoomSelectionScope.ActiveView)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Предупреждение!", "На активном виде не обнаружено помещений. \nНечего обрабатывать.");
            }

            MainClasses.InitializeFinishsAndFloors();
            return MainClasses.FinishsAndFloors;
        }

        /// <summary>
        /// Drops rooms whose area is zero.
        /// </summary>
        private IEnumerable<Room> GetAllRooms()
        {
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(t => t.Area != 0);
        }

        private IEnumerable<Room> GetSelectedRooms()
        {
            var selection = _uidoc.Selection.GetElementIds();
            // An empty selection returns an empty set without building a collector over an empty
            // id collection.
            if (!selection.Any())
            {
                return Enumerable.Empty<Room>();
            }

            return new FilteredElementCollector(_doc, selection)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>();
        }
    }



    /// <summary>
    /// Immutable outcome of Prepare. Stop leaves Levels and FloorTypes null and HasSelectedRooms
    /// false; the view model swaps the nulls for empty lists.
    /// </summary>
    public sealed class FloorsCreatePreparationResult
    {
        private FloorsCreatePreparationResult(Autodesk.Revit.UI.Result result, IList<Level> levels, IList<FloorsInfo> floorTypes, bool hasSelectedRooms)
        {
            Result = result;
            Levels = levels;
            FloorTypes = floorTypes;
            HasSelectedRooms = hasSelectedRooms;
        }

        public Autodesk.Revit.UI.Result Result { get; }
        public IList<Level> Levels { get; }
        public IList<FloorsInfo> FloorTypes { get; }
        public bool HasSelectedRooms { get; }

        public static FloorsCreatePreparationResult Success(IList<Level> levels, IList<FloorsInfo> floorTypes, bool hasSelectedRooms)
        {
            return new FloorsCreatePreparationResult(Autodesk.Revit.UI.Result.Succeeded, levels, floorTypes, hasSelectedRooms);
        }

        public static FloorsCreatePreparationResult Stop(Autodesk.Revit.UI.Result result)
        {
            return new FloorsCreatePreparationResult(result, null, null, false);
        }
    }



    /// <summary>
    /// Four boolean scope properties share one enum field, so exactly one of them reads true.
    /// Changing the scope, or the level while the level scope is active, refreshes the mappings
    /// through the service. RunCommand needs both mappings and floor types.
    /// </summary>
    public class FloorsCreateViewModel : ObservableObject
    {
        private readonly Autodesk.Revit.UI.ExternalCommandData _commandData;
        private readonly FloorsCreateCommandService _service;
        private RoomSelectionScope _selectedScope;
        private Level _selectedLevel;
        private BindingList<FinishAndFloor> _finishMappings;

        public FloorsCreateViewModel(Autodesk.Revit.UI.ExternalCommandData commandData, FloorsCreateCommandService service, FloorsCreatePreparationResult preparationResult)
        {
            _commandData = commandData;
            _service = service;
            Levels = preparationResult.Levels ?? new List<Level>();
            FloorTypes = preparationResult.FloorTypes ?? new List<FloorsInfo>();
            HasSelectedRooms = preparationResult.HasSelectedRooms;
            // Null when the project has no levels.
            _selectedLevel = Levels.FirstOrDefault();
            _selectedScope = RoomSelectionScope.AllRooms;
            // Starts from the list Prepare built for all rooms; the constructor triggers no
            // refresh.
            _finishMappings = MainClasses.FinishsAndFloors;
            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel, null);
        }

        public Action<bool> CloseWindow { get; set; }
        public IList<Level> Levels { get; }
        public IList<FloorsInfo> FloorTypes { get; }
        public bool HasSelectedRooms { get; }

        /// <summary>
        /// The setter also raises HasMappings because it is derived from this list. It raises both
        /// even when the same shared list object is assigned again, so bindings re-read it.
        /// </summary>
        public BindingList<FinishAndFloor> FinishMappings
        {
            get => _finishMappings;
            private set
            {
                _finishMappings = value;
                OnPropertyChanged(nameof(FinishMappings));
                OnPropertyChanged(nameof(HasMappings));
            }
        }

        public bool HasMappings => FinishMappings != null && FinishMappings.Count > 0;

        public Level SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                _selectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                // Outside the level scope the level is only stored and applies when that scope is
                // chosen.
                if (UseRoomsOnLevel)
                {
                    RefreshMappings();
                }
            }
        }

        public bool UseAllRooms
        {
            get => _selectedScope == RoomSelectionScope.AllRooms;
            // A false value is ignored, so unchecking one radio option changes nothing; the option
            // set to true picks the scope.
            set
            {
                if (value)
                {
                    SetScope(RoomSelectionScope.AllRooms);
                }
            }
        }

        public bool UseActiveView
        {
            get => _selectedScope == RoomSelectionScope.ActiveView;
            set
            {
                if (value)
                {
                    SetScope(RoomSelectionScope.ActiveView);
                }
            }
        }

        public bool UseSelectedRooms
        {
            get => _selectedScope == RoomSelectionScope.SelectedRooms;
            set
            {
                if (value)
                {
                    SetScope(RoomSelectionScope.SelectedRooms);
                }
            }
        }

        public bool UseRoomsOnLevel
        {
            get => _selectedScope == RoomSelectionScope.RoomsOnLevel;
            set
            {
                if (value)
                {
                    SetScope(RoomSelectionScope.RoomsOnLevel);
                }
            }
        }

        public bool CanSelectLevel => UseRoomsOnLevel;

        public ICommand RunCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Raises all five dependent properties. Example: going from AllRooms to ActiveView turns
        /// UseAllRooms false, UseActiveView true and CanSelectLevel false, and then the mappings
        /// are refreshed.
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
            // The returned list is ignored; FinishMappings is taken from the shared static, which
            // holds the same rebuilt list.
            _service.ApplyRoomScope(_selectedScope, SelectedLevel);
            FinishMappings = MainClasses.FinishsAndFloors;

            // Warns on every empty refresh, for example when the level scope is picked for a level
            // with no rooms.
            if (!HasMappings)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Предупреждение", "Выборка помещений для создания полов пуста. Скорее всего в настройках установлена другая стадия, чем та, в которой находятся помещения.");
            }
        }

        private bool CanRun()
        {
            // Both are needed: mappings to work from and at least one floor type to create.
            return HasMappings && FloorTypes.Any();
        }

        /// <summary>
        /// Opens a modeless progress window owned by Revit and runs CreateFloors on the calling
        /// thread. On success it shows the returned message and closes the dialog as accepted. On
        /// an exception it shows the message and leaves the dialog open. The progress window is
        /// closed either way.
        /// </summary>
        private void Run()
        {
            var progress = new OperationProgressViewModel
            {
                WindowTitle = "Создание полов",
                Message = "Идет создание геометрии полов по выбранным помещениям и типам отделки.",
                StageText = "Подготовка",
                StatusText = "Сбор исходных данных",
                Progress = 0,
                ProgressMax = Math.Max(MainClasses.collectorOfRooms.Count(), 1),
                ProgressText = "0 / " + Math.Max(MainClasses.collectorOfRooms.Count(), 1).ToString(),
                CanCancel = false
            };
            var progressWindow = new OperationProgressWindow(progress, RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                var mainActions = new MainActions();
                // CreateFloors gets the progress model so it can report stages; its string result
                // is shown to the user.
                var result = mainActions.CreateFloors(_commandData, progress);
                // The bar is set to full at the end, whatever CreateFloors last reported.
                progress.Progress = progress.ProgressMax;
                progress.ProgressText = progress.Progress.ToString() + " / " + progress.ProgressMax.ToString();
                progress.StageText = "Завершение";
                progress.StatusText = "Готово";
                Autodesk.Revit.UI.TaskDialog.Show("Создание полов", result);
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Создание полов", ex.Message);
            }
            finally
            {
                progressWindow.Close();
            }
        }

        private void Cancel()
        {
            // Closes with false; nothing in the document is changed here.
            CloseWindow?.Invoke(false);
        }
    }
}
