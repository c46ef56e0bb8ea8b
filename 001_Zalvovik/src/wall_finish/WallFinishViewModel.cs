/*
 * Drives the wall-finish dialog. It holds the options for which rooms to use and for finish wall
 * width, height, offset and height mode, and keeps the user-edited finish mappings in step with
 * those options. Each change of scope, level or width asks
 * WallFinishCommandService.BuildSelectionData for fresh rooms, wall types and mappings.
 * ApplySelectionData then merges the user's earlier type and boundary choices into the rebuilt
 * list. The size, height-mode and schedule setters also write through to the settings object. Run
 * saves the mappings and passes rooms, mappings and converted sizes to Main_Action.Create, while
 * FillWallParameters lets the user pick boundary wall types and rewrites their room parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;

namespace wall_finish
{
    public class WallFinishViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly WallFinishCommandService _service;
        /// <summary>
        /// Comes from the preparation result; the setters below mirror user edits into it, so that
        /// object ends up holding the dialog's latest values.
        /// </summary>
        private readonly WallFinishUI _settings;

        /// <summary>
        /// Backs all four Use* scope flags; only one of them reads true at a time because each
        /// compares against this single value.
        /// </summary>
        private WallRoomSelectionScope _selectedScope;
        private Level _selectedLevel;
        private decimal _wallWidth;
        private decimal _wallHeight;
        private decimal _offset;
        /// <summary>
        /// 1 selects room height, 2 plugin height and 3 custom height, matching the three
        /// Use*Height flags; it is passed unchanged to Main_Action.Create.
        /// </summary>
        private int _heightVariant;
        private bool _createSchedule;
        private bool _selectAllAsBoundary;
        private BindingList<Wall_Clases.Soot> _mappings;
        private IList<Wall_Clases.wltType> _wallTypes;
        /// <summary>
        /// Replaced on every ApplySelectionData; it is the room set used by Run, FillWallParameters
        /// and the boundary wall type scan, and CanRun needs it non-empty.
        /// </summary>
        private IList<Room> _rooms;

        public WallFinishViewModel(
            WallFinishCommandService service,
            WallFinishPreparationResult preparationResult)
        {
            _service = service;
            _commandData = preparationResult.CommandData;
            _settings = preparationResult.Settings;

            Levels = preparationResult.Levels ?? new List<Level>();
            HasSelectedRooms = preparationResult.HasSelectedRooms;

            _selectedScope = HasSelectedRooms ? WallRoomSelectionScope.SelectedRooms : WallRoomSelectionScope.AllRooms;
            // With no levels this stays null; it is passed as is to BuildSelectionData on every
            // refresh.
            _selectedLevel = Levels.FirstOrDefault();
            _wallWidth = _settings.wallWidth;
            _wallHeight = _settings.wallHeight;
            _offset = _settings.smeshenie;
            _heightVariant = _settings.variant;
            _createSchedule = _settings.createSchedule;

            // The fields above are assigned directly rather than through the setters, so no
            // refresh runs during construction. This call loads the initial rooms, types and
            // mappings, and because Mappings is still null no earlier choices are merged.
            ApplySelectionData(preparationResult.SelectionData);

            // Run and FillWallParameters share CanRun, so both stay disabled until there is at
            // least one mapping and one room.
            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel);
            FillWallParametersCommand = new RelayCommand(FillWallParameters, CanRun);
        }

        /// <summary>
        /// Set by the hosting window; true reports a finished run, false a cancel. Callers
        /// null-check it before invoking.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public IList<Level> Levels { get; }

        public bool HasSelectedRooms { get; }

        public IList<Wall_Clases.wltType> WallTypes
        {
            get => _wallTypes;
            private set
            {
                _wallTypes = value;
                OnPropertyChanged(nameof(WallTypes));
            }
        }

        public BindingList<Wall_Clases.Soot> Mappings
        {
            get => _mappings;
            private set
            {
                _mappings = value;
                OnPropertyChanged(nameof(Mappings));
                OnPropertyChanged(nameof(HasMappings));
            }
        }

        /// <summary>
        /// False both when Mappings is null and when it is empty; CanRun depends on it.
        /// </summary>
        public bool HasMappings => Mappings != null && Mappings.Count > 0;

        public Level SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                _selectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));

                // Rooms are rebuilt only in the rooms-on-level scope; in other scopes the new
                // level is just stored and reaches the service on the next refresh.
                if (UseRoomsOnLevel)
                {
                    RefreshMappings();
                }
            }
        }

        public bool UseAllRooms
        {
            get => _selectedScope == WallRoomSelectionScope.AllRooms;
            set
            {
                // Only a true assignment changes the scope. A false one, as a radio button sends
                // when another option is chosen, is ignored so it cannot clear the scope; the
                // other three scope flags follow the same rule.
                if (value)
                {
                    SetScope(WallRoomSelectionScope.AllRooms);
                }
            }
        }

        public bool UseActiveView
        {
            get => _selectedScope == WallRoomSelectionScope.ActiveView;
            set
            {
                if (value)
                {
                    SetScope(WallRoomSelectionScope.ActiveView);
                }
            }
        }

        public bool UseSelectedRooms
        {
            get => _selectedScope == WallRoomSelectionScope.SelectedRooms;
            set
            {
                if (value)
                {
                    SetScope(WallRoomSelectionScope.SelectedRooms);
                }
            }
        }

        public bool UseRoomsOnLevel
        {
            get => _selectedScope == WallRoomSelectionScope.RoomsOnLevel;
            set
            {
                if (value)
                {
                    SetScope(WallRoomSelectionScope.RoomsOnLevel);
                }
            }
        }

        /// <summary>
        /// Raised from SetScope together with the scope flags, so the level picker enables and
        /// disables as the scope changes.
        /// </summary>
        public bool CanSelectLevel => UseRoomsOnLevel;

        public decimal WallWidth
        {
            get => _wallWidth;
            set
            {
                _wallWidth = value;
                _settings.wallWidth = value;
                OnPropertyChanged(nameof(WallWidth));
                // Width is written to the settings before the refresh, so a rebuild that reads the
                // settings sees the new value; height and offset trigger no rebuild and are read
                // only in Run.
                RefreshMappings();
            }
        }

        public decimal WallHeight
        {
            get => _wallHeight;
            set
            {
                _wallHeight = value;
                _settings.wallHeight = value;
                OnPropertyChanged(nameof(WallHeight));
            }
        }

        public decimal Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                _settings.smeshenie = value;
                OnPropertyChanged(nameof(Offset));
            }
        }

        public bool UseRoomHeight
        {
            get => _heightVariant == 1;
            set
            {
                if (value)
                {
                    HeightVariant = 1;
                }
            }
        }

        public bool UsePluginHeight
        {
            get => _heightVariant == 2;
            set
            {
                if (value)
                {
                    HeightVariant = 2;
                }
            }
        }

        public bool UseCustomHeight
        {
            get => _heightVariant == 3;
            set
            {
                if (value)
                {
                    HeightVariant = 3;
                }
            }
        }

        public int HeightVariant
        {
            get => _heightVariant;
            // Private, so the view changes the mode only through the three Use*Height flags. This
            // setter raises change notices for all of them plus CanEditCustomHeight, so the radio
            // group and the custom height box stay consistent.
            private set
            {
                _heightVariant = value;
                _settings.variant = value;
                OnPropertyChanged(nameof(HeightVariant));
                OnPropertyChanged(nameof(UseRoomHeight));
                OnPropertyChanged(nameof(UsePluginHeight));
                OnPropertyChanged(nameof(UseCustomHeight));
                OnPropertyChanged(nameof(CanEditCustomHeight));
            }
        }

        public bool CanEditCustomHeight => UseCustomHeight;

        public bool CreateSchedule
        {
            get => _createSchedule;
            set
            {
                _createSchedule = value;
                _settings.createSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
            }
        }

        public bool SelectAllAsBoundary
        {
            get => _selectAllAsBoundary;
            set
            {
                _selectAllAsBoundary = value;
                OnPropertyChanged(nameof(SelectAllAsBoundary));

                if (Mappings == null)
                {
                    return;
                }

                // Changes the existing mapping objects in place.
                foreach (Wall_Clases.Soot mapping in Mappings)
                {
                    mapping.gr_border = value;
                }

                // Wrapping the same items in a new BindingList goes through the Mappings setter,
                // which raises change notices so bound views redraw the boundary values.
                Mappings = new BindingList<Wall_Clases.Soot>(Mappings.ToList());
            }
        }

        public System.Windows.Input.ICommand RunCommand { get; }

        public System.Windows.Input.ICommand CancelCommand { get; }

        public System.Windows.Input.ICommand FillWallParametersCommand { get; }

        /// <summary>
        /// Raises every scope flag because a switch flips two of them at once, then rebuilds rooms
        /// and mappings for the new scope.
        /// </summary>
        private void SetScope(WallRoomSelectionScope scope)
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
            // Passes the level even when the scope does not involve levels; the result replaces
            // rooms, wall types and mappings.
            ApplySelectionData(_service.BuildSelectionData(_selectedScope, SelectedLevel));
        }

        private void ApplySelectionData(WallFinishSelectionData selectionData)
        {
            // Must run before Mappings is overwritten below, since it reads the current list to
            // keep the user's edits.
            Dictionary<string, Wall_Clases.Soot> previousMappings = CaptureCurrentMappings();

            _rooms = selectionData.Rooms;
            WallTypes = selectionData.WallTypes;
            // ToList runs the lazy RestoreTransientSelections iterator now, so the boundary check
            // below sees the merged values.
            Mappings = new BindingList<Wall_Clases.Soot>(
                RestoreTransientSelections(selectionData.Mappings, previousMappings, selectionData.WallTypes).ToList());
            SynchronizeBoundarySelectorFromMappings();
        }

        /// <summary>
        /// Keys the current mappings by gr_tip and skips blank keys; for duplicates the last entry
        /// wins. For example, two mappings with the same gr_tip, the second with gr_border true,
        /// yield one entry holding true.
        /// </summary>
        private Dictionary<string, Wall_Clases.Soot> CaptureCurrentMappings()
        {
            if (Mappings == null)
            {
                return new Dictionary<string, Wall_Clases.Soot>();
            }

            return Mappings
                .Where(mapping => !string.IsNullOrWhiteSpace(mapping.gr_tip))
                .GroupBy(mapping => mapping.gr_tip)
                .ToDictionary(group => group.Key, group => group.Last());
        }

        /// <summary>
        /// Lazily walks the rebuilt mappings and, for each one whose gr_tip matches a captured
        /// mapping, copies the earlier choices onto the rebuilt object itself. Null, blank-keyed or
        /// unmatched mappings pass through unchanged.
        /// </summary>
        private static IEnumerable<Wall_Clases.Soot> RestoreTransientSelections(
            IEnumerable<Wall_Clases.Soot> rebuiltMappings,
            IDictionary<string, Wall_Clases.Soot> previousMappings,
            IList<Wall_Clases.wltType> availableWallTypes)
        {
            if (rebuiltMappings == null)
            {
                yield break;
            }

            foreach (Wall_Clases.Soot rebuiltMapping in rebuiltMappings)
            {
                if (rebuiltMapping == null ||
                    string.IsNullOrWhiteSpace(rebuiltMapping.gr_tip) ||
                    previousMappings == null ||
                    !previousMappings.TryGetValue(rebuiltMapping.gr_tip, out Wall_Clases.Soot previousMapping))
                {
                    yield return rebuiltMapping;
                    continue;
                }

                // The earlier wall type is restored only if it is still among the new wall types,
                // otherwise the rebuilt type stays; for a match gr_border is restored
                // unconditionally.
                if (previousMapping.wallt != null && IsWallTypeAvailable(previousMapping.wallt, availableWallTypes))
                {
                    rebuiltMapping.wallt = previousMapping.wallt;
                }

                rebuiltMapping.gr_border = previousMapping.gr_border;
                yield return rebuiltMapping;
            }
        }

        /// <summary>
        /// Matches on the value Utils.GetValueOfID gives for each id, not on object identity, so a
        /// WallType from an earlier build still matches the same type in the new list; null inputs
        /// and null list entries never match.
        /// </summary>
        private static bool IsWallTypeAvailable(WallType wallType, IEnumerable<Wall_Clases.wltType> availableWallTypes)
        {
            if (wallType == null || availableWallTypes == null)
            {
                return false;
            }

            int wallTypeId = Utils.GetValueOfID(wallType.Id);
            return availableWallTypes
                .Where(item => item?.WallType != null)
                .Any(item => Utils.GetValueOfID(item.WallType.Id) == wallTypeId);
        }

        /// <summary>
        /// True only when the list is non-empty and every gr_border is set. The field is written
        /// directly because the SelectAllAsBoundary setter would push the value back onto every
        /// mapping and overwrite mixed choices.
        /// </summary>
        private void SynchronizeBoundarySelectorFromMappings()
        {
            bool allAreBoundaries = Mappings != null &&
                                    Mappings.Count > 0 &&
                                    Mappings.All(mapping => mapping.gr_border);

            if (_selectAllAsBoundary == allAreBoundaries)
            {
                return;
            }

            _selectAllAsBoundary = allAreBoundaries;
            OnPropertyChanged(nameof(SelectAllAsBoundary));
        }

        private bool CanRun()
        {
            return HasMappings && _rooms != null && _rooms.Any();
        }

        private void Run()
        {
            // Called before creation, so the mappings are saved even if creation later throws.
            _service.SaveMappings(Mappings);

            // The progress maximum is the room count, floored at 1 so an empty room list still
            // gives a valid range; Main_Action.Create receives this view model to advance it.
            var progressViewModel = new OperationProgressViewModel
            {
                WindowTitle = "Отделочные стены",
                Message = "Идет создание отделочных слоев стен по выбранным помещениям.",
                StageText = "Подготовка",
                StatusText = "Сбор исходных данных",
                Progress = 0,
                ProgressMax = Math.Max(_rooms.Count, 1),
                ProgressText = "0 / " + Math.Max(_rooms.Count, 1),
                CanCancel = false
            };

            var progressWindow = new OperationProgressWindow(progressViewModel, RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                // Dialog values are in millimetres and Revit works in feet, so both are divided by
                // 304.8; for example a height of 3000 mm becomes about 9.84 ft.
                var offset = (double)Offset / 304.79999999999995;
                var height = (double)WallHeight / 304.79999999999995;

                new Main_Action().Create(
                    _rooms,
                    Mappings.ToList(),
                    _commandData.Application,
                    height,
                    offset,
                    HeightVariant,
                    progressViewModel);

                if (CreateSchedule)
                {
                    progressViewModel.StageText = "Создание спецификации";
                    progressViewModel.StatusText = "Формирование спецификации отделочных стен";
                    new Wall_CreateSchedule().CreateWallSchedule(_commandData);
                }

                // The dialog closes as accepted only after creation and the optional schedule both
                // succeed. On an exception the message is shown and the dialog stays open, and
                // finally closes the progress window in both cases.
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Отделочные стены", ex.Message);
            }
            finally
            {
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Lists the boundary wall types of the current rooms, lets the user tick them, asks for
        /// confirmation, then has Main_Action.FillWallParameters rewrite those walls and shows its
        /// summary text; each step can end early with a message or on cancel.
        /// </summary>
        private void FillWallParameters()
        {
            Document document = _commandData.Application.ActiveUIDocument.Document;
            IList<WallTypeSelectionItem> availableWallTypes = BuildBoundaryWallTypeSelectionItems(document);

            if (!availableWallTypes.Any())
            {
                TaskDialog.Show("Отделочные стены", "В выбранных помещениях не найдены стены-границы.");
                return;
            }

            var selectionWindow = new WallTypeSelectionWindow(
                availableWallTypes,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));

            // Anything but an explicit true, including closing the window, aborts.
            if (selectionWindow.ShowDialog() != true)
            {
                return;
            }

            // The picker edits the items in place, so the selection is read back from the same
            // list.
            var selectedWallTypeIds = new HashSet<ElementId>(
                availableWallTypes
                    .Where(item => item.IsSelected)
                    .Select(item => item.WallTypeId));

            if (!selectedWallTypeIds.Any())
            {
                TaskDialog.Show("Отделочные стены", "Не выбран ни один тип стены для заполнения параметров.");
                return;
            }

            var warningDialog = new TaskDialog("Предупреждение")
            {
                MainInstruction = "Заполнить параметры существующих стен?",
                MainContent = "Данная функция перезапишет параметры принадлежности к помещению у стен выбранных " +
                              "типов, являющихся границами выбранных помещений."
            };
            warningDialog.CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;

            if (warningDialog.Show() == TaskDialogResult.Cancel)
            {
                return;
            }

            string resultText = new Main_Action().FillWallParameters(document, _rooms, selectedWallTypeIds);
            TaskDialog.Show("Отделочные стены", resultText);
        }

        /// <summary>
        /// Gathers each distinct wall type used by a boundary wall of _rooms, sorted by name, and
        /// pre-ticks those that are also current finish types in WallTypes, leaving out the entry
        /// named НЕТ.
        /// </summary>
        private IList<WallTypeSelectionItem> BuildBoundaryWallTypeSelectionItems(Document document)
        {
            HashSet<ElementId> currentFinishTypeIds = new HashSet<ElementId>(
                (WallTypes ?? new List<Wall_Clases.wltType>())
                .Where(item => item.Name != "НЕТ")
                .Where(item => item.WallType != null)
                .Select(item => item.WallType.Id));
            Dictionary<ElementId, WallType> wallTypesById = new Dictionary<ElementId, WallType>();

            foreach (Room room in _rooms ?? new List<Room>())
            {
                // Null rooms, rooms without a location and rooms of zero area are skipped before
                // their boundaries are requested.
                if (room == null || room.Location == null || room.Area.Equals(0))
                {
                    continue;
                }

                IList<IList<BoundarySegment>> boundSegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
                if (boundSegments == null)
                {
                    continue;
                }

                foreach (IList<BoundarySegment> boundSegmentList in boundSegments)
                {
                    foreach (BoundarySegment bs in boundSegmentList)
                    {
                        // Segments whose element is missing or is not a wall are skipped.
                        if (!(document.GetElement(bs.ElementId) is Wall wall) || wall.WallType == null)
                        {
                            continue;
                        }

                        // Keyed by type id, so each type appears once however many walls or rooms
                        // use it.
                        if (wallTypesById.ContainsKey(wall.WallType.Id))
                        {
                            continue;
                        }

                        wallTypesById.Add(wall.WallType.Id, wall.WallType);
                    }
                }
            }

            IList<WallTypeSelectionItem> items = wallTypesById.Values
                .OrderBy(wallType => wallType.Name)
                .Select(wallType => new WallTypeSelectionItem(
                    wallType,
                    currentFinishTypeIds.Contains(wallType.Id)))
                .ToList();

            return items;
        }

        private void Cancel()
        {
            // The window turns this into a false DialogResult.
            CloseWindow?.Invoke(false);
        }
    }
}
