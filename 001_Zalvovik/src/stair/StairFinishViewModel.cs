/*
 * Backs the stair finish dialog: it holds the scope (selected stairs, active view, one level or
 * whole project), the element type and on/off switch for each finish kind, and the riser finish
 * parameters, all seeded from a StairFinishPreparation. The constructor picks the first item of
 * each list, then RestoreSettings overlays the persisted choices and downgrades scopes that aren't
 * available. Run saves the settings, shows a modeless progress window, packs everything into
 * StairFinishOptions for StairFinishService.CreateFinish, reports the counts and closes the dialog
 * with true. Cancel saves and closes with false, both through the CloseWindow callback that the
 * owning window supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Core.Progress;

namespace stair
{
    public class StairFinishViewModel : ObservableObject
    {
        private readonly StairFinishService _service;
        private readonly ExternalCommandData _commandData;
        /// <summary>
        /// Backs the four Use* radio properties. After construction it changes only through
        /// SetSelectionMode.
        /// </summary>
        private StairFinishSelectionMode _selectionMode;
        private Level _selectedLevel;
        private WallType _selectedWallType;
        private FloorType _selectedFloorType;
        private CeilingType _selectedCeilingType;
        /// <summary>
        /// RestoreSettings overwrites these initial values with the saved toggles, so the saved
        /// settings decide what the user first sees.
        /// </summary>
        private bool _createTopFloors = true;
        private bool _createSideWalls = true;
        private bool _createBottomCeilings;
        private bool _createRiserFinishes = true;
        private bool _createSchedules = true;
        /// <summary>
        /// RestoreSettings repeats this literal as the fallback for a blank saved name, so change
        /// both together.
        /// </summary>
        private string _riserFinishTypeName = "Отделка подступенков";
        /// <summary>
        /// Also the fallback for a blank saved composition. The field below repeats the same text
        /// instead of using this constant.
        /// </summary>
        private const string DefaultRiserFloorComposition = "1. Керамогранитная плитка - 10 мм.\r\n2. Плиточный клей - 5 мм.";
        private string _riserFloorComposition = "1. Керамогранитная плитка - 10 мм.\r\n2. Плиточный клей - 5 мм.";
        /// <summary>
        /// Millimetres. RestoreSettings also falls back to 10 when the saved value is zero or
        /// negative.
        /// </summary>
        private double _riserFinishThicknessMm = 10;

        public StairFinishViewModel(StairFinishService service, StairFinishPreparation preparation)
        {
            _service = service;
            _commandData = service.CommandData;
            Levels = preparation.Levels;
            WallTypes = preparation.WallTypes;
            FloorTypes = preparation.FloorTypes;
            CeilingTypes = preparation.CeilingTypes;
            HasSelectedStairs = preparation.HasSelectedStairs;
            CanUseActiveView = preparation.CanUseActiveView;

            _createBottomCeilings = true;

            // RestoreSettings may replace this with the saved mode and then downgrade it if the
            // mode isn't available.
            _selectionMode = preparation.InitialSelectionMode;
            // Each default is the first item, or null for an empty list. It is kept when no saved
            // name matches.
            _selectedLevel = Levels.FirstOrDefault();
            _selectedWallType = WallTypes.FirstOrDefault();
            _selectedFloorType = FloorTypes.FirstOrDefault();
            _selectedCeilingType = CeilingTypes.FirstOrDefault();

            // Must run after the defaults above, because it replaces a selection only when a saved
            // name is found.
            RestoreSettings();

            // CanRun depends on the Create* switches, whose setters call
            // CommandManager.InvalidateRequerySuggested to prompt a fresh check.
            StartCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Set by the owning window, and the argument becomes its DialogResult. While it is null,
        /// Run and Cancel cannot close the dialog.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public IList<Level> Levels { get; }
        public IList<WallType> WallTypes { get; }
        public IList<FloorType> FloorTypes { get; }
        public IList<CeilingType> CeilingTypes { get; }
        public bool HasSelectedStairs { get; }
        public bool CanUseActiveView { get; }

        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Radio-style binding: the setter ignores false, because unchecking one option happens as
        /// a result of checking another, and SetSelectionMode raises notifications for all four.
        /// </summary>
        public bool UseSelectedStairs
        {
            get { return _selectionMode == StairFinishSelectionMode.SelectedStairs; }
            set { if (value) SetSelectionMode(StairFinishSelectionMode.SelectedStairs); }
        }

        public bool UseActiveView
        {
            get { return _selectionMode == StairFinishSelectionMode.ActiveView; }
            set { if (value) SetSelectionMode(StairFinishSelectionMode.ActiveView); }
        }

        public bool UseLevel
        {
            get { return _selectionMode == StairFinishSelectionMode.Level; }
            set { if (value) SetSelectionMode(StairFinishSelectionMode.Level); }
        }

        public bool UseWholeProject
        {
            get { return _selectionMode == StairFinishSelectionMode.WholeProject; }
            set { if (value) SetSelectionMode(StairFinishSelectionMode.WholeProject); }
        }

        /// <summary>
        /// Enables the level picker only in Level mode. SelectedLevel is still kept and passed into
        /// the options in every mode.
        /// </summary>
        public bool CanSelectLevel => _selectionMode == StairFinishSelectionMode.Level;

        public Level SelectedLevel
        {
            get { return _selectedLevel; }
            set { _selectedLevel = value; OnPropertyChanged(nameof(SelectedLevel)); }
        }

        public WallType SelectedWallType
        {
            get { return _selectedWallType; }
            set { _selectedWallType = value; OnPropertyChanged(nameof(SelectedWallType)); }
        }

        public FloorType SelectedFloorType
        {
            get { return _selectedFloorType; }
            set { _selectedFloorType = value; OnPropertyChanged(nameof(SelectedFloorType)); }
        }

        public CeilingType SelectedCeilingType
        {
            get { return _selectedCeilingType; }
            set { _selectedCeilingType = value; OnPropertyChanged(nameof(SelectedCeilingType)); }
        }

        /// <summary>
        /// Also raises CanConfigureTopFloors so the dependent picker enables or disables, and
        /// requests a new CanRun check. The next three switches follow the same pattern.
        /// </summary>
        public bool CreateTopFloors
        {
            get { return _createTopFloors; }
            set
            {
                _createTopFloors = value;
                OnPropertyChanged(nameof(CreateTopFloors));
                OnPropertyChanged(nameof(CanConfigureTopFloors));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CreateSideWalls
        {
            get { return _createSideWalls; }
            set
            {
                _createSideWalls = value;
                OnPropertyChanged(nameof(CreateSideWalls));
                OnPropertyChanged(nameof(CanConfigureSideWalls));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CreateBottomCeilings
        {
            get { return _createBottomCeilings; }
            set
            {
                _createBottomCeilings = value;
                OnPropertyChanged(nameof(CreateBottomCeilings));
                OnPropertyChanged(nameof(CanConfigureBottomCeilings));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CreateRiserFinishes
        {
            get { return _createRiserFinishes; }
            set
            {
                _createRiserFinishes = value;
                OnPropertyChanged(nameof(CreateRiserFinishes));
                OnPropertyChanged(nameof(CanConfigureRiserFinishes));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Aliases of the Create* flags for the configuration controls. Their change notifications
        /// are raised by the Create* setters.
        /// </summary>
        public bool CanConfigureTopFloors => CreateTopFloors;
        public bool CanConfigureSideWalls => CreateSideWalls;
        public bool CanConfigureBottomCeilings => CreateBottomCeilings;
        public bool CanConfigureRiserFinishes => CreateRiserFinishes;

        public string RiserFinishTypeName
        {
            get { return _riserFinishTypeName; }
            set { _riserFinishTypeName = value; OnPropertyChanged(nameof(RiserFinishTypeName)); }
        }

        public string RiserFloorComposition
        {
            get { return _riserFloorComposition; }
            set { _riserFloorComposition = value; OnPropertyChanged(nameof(RiserFloorComposition)); }
        }

        public double RiserFinishThicknessMm
        {
            get { return _riserFinishThicknessMm; }
            set { _riserFinishThicknessMm = value; OnPropertyChanged(nameof(RiserFinishThicknessMm)); }
        }

        public bool CreateSchedules
        {
            get { return _createSchedules; }
            set { _createSchedules = value; OnPropertyChanged(nameof(CreateSchedules)); }
        }

        /// <summary>
        /// Notifies every property derived from the mode. RestoreSettings writes the field directly
        /// without notifications, during construction before any binding exists.
        /// </summary>
        private void SetSelectionMode(StairFinishSelectionMode selectionMode)
        {
            _selectionMode = selectionMode;
            OnPropertyChanged(nameof(UseSelectedStairs));
            OnPropertyChanged(nameof(UseActiveView));
            OnPropertyChanged(nameof(UseLevel));
            OnPropertyChanged(nameof(UseWholeProject));
            OnPropertyChanged(nameof(CanSelectLevel));
        }

        /// <summary>
        /// True when at least one finish kind is switched on and fully specified. Example: top
        /// floors on with no floor type, plus side walls on with a wall type, gives true. Turning
        /// all four off gives false. Risers need a non-blank name and composition and a thickness
        /// above 0.
        /// </summary>
        private bool CanRun()
        {
            return (CreateTopFloors && SelectedFloorType != null)
                || (CreateSideWalls && SelectedWallType != null)
                || (CreateRiserFinishes && !string.IsNullOrWhiteSpace(RiserFinishTypeName) && !string.IsNullOrWhiteSpace(RiserFloorComposition) && RiserFinishThicknessMm > 0.0)
                || (CreateBottomCeilings && SelectedCeilingType != null);
        }

        private void Run()
        {
            // Saved before the work starts, so the choices persist even if CreateFinish throws.
            SaveSettings();
            // A single placeholder step with cancellation disabled. CreateFinish receives this
            // object to update as it works.
            OperationProgressViewModel progress = new OperationProgressViewModel
            {
                WindowTitle = "Отделка лестниц",
                Message = "Идет создание отделки лестниц.",
                StageText = "Подготовка",
                StatusText = "Сбор лестниц",
                Progress = 0,
                ProgressMax = 1,
                ProgressText = "0 / 1",
                CanCancel = false
            };
            OperationProgressWindow progressWindow = new OperationProgressWindow(progress, Core.RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            // Show rather than ShowDialog, so Run continues on the same thread while the progress
            // window is visible.
            progressWindow.Show();
            try
            {
                // A snapshot of the current choices. Only the flags decide which kinds are
                // created, and types for switched-off kinds are passed along unchanged.
                StairFinishOptions options = new StairFinishOptions
                {
                    SelectionMode = _selectionMode,
                    SelectedLevel = SelectedLevel,
                    SideWallType = SelectedWallType,
                    TopFloorType = SelectedFloorType,
                    BottomCeilingType = SelectedCeilingType,
                    RiserFinishTypeName = RiserFinishTypeName,
                    RiserFloorComposition = RiserFloorComposition,
                    RiserFinishThicknessMm = RiserFinishThicknessMm,
                    CreateTopFloors = CreateTopFloors,
                    CreateSideWalls = CreateSideWalls,
                    CreateRiserFinishes = CreateRiserFinishes,
                    CreateBottomCeilings = CreateBottomCeilings,
                    CreateSchedules = CreateSchedules
                };
                StairFinishResult result = _service.CreateFinish(options, progress);
                ShowResult(result);
                // Reached only when CreateFinish returns. On an exception the message is shown and
                // the dialog stays open for another attempt.
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Отделка лестниц", ex.Message);
            }
            finally
            {
                // Runs on both success and failure. On success the blocking result dialog has
                // already been dismissed by this point.
                progressWindow.Close();
            }
        }

        private void Cancel()
        {
            // Settings are saved on cancel too, so choices persist even when nothing is created.
            SaveSettings();
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Shows the five counters, then after a blank line at most the first 20 messages, so the
        /// dialog stays bounded.
        /// </summary>
        private static void ShowResult(StairFinishResult result)
        {
            string text = "Обработано лестниц: " + result.ProcessedStairs + Environment.NewLine
                + "Создано полов: " + result.CreatedFloors + Environment.NewLine
                + "Создано стен: " + result.CreatedWalls + Environment.NewLine
                + "Создано потолков: " + result.CreatedCeilings + Environment.NewLine
                + "Создано объектов отделки подступенков: " + result.CreatedRiserFinishes;

            if (result.Messages.Any())
            {
                text += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Messages.Take(20));
            }

            TaskDialog.Show("Отделка лестниц", text);
        }

        private void RestoreSettings()
        {
            Zalvovik.Otdelka.StairFinishWindowSettings settings = Zalvovik.Otdelka.StairFinishWindowSettings.Default;

            // An existing stair selection always forces SelectedStairs. Otherwise the saved mode
            // name is parsed, and if it can't be parsed the preparation's initial mode stays.
            if (HasSelectedStairs)
            {
                _selectionMode = StairFinishSelectionMode.SelectedStairs;
            }
            else if (Enum.TryParse(settings.SelectionMode, out StairFinishSelectionMode selectionMode))
            {
                _selectionMode = selectionMode;
            }

            // Unavailable modes are downgraded. Example: saved "SelectedStairs", no selection and
            // CanUseActiveView false gives WholeProject. With CanUseActiveView true it gives
            // ActiveView.
            if (_selectionMode == StairFinishSelectionMode.SelectedStairs && !HasSelectedStairs)
            {
                _selectionMode = CanUseActiveView ? StairFinishSelectionMode.ActiveView : StairFinishSelectionMode.WholeProject;
            }

            if (_selectionMode == StairFinishSelectionMode.ActiveView && !CanUseActiveView)
            {
                _selectionMode = StairFinishSelectionMode.WholeProject;
            }

            // Matched by exact element name. A blank or unmatched saved name keeps the first-item
            // default from the constructor.
            _selectedLevel = FindByName(Levels, settings.SelectedLevelName) ?? _selectedLevel;
            _selectedWallType = FindByName(WallTypes, settings.SelectedWallTypeName) ?? _selectedWallType;
            _selectedFloorType = FindByName(FloorTypes, settings.SelectedFloorTypeName) ?? _selectedFloorType;
            _selectedCeilingType = FindByName(CeilingTypes, settings.SelectedCeilingTypeName) ?? _selectedCeilingType;
            // The switches are copied as saved, with no fallback.
            _createTopFloors = settings.CreateTopFloors;
            _createSideWalls = settings.CreateSideWalls;
            _createBottomCeilings = settings.CreateBottomCeilings;
            _createRiserFinishes = settings.CreateRiserFinishes;
            _createSchedules = settings.CreateSchedules;
            // Blank saved text falls back to the built-in defaults and a non-positive thickness to
            // 10 mm, so the riser branch of CanRun starts out satisfiable.
            _riserFinishTypeName = string.IsNullOrWhiteSpace(settings.RiserFinishTypeName) ? "Отделка подступенков" : settings.RiserFinishTypeName;
            _riserFloorComposition = string.IsNullOrWhiteSpace(settings.RiserFloorComposition) ? DefaultRiserFloorComposition : settings.RiserFloorComposition;
            _riserFinishThicknessMm = settings.RiserFinishThicknessMm > 0 ? settings.RiserFinishThicknessMm : 10;
        }

        private void SaveSettings()
        {
            Zalvovik.Otdelka.StairFinishWindowSettings settings = Zalvovik.Otdelka.StairFinishWindowSettings.Default;
            // Stored by enum name so the Enum.TryParse in RestoreSettings can read it back.
            settings.SelectionMode = _selectionMode.ToString();
            // A null selection is stored as an empty string, which FindByName treats as no saved
            // choice.
            settings.SelectedLevelName = SelectedLevel?.Name ?? string.Empty;
            settings.SelectedWallTypeName = SelectedWallType?.Name ?? string.Empty;
            settings.SelectedFloorTypeName = SelectedFloorType?.Name ?? string.Empty;
            settings.SelectedCeilingTypeName = SelectedCeilingType?.Name ?? string.Empty;
            settings.CreateTopFloors = CreateTopFloors;
            settings.CreateSideWalls = CreateSideWalls;
            settings.CreateBottomCeilings = CreateBottomCeilings;
            settings.CreateRiserFinishes = CreateRiserFinishes;
            settings.CreateSchedules = CreateSchedules;
            // Null text is stored as empty, and RestoreSettings then substitutes the defaults on
            // the next open.
            settings.RiserFinishTypeName = RiserFinishTypeName ?? string.Empty;
            settings.RiserFloorComposition = RiserFloorComposition ?? string.Empty;
            settings.RiserFinishThicknessMm = RiserFinishThicknessMm;
            settings.Save();
        }

        /// <summary>
        /// Returns null for a blank name without scanning. Otherwise it returns the first element
        /// whose Name equals name by ordinal, case-sensitive comparison, or null.
        /// </summary>
        private static T FindByName<T>(IEnumerable<T> elements, string name) where T : Element
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return elements.FirstOrDefault(element => element.Name == name);
        }
    }
}
