/*
 * Backs the finish calculation dialog. It exposes the prepared rooms and door and window parameter
 * lists, restores the last choices from FinishUISettings and drives the run. Run picks all rooms
 * or only the selected ones, saves the current choices and checks the export folder. It then shows
 * a progress window and calls the calculation service synchronously with options built from the
 * bound properties. The dialog closes through the CloseWindow callback that the window assigns:
 * true on success and false on cancel, while a failed run shows its error and leaves the dialog
 * open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Zalvovik;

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
        /// True only while Run is calculating. It blocks a second run and makes CanRun return
        /// false.
        /// </summary>
        private bool _isCalculationRunning;

        public FinishPodschetViewModel(
            ExternalCommandData commandData,
            FinishPodschetPreparationResult preparationResult)
        {
            _commandData = commandData;
            _preparationResult = preparationResult;

            // Null lists from preparation are replaced by empty ones, so the Any and Count calls
            // below and in the bindings never see null.
            MainRooms = preparationResult.MainRooms ?? new List<Room>();
            SelectedRooms = preparationResult.SelectedRooms ?? new List<Room>();
            DoorParameters = preparationResult.DoorParameters ?? new List<ParameterName>();
            WindowParameters = preparationResult.WindowParameters ?? new List<ParameterName>();

            RoomsInfoText = "Найдено помещений для подсчета отделки: " + MainRooms.Count;
            // The label gains the count only when qualifying rooms were selected, e.g. three such
            // rooms add the suffix ": 3".
            SelectedRoomsText = SelectedRooms.Any() ? "Только выбранные: " + SelectedRooms.Count : "Только выбранные";

            // Fields are set directly rather than through the properties, so no change
            // notifications fire during construction.
            _calculateWallArea = FinishUISettings.CalculateWallArea;
            _createSchedule = FinishUISettings.CreateSchedule;
            _exportToExcel = FinishUISettings.ExportToExcel;
            _openExcel = FinishUISettings.OpenExcel;
            _recalculateFloorFinishList = FinishUISettings.RecalculateFloorFinishList;
            _recalculateCeilingFinishList = FinishUISettings.RecalculateCeilingFinishList;
            _exportFolderPath = FinishUISettings.ExportFolderPath;

            // Reselects the parameter used last time if it is still offered, otherwise the first
            // one, or null when the list is empty.
            _selectedDoorParameter = SelectSavedParameter(DoorParameters, FinishUISettings.LastDoorPArameterGuid);
            _selectedWindowParameter = SelectSavedParameter(WindowParameters, FinishUISettings.LastWindowPArameterGuid);

            // These static flags only record whether any parameter was found. The options for a
            // run decide slope calculation from HasDoorParameters and the current selection
            // instead.
            FinishUISettings.CalculateDoorsSlopeAreas = DoorParameters.Any();
            FinishUISettings.CalculateWindowsSlopeAreas = WindowParameters.Any();

            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel, null);
            PickFolderCommand = new RelayCommand(PickFolder, null);
        }

        /// <summary>
        /// Assigned by the window. The null-conditional calls below make closing a no-op when
        /// nothing is attached.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public IList<Room> MainRooms { get; }

        public IList<Room> SelectedRooms { get; }

        public IList<ParameterName> DoorParameters { get; }

        public IList<ParameterName> WindowParameters { get; }

        public string RoomsInfoText { get; }

        public string SelectedRoomsText { get; }

        /// <summary>
        /// Computed from lists fixed at construction, so these flags never change and raise no
        /// notifications.
        /// </summary>
        public bool HasSelectedRooms
        {
            get { return SelectedRooms.Any(); }
        }

        public bool HasDoorParameters
        {
            get { return DoorParameters.Any(); }
        }

        public bool HasWindowParameters
        {
            get { return WindowParameters.Any(); }
        }

        public string DoorParametersMessage
        {
            get
            {
                return HasDoorParameters
                    ? "Общий параметр экземпляра двери"
                    : "Общих параметров экземпляров типа площадь для дверей не найдено. Расчет площади дверных откосов невозможен.";
            }
        }

        public string WindowParametersMessage
        {
            get
            {
                return HasWindowParameters
                    ? "Общий параметр экземпляра окна"
                    : "Общих параметров экземпляров типа площадь для окон не найдено. Расчет площади оконных откосов невозможен.";
            }
        }

        public bool UseSelectedRooms
        {
            get { return _useSelectedRooms; }
            set
            {
                _useSelectedRooms = value;
                OnPropertyChanged(nameof(UseSelectedRooms));
            }
        }

        public bool CalculateWallArea
        {
            get { return _calculateWallArea; }
            set
            {
                _calculateWallArea = value;
                OnPropertyChanged(nameof(CalculateWallArea));
            }
        }

        public bool CreateSchedule
        {
            get { return _createSchedule; }
            set
            {
                _createSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
            }
        }

        public bool ExportToExcel
        {
            get { return _exportToExcel; }
            set
            {
                _exportToExcel = value;
                OnPropertyChanged(nameof(ExportToExcel));
                // CanEditExcelOptions mirrors ExportToExcel and has no setter of its own, so its
                // change must be announced here for bound controls to update.
                OnPropertyChanged(nameof(CanEditExcelOptions));
            }
        }

        public bool CanEditExcelOptions
        {
            get { return ExportToExcel; }
        }

        public bool OpenExcel
        {
            get { return _openExcel; }
            set
            {
                _openExcel = value;
                OnPropertyChanged(nameof(OpenExcel));
            }
        }

        public bool RecalculateFloorFinishList
        {
            get { return _recalculateFloorFinishList; }
            set
            {
                _recalculateFloorFinishList = value;
                OnPropertyChanged(nameof(RecalculateFloorFinishList));
            }
        }

        public bool RecalculateCeilingFinishList
        {
            get { return _recalculateCeilingFinishList; }
            set
            {
                _recalculateCeilingFinishList = value;
                OnPropertyChanged(nameof(RecalculateCeilingFinishList));
            }
        }

        public string ExportFolderPath
        {
            get { return _exportFolderPath; }
            set
            {
                _exportFolderPath = value;
                OnPropertyChanged(nameof(ExportFolderPath));
            }
        }

        public ParameterName SelectedDoorParameter
        {
            get { return _selectedDoorParameter; }
            set
            {
                _selectedDoorParameter = value;
                OnPropertyChanged(nameof(SelectedDoorParameter));
            }
        }

        public ParameterName SelectedWindowParameter
        {
            get { return _selectedWindowParameter; }
            set
            {
                _selectedWindowParameter = value;
                OnPropertyChanged(nameof(SelectedWindowParameter));
            }
        }

        public ICommand RunCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand PickFolderCommand { get; }

        /// <summary>
        /// Only requires qualifying rooms in the model. An empty selection with UseSelectedRooms on
        /// still passes here and is caught inside Run.
        /// </summary>
        private bool CanRun()
        {
            return !_isCalculationRunning && MainRooms.Any();
        }

        private void Run()
        {
            // Repeats the CanRun check so a direct call during a calculation returns without
            // starting another.
            if (_isCalculationRunning)
            {
                return;
            }

            IList<Room> roomsToProcess = UseSelectedRooms ? SelectedRooms : MainRooms;
            if (!roomsToProcess.Any())
            {
                TaskDialog.Show("Предупреждение!", "Не найдено помещений для подсчета отделки.");
                return;
            }

            // Settings are saved before the folder check, so the choices persist even when the run
            // stops at the missing-directory warning.
            SaveSettings();

            // The folder is validated only when exporting; with export off, the path is not
            // checked.
            if (ExportToExcel && !Directory.Exists(ExportFolderPath))
            {
                TaskDialog.Show(
                    "Предупреждение!",
                    "Директория для экспорта в Excel не найдена, выберите другую директорию.");
                return;
            }

            // Math.Max with 1 matches UpdateProgress, so the bar never gets a zero maximum.
            // CanCancel is false because the room loop has no cancellation point.
            OperationProgressViewModel progress = new OperationProgressViewModel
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
            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progress,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            // Show rather than ShowDialog, since a modal window would block this thread before the
            // calculation could start.
            progressWindow.Show();

            try
            {
                _isCalculationRunning = true;
                FinishPodschetOptions options = BuildOptions(roomsToProcess);
                FinishPodschetCalculationService calculationService = new FinishPodschetCalculationService(_commandData);
                string resultMessage = calculationService.Calculate(options, progress);
                TaskDialog.Show("Ведомость отделки", resultMessage);
                // Only a successful run closes the dialog, with true. Exceptions go to the catch
                // below and leave the dialog open.
                CloseWindow?.Invoke(true);
            }
            catch (Exception exception)
            {
                TaskDialog.Show("Ведомость отделки", exception.Message);
            }
            finally
            {
                // Runs on both paths, so a failure neither leaves the command blocked nor leaves
                // the progress window open.
                _isCalculationRunning = false;
                progressWindow.Close();
            }
        }

        /// <summary>
        /// A slope flag is on only when parameters exist and one is selected, so a true flag always
        /// comes with a non-null GUID.
        /// </summary>
        private FinishPodschetOptions BuildOptions(IList<Room> roomsToProcess)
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
                DoorParameterGuid = SelectedDoorParameter == null ? (Guid?)null : SelectedDoorParameter.ParameterGuid,
                WindowParameterGuid = SelectedWindowParameter == null ? (Guid?)null : SelectedWindowParameter.ParameterGuid
            };
        }

        /// <summary>
        /// Each FinishUISettings setter saves its backing setting immediately, so this performs
        /// several saves. A null parameter selection is skipped, which keeps the previously saved
        /// GUID.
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
            {
                FinishUISettings.LastDoorPArameterGuid = SelectedDoorParameter.ParameterGuid;
            }

            if (SelectedWindowParameter != null)
            {
                FinishUISettings.LastWindowPArameterGuid = SelectedWindowParameter.ParameterGuid;
            }
        }

        private void PickFolder()
        {
            // A blank result leaves the current path untouched. A chosen folder is saved at once,
            // not only at the next run.
            string folder = FolderPickerService.PickFolder(ExportFolderPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                ExportFolderPath = folder;
                FinishUISettings.ExportFolderPath = folder;
            }
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Example: with parameters A and B and a saved GUID equal to B's, B is returned. If the
        /// saved GUID matches neither, A is returned.
        /// </summary>
        private static ParameterName SelectSavedParameter(IList<ParameterName> parameters, Guid savedGuid)
        {
            if (parameters == null || !parameters.Any())
            {
                return null;
            }

            return parameters.FirstOrDefault(t => t.ParameterGuid == savedGuid) ?? parameters.First();
        }
    }
}
