/*
 * Backs the dialog that chooses which rooms to count and whether to build a schedule, then runs
 * the count. All state lives in one shared settings object. Each mode or level change writes the
 * matching room list into those settings, recomputes the per-room list and refreshes the displayed
 * count. Start shows a non-cancellable progress window and runs the calculation and the optional
 * schedule. It then asks the owning window to close with true. The progress window is closed in a
 * finally block, but if a step throws, CloseWindow is not invoked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Core.Progress;
using Application = System.Windows.Application;

namespace Zalvovik.Finish_Plintus
{
    public class PlintusViewModel : ObservableObject
    {
        /// <summary>
        /// Shared with the calculation code; this class reads and writes Rooms, SelectedLevel,
        /// RoomsCount and CreateSchedule on it.
        /// </summary>
        private readonly plintus.PlintusMainSettings _settings;
        private RoomSelectionMode _selectionMode;
        private Level _selectedLevel;
        private bool _createSchedule;

        public PlintusViewModel(plintus.PlintusMainSettings settings)
        {
            _settings = settings;
            Levels = _settings.Levels;
            _selectedLevel = Levels.FirstOrDefault();
            // Preselected rooms make SelectedRooms the starting mode; otherwise it is AllRooms, so
            // the dialog never opens in ActiveView or RoomsOnLevel mode.
            _selectionMode = _settings.AnySelected ? RoomSelectionMode.SelectedRooms : RoomSelectionMode.AllRooms;
            _createSchedule = _settings.CreateSchedule;
            // Runs before the commands are created so Rooms and the count are filled before
            // CanStart is first evaluated.
            ApplySelectionMode();

            StartCommand = new RelayCommand(Start, CanStart);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Assigned by the hosting window: true means accepted, false means cancelled;
        /// null-conditional calls make it a no-op when no window is attached.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }
        public BindingList<plintus.PlintusCalculateSettings> MainList => _settings.MainList;
        public IList<Level> Levels { get; }
        public bool AnySelected => _settings.AnySelected;
        /// <summary>
        /// Shows "0" until ApplySelectionMode has stored a count.
        /// </summary>
        public string RoomsCountText => _settings.RoomsCount ?? "0";
        /// <summary>
        /// These four flags act like radio buttons: only a true value switches the mode, and a
        /// false value is ignored because clearing one button always comes with setting another.
        /// </summary>
        public bool UseAllRooms
        {
            get => _selectionMode == RoomSelectionMode.AllRooms;
            set
            {
                if (value) SetSelectionMode(RoomSelectionMode.AllRooms);
            }
        }
        public bool UseActiveView
        {
            get => _selectionMode == RoomSelectionMode.ActiveView;
            set
            {
                if (value) SetSelectionMode(RoomSelectionMode.ActiveView);
            }
        }
        public bool UseSelectedRooms
        {
            get => _selectionMode == RoomSelectionMode.SelectedRooms;
            set
            {
                if (value) SetSelectionMode(RoomSelectionMode.SelectedRooms);
            }
        }
        public bool UseRoomsOnLevel
        {
            get => _selectionMode == RoomSelectionMode.RoomsOnLevel;
            set
            {
                if (value) SetSelectionMode(RoomSelectionMode.RoomsOnLevel);
            }
        }
        public Level SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                _selectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                // In other modes the level is only remembered; it takes effect when RoomsOnLevel
                // is chosen later.
                if (UseRoomsOnLevel) ApplySelectionMode();
            }
        }
        public bool CanSelectLevel => UseRoomsOnLevel;
        public bool CreateSchedule
        {
            get => _createSchedule;
            set
            {
                _createSchedule = value;
                _settings.CreateSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
            }
        }
        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// One mode change flips two flags and may toggle CanSelectLevel, so all of them are
        /// re-announced before the room list is rebuilt.
        /// </summary>
        private void SetSelectionMode(RoomSelectionMode mode)
        {
            _selectionMode = mode;
            OnPropertyChanged(nameof(UseAllRooms));
            OnPropertyChanged(nameof(UseActiveView));
            OnPropertyChanged(nameof(UseSelectedRooms));
            OnPropertyChanged(nameof(UseRoomsOnLevel));
            OnPropertyChanged(nameof(CanSelectLevel));
            ApplySelectionMode();
        }

        private void ApplySelectionMode()
        {
            switch (_selectionMode)
            {
                case RoomSelectionMode.ActiveView:
                    _settings.Rooms = _settings.RoomsOnActiveViewList;
                    break;
                case RoomSelectionMode.SelectedRooms:
                    _settings.Rooms = _settings.SelectedRoomsList;
                    break;
                case RoomSelectionMode.RoomsOnLevel:
                    // The settings store a level index, not a Level. IndexOf returns -1 for a null
                    // or unknown level, which is clamped to 0, so with no levels, null gives -1
                    // and then index 0.
                    _settings.SelectedLevel = Math.Max(Levels.IndexOf(SelectedLevel), 0);
                    _settings.Rooms = _settings.RoomsOnCertainLevelList;
                    break;
                default:
                    _settings.Rooms = _settings.AllRoomsList;
                    break;
            }
            // Must run after Rooms is assigned, because it rebuilds the per-room list from the new
            // rooms; MainList is re-announced so the grid shows the rebuilt list.
            _settings.PlintusCalculateSettings();
            _settings.RoomsCount = _settings.Rooms.Count.ToString();
            OnPropertyChanged(nameof(RoomsCountText));
            OnPropertyChanged(nameof(MainList));
        }

        private bool CanStart()
        {
            return _settings.Rooms != null && _settings.Rooms.Count > 0;
        }

        private void Start()
        {
            // Repeats the CanStart test so a direct call with no rooms shows a message instead of
            // running the calculation.
            if (_settings.Rooms == null || _settings.Rooms.Count == 0)
            {
                TaskDialog.Show("Подсчет плинтусов", "Количество помещений для подсчета плинтуса равно 0. Выберите другие помещения.");
                return;
            }
            var progress = new OperationProgressViewModel
            {
                WindowTitle = "Подсчет плинтусов",
                Message = "Идет расчет длины плинтуса и количества соединительных элементов.",
                StageText = "Подготовка",
                StatusText = "Сбор исходных данных",
                Progress = 0,
                ProgressMax = Math.Max(_settings.Rooms.Count, 1),
                ProgressText = "0 / " + Math.Max(_settings.Rooms.Count, 1),
                CanCancel = false
            };
            // Owned by the Revit main window and shown non-modally, so the calculation below runs
            // while it stays visible.
            var progressWindow = new OperationProgressWindow(progress, global::Core.RevitWindowHandleHelper.GetMainWindowHandle(_settings.UIApp));
            progressWindow.Show();
            try
            {
                var actions = new plintus.PlintusActions();
                actions.Start(_settings, progress);
                if (CreateSchedule)
                {
                    progress.StageText = "Создание спецификации";
                    progress.StatusText = "Формирование спецификации плинтусов";
                    actions.CreateSchedulePlintus(_settings);
                }
                // Closes the dialog with an accepted result before the finally block closes the
                // progress window.
                CloseWindow?.Invoke(true);
            }
            finally
            {
                progressWindow.Close();
            }
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// AllRooms is first, so it is the default value and is handled by the switch's default
        /// branch.
        /// </summary>
        private enum RoomSelectionMode
        {
            AllRooms,
            ActiveView,
            SelectedRooms,
            RoomsOnLevel
        }
    }
}
