/*
 * Drives the ceiling creation dialog: the user picks which rooms to use and how ceiling height is
 * set, and the view model keeps a list of finish-to-ceiling-type mappings in step with that room
 * choice. Each change of selection mode, and each change of level while rooms-on-level is active,
 * asks CeilingCreatorService for the rooms again and rebuilds the mappings, carrying over choices
 * already made for the same finish name. Start fetches the rooms once more, rebuilds the mappings
 * with warnings, runs CreateCeilings under a progress window and reports elapsed time and errors.
 * The window learns the outcome through the CloseWindow delegate: true after creation, false on
 * cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using System.Windows.Input;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingCreatorViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly CeilingCreatorService _service;
        private readonly CeilingCreatorPreparation _preparation;

        /// <summary>
        /// Current room source; each Use* property reads true only when this field holds its own
        /// value.
        /// </summary>
        private CeilingRoomSelectionMode _selectionMode;
        private CeilingHeightMode _heightMode;
        private Level _selectedLevel;
        private int _ceilingHeightMillimeters;
        /// <summary>
        /// Room count from the most recent RefreshMappings call; CanStart and RoomsCountText read
        /// it.
        /// </summary>
        private int _roomsCount;

        public CeilingCreatorViewModel(
            ExternalCommandData commandData,
            CeilingCreatorService service,
            CeilingCreatorPreparation preparation)
        {
            _commandData = commandData;
            _service = service;
            _preparation = preparation;

            Levels = new ObservableCollection<Level>(preparation.Levels);
            CeilingTypes = new ObservableCollection<CeilingTypeOption>(preparation.CeilingTypes);
            Mappings = new ObservableCollection<CeilingFinishMapping>();

            // Null when the preparation supplies no levels.
            _selectedLevel = Levels.FirstOrDefault();
            _selectionMode = preparation.InitialSelectionMode;
            _heightMode = preparation.InitialHeightMode;
            _ceilingHeightMillimeters = preparation.InitialHeightMillimeters;

            StartCommand = new RelayCommand(Start, CanStart);
            CancelCommand = new RelayCommand(Cancel);

            // Builds the first mapping list without warning dialogs, so rooms with no finish value
            // raise no message when the window opens.
            RefreshMappings(false);
        }

        public Action<bool> CloseWindow { get; set; }

        public ObservableCollection<Level> Levels { get; }

        public ObservableCollection<CeilingTypeOption> CeilingTypes { get; }

        public ObservableCollection<CeilingFinishMapping> Mappings { get; }

        public bool HasSelectedRooms => _preparation.HasSelectedRooms;

        public string RoomsCountText => _roomsCount.ToString();

        /// <summary>
        /// Radio-button pattern: the binding writes false to the option being deselected, which is
        /// ignored, and true to the new one, which switches the mode and raises change
        /// notifications for all four options.
        /// </summary>
        public bool UseAllRooms
        {
            get => _selectionMode == CeilingRoomSelectionMode.AllRooms;
            set
            {
                if (!value)
                    return;
                SetSelectionMode(CeilingRoomSelectionMode.AllRooms);
            }
        }

        public bool UseActiveView
        {
            get => _selectionMode == CeilingRoomSelectionMode.ActiveView;
            set
            {
                if (!value)
                    return;
                SetSelectionMode(CeilingRoomSelectionMode.ActiveView);
            }
        }

        public bool UseSelectedRooms
        {
            get => _selectionMode == CeilingRoomSelectionMode.SelectedRooms;
            set
            {
                if (!value)
                    return;
                SetSelectionMode(CeilingRoomSelectionMode.SelectedRooms);
            }
        }

        public bool UseRoomsOnLevel
        {
            get => _selectionMode == CeilingRoomSelectionMode.RoomsOnLevel;
            set
            {
                if (!value)
                    return;
                SetSelectionMode(CeilingRoomSelectionMode.RoomsOnLevel);
            }
        }

        public Level SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                _selectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                // A level change reloads rooms only in rooms-on-level mode; in other modes the
                // level is stored and used the next time that mode is picked.
                if (UseRoomsOnLevel)
                {
                    RefreshMappings(false);
                }
            }
        }

        public bool CanSelectLevel => UseRoomsOnLevel;

        public bool UseHighestPoint
        {
            get => _heightMode == CeilingHeightMode.RoomHighestPoint;
            set
            {
                if (!value)
                    return;
                SetHeightMode(CeilingHeightMode.RoomHighestPoint);
            }
        }

        public bool UseFixedHeight
        {
            get => _heightMode == CeilingHeightMode.FixedHeight;
            set
            {
                if (!value)
                    return;
                SetHeightMode(CeilingHeightMode.FixedHeight);
            }
        }

        public bool CanEditHeight => UseFixedHeight;

        public int CeilingHeightMillimeters
        {
            get => _ceilingHeightMillimeters;
            set
            {
                // Negative input is clamped, so -50 becomes 0; the change notification is raised
                // even when the value did not change.
                _ceilingHeightMillimeters = System.Math.Max(value, 0);
                OnPropertyChanged(nameof(CeilingHeightMillimeters));
            }
        }

        public ICommand StartCommand { get; }

        public ICommand CancelCommand { get; }

        private void SetSelectionMode(CeilingRoomSelectionMode mode)
        {
            _selectionMode = mode;
            OnPropertyChanged(nameof(UseAllRooms));
            OnPropertyChanged(nameof(UseActiveView));
            OnPropertyChanged(nameof(UseSelectedRooms));
            OnPropertyChanged(nameof(UseRoomsOnLevel));
            OnPropertyChanged(nameof(CanSelectLevel));
            RefreshMappings(false);
        }

        private void SetHeightMode(CeilingHeightMode mode)
        {
            _heightMode = mode;
            OnPropertyChanged(nameof(UseHighestPoint));
            OnPropertyChanged(nameof(UseFixedHeight));
            OnPropertyChanged(nameof(CanEditHeight));
        }

        /// <summary>
        /// Snapshots the user's current choices, asks the service for rooms and fresh mappings,
        /// then copies the saved type and boundary flag onto any new mapping with the same finish
        /// name. For example, if "Plaster" was set to type A and the new room set still has
        /// Plaster, it keeps type A. A finish missing from the new set loses its choice, and a
        /// newly appearing finish keeps what BuildMappings gave it.
        /// </summary>
        private void RefreshMappings(bool showWarnings)
        {
            // Keys use ordinal comparison, so "plaster" and "Plaster" are different finishes; when
            // several mappings share a name, the first one's choices win.
            var selectedTypeByFinishName = Mappings
                .Where(mapping => !string.IsNullOrWhiteSpace(mapping.FinishName))
                .GroupBy(mapping => mapping.FinishName, System.StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        CeilingFinishMapping first = group.First();
                        return new PreservedCeilingMapping(first.SelectedCeilingType, first.CreateBoundary);
                    },
                    System.StringComparer.Ordinal);

            var rooms = _service.GetRooms(_selectionMode, SelectedLevel);
            CeilingMappingResult result = _service.BuildMappings(rooms, CeilingTypes);

            Mappings.Clear();
            foreach (CeilingFinishMapping mapping in result.Mappings)
            {
                if (selectedTypeByFinishName.TryGetValue(mapping.FinishName, out PreservedCeilingMapping preserved))
                {
                    mapping.SelectedCeilingType = preserved.SelectedCeilingType;
                    mapping.CreateBoundary = preserved.CreateBoundary;
                }

                Mappings.Add(mapping);
            }

            _roomsCount = rooms.Count;
            OnPropertyChanged(nameof(RoomsCountText));

            // Warnings appear only when called from Start, listing the rooms whose ceiling finish
            // is not set.
            if (showWarnings && result.RoomsWithoutFinish.Any())
            {
                TaskDialog.Show(
                    "Внимание!",
                    "Для помещений:\n" +
                    string.Join(", ", result.RoomsWithoutFinish) +
                    "\nне определена отделка потолка. Уточните значение этого параметра.");
            }
        }

        /// <summary>
        /// Starting needs at least one room, one mapping and one ceiling type, all as of the last
        /// refresh.
        /// </summary>
        private bool CanStart()
        {
            return _roomsCount > 0 && Mappings.Count > 0 && CeilingTypes.Count > 0;
        }

        private void Start()
        {
            // Rooms are fetched again rather than reused from the last refresh. An empty result
            // stops here with a message and leaves the dialog open.
            var rooms = _service.GetRooms(_selectionMode, SelectedLevel);
            if (rooms.Count == 0)
            {
                TaskDialog.Show("Создание потолков", "Выборка помещений для создания потолков пуста. Проверьте режим выбора и стадию помещений.");
                return;
            }

            // Rebuilding here also updates the room count and shows the missing-finish warning
            // before work starts; user choices survive through the finish-name snapshot.
            RefreshMappings(true);
            // With 12 rooms the bar runs from 0 to 12 and starts as "0 / 12".
            var progress = new OperationProgressViewModel
            {
                WindowTitle = "Создание потолков",
                Message = "Идет создание потолков по отделке помещений.",
                StageText = "Подготовка",
                StatusText = "Сбор выбранных настроек",
                Progress = 0,
                ProgressMax = System.Math.Max(rooms.Count, 1),
                ProgressText = "0 / " + System.Math.Max(rooms.Count, 1),
                CanCancel = false
            };
            var progressWindow = new OperationProgressWindow(
                progress,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            // The finally block closes the progress window even if CreateCeilings throws. In that
            // case no result is shown, CloseWindow is not called, and the exception leaves this
            // method.
            try
            {
                CeilingCreationResult result = _service.CreateCeilings(
                    new CeilingCreationOptions
                    {
                        Rooms = rooms,
                        Mappings = Mappings.ToList(),
                        HeightMode = _heightMode,
                        FixedHeightMillimeters = CeilingHeightMillimeters
                    },
                    progress);

                ShowResult(result);
                CloseWindow?.Invoke(true);
            }
            finally
            {
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Elapsed seconds are printed unrounded, and each error string goes on its own line below
        /// the header.
        /// </summary>
        private static void ShowResult(CeilingCreationResult result)
        {
            var message = $"Затрачено времени {result.Elapsed.TotalSeconds} с.";
            if (result.Errors.Any())
            {
                message += "\nОшибки возникли при обработке помещений:\n" +
                           string.Join("\n", result.Errors);
            }

            TaskDialog.Show("Потолки созданы", message);
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Holds the ceiling type and boundary flag copied from an old mapping so that
        /// RefreshMappings can apply them to the rebuilt ones.
        /// </summary>
        private sealed class PreservedCeilingMapping
        {
            public PreservedCeilingMapping(CeilingTypeOption selectedCeilingType, bool createBoundary)
            {
                SelectedCeilingType = selectedCeilingType;
                CreateBoundary = createBoundary;
            }

            public CeilingTypeOption SelectedCeilingType { get; }

            public bool CreateBoundary { get; }
        }
    }
}
