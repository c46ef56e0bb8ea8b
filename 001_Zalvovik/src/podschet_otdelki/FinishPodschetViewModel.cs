/*
 * View model for the finish calculation dialog. It takes the prepared rooms and parameter lists,
 * restores the user's last choices from FinishUISettings, and exposes them as bindable properties
 * and three commands. Run picks either the selected rooms or all rooms, saves the choices, checks
 * the export folder, shows a progress window and calls FinishPodschetCalculationService on the
 * same thread. It then reports the result and closes the dialog through CloseWindow, which the
 * window must set; while CloseWindow is null, Run and Cancel leave the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using podschet_otdelki;

namespace podschet_otdelki
{
    public class FinishPodschetViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly FinishPodschetPreparationResult _preparationResult;
        private bool _useSelectedRooms;
        private bool _calculateWallArea;
        private bool _createSchedule;
        private bool _exportToExcel;
        private bool _openExcel;
        private bool _recalculateFloorFinishList;
        private bool _recalculateCeilingFinishList;
        private string _exportFolderPath;
        private ParameterName _selectedDoorParameter;
        private ParameterName _selectedWindowParameter;
        /// <summary>
        /// Blocks re-entry into Run while the synchronous calculation is running, and disables
        /// RunCommand through CanRun.
        /// </summary>
        private bool _isCalculationRunning;

        public FinishPodschetViewModel(ExternalCommandData commandData, FinishPodschetPreparationResult preparationResult)
        {
            _commandData = commandData;
            _preparationResult = preparationResult;

            // Null lists from preparation become empty lists, so the Any and Count calls below
            // never meet null.
            MainRooms = preparationResult.MainRooms ?? new List<Autodesk.Revit.DB.Architecture.Room>();
            SelectedRooms = preparationResult.SelectedRooms ?? new List<Autodesk.Revit.DB.Architecture.Room>();
            DoorParameters = preparationResult.DoorParameters ?? new List<ParameterName>();
            WindowParameters = preparationResult.WindowParameters ?? new List<ParameterName>();
            RoomsInfoText = "Найдено помещений для подсчета отделки: " + MainRooms.Count;
            // With 3 selected rooms the label gets ": 3" appended; with none, the plain label is
            // used.
            SelectedRoomsText = SelectedRooms.Any() ? "Только выбранные: " + SelectedRooms.Count : "Только выбранные";

            _calculateWallArea = FinishUISettings.CalculateWallArea;
            _createSchedule = FinishUISettings.CreateSchedule;
            _exportToExcel = FinishUISettings.ExportToExcel;
            _openExcel = FinishUISettings.OpenExcel;
            _recalculateFloorFinishList = FinishUISettings.RecalculateFloorFinishList;
            _recalculateCeilingFinishList = FinishUISettings.RecalculateCeilingFinishList;
            _exportFolderPath = FinishUISettings.ExportFolderPath;

            // Restores the last used GUID if it is still among the found parameters and otherwise
            // takes the first one; the result is null when the list is empty.
            _selectedDoorParameter = SelectSavedParameter(DoorParameters, FinishUISettings.LastDoorPArameterGuid);
            _selectedWindowParameter = SelectSavedParameter(WindowParameters, FinishUISettings.LastWindowPArameterGuid);
            // These write the in-memory static flags, not the stored settings, and only record
            // whether any parameter exists for each category.
            FinishUISettings.CalculateDoorsSlopeAreas = DoorParameters.Any();
            FinishUISettings.CalculateWindowsSlopeAreas = WindowParameters.Any();

            // RunCommand uses CanRun as its enable check.
            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel);
            PickFolderCommand = new RelayCommand(PickFolder);
        }

        /// <summary>
        /// Set by the window; true means the run finished, false means the user cancelled.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public IList<Autodesk.Revit.DB.Architecture.Room> MainRooms { get; }
        public IList<Autodesk.Revit.DB.Architecture.Room> SelectedRooms { get; }
        public IList<ParameterName> DoorParameters { get; }
        public IList<ParameterName> WindowParameters { get; }
        public string RoomsInfoText { get; }
        public string SelectedRoomsText { get; }

        /// <summary>
        /// Computed from lists fixed at construction, so they do not change and raise no
        /// notifications.
        /// </summary>
        public bool HasSelectedRooms => SelectedRooms.Any();
        public bool HasDoorParameters => DoorParameters.Any();
        public bool HasWindowParameters => WindowParameters.Any();
        public string DoorParametersMessage => HasDoorParameters
            ? "Общий параметр экземпляра двери"
            : "Общих параметров экземпляров типа площадь для дверей не найдено. Расчет площади дверных откосов невозможен.";
        public string WindowParametersMessage => HasWindowParameters
            ? "Общий параметр экземпляра окна"
            : "Общих параметров экземпляров типа площадь для окон не найдено. Расчет площади оконных откосов невозможен.";

        /// <summary>
        /// Switches Run from MainRooms to SelectedRooms; this choice is not saved between sessions.
        /// </summary>
        public bool UseSelectedRooms
        {
            get => _useSelectedRooms;
            set { _useSelectedRooms = value; OnPropertyChanged(nameof(UseSelectedRooms)); }
        }

        public bool CalculateWallArea
        {
            get => _calculateWallArea;
            set { _calculateWallArea = value; OnPropertyChanged(nameof(CalculateWallArea)); }
        }

        public bool CreateSchedule
        {
            get => _createSchedule;
            set { _createSchedule = value; OnPropertyChanged(nameof(CreateSchedule)); }
        }

        /// <summary>
        /// Also raises CanEditExcelOptions, which mirrors this value, so bound Excel controls
        /// enable and disable together with it.
        /// </summary>
        public bool ExportToExcel
        {
            get => _exportToExcel;
            set
            {
                _exportToExcel = value;
                OnPropertyChanged(nameof(ExportToExcel));
                OnPropertyChanged(nameof(CanEditExcelOptions));
            }
        }

        public bool CanEditExcelOptions => ExportToExcel;

        public bool OpenExcel
        {
            get => _openExcel;
            set { _openExcel = value; OnPropertyChanged(nameof(OpenExcel)); }
        }

        public bool RecalculateFloorFinishList
        {
            get => _recalculateFloorFinishList;
            set { _recalculateFloorFinishList = value; OnPropertyChanged(nameof(RecalculateFloorFinishList)); }
        }

        public bool RecalculateCeilingFinishList
        {
            get => _recalculateCeilingFinishList;
            set { _recalculateCeilingFinishList = value; OnPropertyChanged(nameof(RecalculateCeilingFinishList)); }
        }

        public string ExportFolderPath
        {
            get => _exportFolderPath;
            set { _exportFolderPath = value; OnPropertyChanged(nameof(ExportFolderPath)); }
        }

        public ParameterName SelectedDoorParameter
        {
            get => _selectedDoorParameter;
            set { _selectedDoorParameter = value; OnPropertyChanged(nameof(SelectedDoorParameter)); }
        }

        public ParameterName SelectedWindowParameter
        {
            get => _selectedWindowParameter;
            set { _selectedWindowParameter = value; OnPropertyChanged(nameof(SelectedWindowParameter)); }
        }

        public ICommand RunCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand PickFolderCommand { get; }

        /// <summary>
        /// Checks only MainRooms; an empty selection is caught inside Run instead.
        /// </summary>
        private bool CanRun()
        {
            return !_isCalculationRunning && MainRooms.Any();
        }

        private void Run()
        {
            if (_isCalculationRunning) return;

            // Both lists passed through the same filter during preparation, so either one holds
            // only placed, non-empty rooms in the configured phase.
            var roomsToProcess = UseSelectedRooms ? SelectedRooms : MainRooms;

            if (!roomsToProcess.Any())
            {
                TaskDialog.Show("Предупреждение!", "Не найдено помещений для подсчета отделки.");
                return;
            }

            // Saved before the folder check, so the choices persist even when the run stops on a
            // missing folder.
            SaveSettings();
            // Checked only when exporting; a null or empty path fails Directory.Exists and stops
            // the run.
            if (ExportToExcel && !System.IO.Directory.Exists(ExportFolderPath))
            {
                TaskDialog.Show("Предупреждение!", "Директория для экспорта в Excel не найдена, выберите другую директорию.");
                return;
            }

                // Seeded with the room count clamped to at least 1, matching the clamping in the
                // service's progress updates; cancelling is turned off because the calculation
                // loop has no stop check.
                var progress = new Core.Progress.OperationProgressViewModel
                {
                    WindowTitle = "Подсчет отделки стен",
                    Message = "Идет подсчет площади отделки, откосов и перечня отделочных слоев.",
                    StageText = "Подготовка",
                    StatusText = "Сбор исходных данных",
                    Progress = 0,
                    ProgressMax = Math.Max(roomsToProcess.Count, 1),
                    ProgressText = "0 / " + Math.Max(roomsToProcess.Count, 1),
                    CanCancel = false
                };
                // Owned by Revit's main window and shown modeless, so it stays visible while the
                // calculation occupies this thread.
                var progressWindow = new Core.Progress.OperationProgressWindow(progress, Core.RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
                progressWindow.Show();
                try
                {
                    // The flag is cleared in finally, and the progress window is closed there too,
                    // whether the run succeeds or throws.
                    _isCalculationRunning = true;
                    var options = BuildOptions(roomsToProcess);
                    var service = new FinishPodschetCalculationService(_commandData);
                    var result = service.Calculate(options, progress);
                    TaskDialog.Show("Ведомость отделки", result);
                    // Closes the dialog with true only after a successful run; after an exception
                    // the message is shown and the dialog stays open.
                    CloseWindow?.Invoke(true);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Ведомость отделки", ex.Message);
                }
                finally
                {
                    _isCalculationRunning = false;
                    progressWindow.Close();
                }
        }

        /// <summary>
        /// A slope flag is on only when parameters exist and one is chosen, so the matching GUID is
        /// never null while its flag is set.
        /// </summary>
        private FinishPodschetOptions BuildOptions(IList<Autodesk.Revit.DB.Architecture.Room> roomsToProcess)
        {
            return new FinishPodschetOptions
            {
                Rooms = roomsToProcess,
                CalculateWallArea = CalculateWallArea,
                CalculateDoorsSlopeAreas = HasDoorParameters && SelectedDoorParameter != null,
                CalculateWindowsSlopeAreas = HasWindowParameters && SelectedWindowParameter != null,
                CreateSchedule = CreateSchedule,
                ExportToExcel = ExportToExcel,
                OpenExcel = OpenExcel,
                RecalculateFloorFinishList = RecalculateFloorFinishList,
                RecalculateCeilingFinishList = RecalculateCeilingFinishList,
                DoorParameterGuid = SelectedDoorParameter?.ParameterGuid,
                WindowParameterGuid = SelectedWindowParameter?.ParameterGuid
            };
        }

        /// <summary>
        /// Each FinishUISettings setter saves the stored settings at once, so this writes them once
        /// per property. The last door and window GUIDs are left as they are when nothing is
        /// chosen, so an empty choice does not clear them.
        /// </summary>
        private void SaveSettings()
        {
            FinishUISettings.CalculateWallArea = CalculateWallArea;
            FinishUISettings.CreateSchedule = CreateSchedule;
            FinishUISettings.ExportToExcel = ExportToExcel;
            FinishUISettings.OpenExcel = OpenExcel;
            FinishUISettings.RecalculateFloorFinishList = RecalculateFloorFinishList;
            FinishUISettings.RecalculateCeilingFinishList = RecalculateCeilingFinishList;
            FinishUISettings.ExportFolderPath = ExportFolderPath;

            if (SelectedDoorParameter != null)
                FinishUISettings.LastDoorPArameterGuid = SelectedDoorParameter.ParameterGuid;

            if (SelectedWindowParameter != null)
                FinishUISettings.LastWindowPArameterGuid = SelectedWindowParameter.ParameterGuid;
        }

        /// <summary>
        /// A null or blank result leaves the current path unchanged; a chosen path is saved at
        /// once, before any run.
        /// </summary>
        private void PickFolder()
        {
            var selectedPath = data.FolderPickerService.PickFolder(ExportFolderPath);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                ExportFolderPath = selectedPath;
                FinishUISettings.ExportFolderPath = selectedPath;
            }
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// If the saved GUID matches the second item, the second is returned; with no match the
        /// first is returned, so something is always preselected when the list is not empty.
        /// </summary>
        private static ParameterName SelectSavedParameter(IList<ParameterName> parameters, Guid savedGuid)
        {
            if (parameters == null || !parameters.Any())
                return null;

            return parameters.FirstOrDefault(t => t.ParameterGuid == savedGuid) ?? parameters.First();
        }
    }
}
