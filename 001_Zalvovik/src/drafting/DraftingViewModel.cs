/*
 * Backs the floor drafting dialog. The constructor copies counts, choice lists and stored options
 * from the shared DraftMainClass into its own fields. Stored selections that are no longer valid
 * are replaced, and ImageSize and Scale are clamped. Bound properties raise change notifications,
 * and some also refresh dependent flags such as CanEditNumbering, CanDeletePrefix and
 * GetOneFloorPerRoom. Run writes every option back into the same DraftMainClass, then runs
 * Draft_Actions under a progress window, optionally builds the schedule, and closes the dialog
 * through CloseWindow.
 */
using Autodesk.Revit.UI;
using Core.Mvvm;
using Core.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvovik.FloorsDraft;

namespace drafting
{
    public class DraftingViewModel : ObservableObject
    {
        /// <summary>
        /// Run uses this for the UI application, the active document and the Revit main window
        /// handle.
        /// </summary>
        private readonly ExternalCommandData _commandData;
        /// <summary>
        /// This is both the source of the initial values and the target of ApplyOptions, and
        /// Draft_Actions reads the options from it.
        /// </summary>
        private readonly DraftMainClass _draftMainClass;
        private string _selectedMarkParameter;
        private string _selectedImageParameter;
        private string _selectedFilterParameter;
        private Draft_Clases.LinCat _selectedLinestyle;
        private Draft_Clases.DimType _selectedDimstyle;
        private string _prefix;
        private bool _sortFloors;
        /// <summary>
        /// Holds 0, 1 or 2. UseMaterialName, UseMaterialDescription and UseMaterialModelGroup each
        /// map to one of these values.
        /// </summary>
        private int _floorNameSource;
        private bool _createSchedule;
        private bool _createDimensions;
        private bool _checkIsInRoom;
        private bool _recheckAreas;
        private bool _deletePrefix;
        private bool _suppressDuplicateWarnings;
        private bool _filterFloors;
        private bool _getAllFloors;
        private int _imageSize;
        private int _scale;

        public DraftingViewModel(ExternalCommandData commandData, DraftMainClass draftMainClass)
        {
            _commandData = commandData;
            _draftMainClass = draftMainClass;

            // These texts are built once from the prepared counts and do not change while the
            // dialog is open.
            FloorsInfoText = "Полов в проекте: " + _draftMainClass.FloorsNumber;
            FloorTypesInfoText = "Типов полов: " + _draftMainClass.usedFloortypeList.Count;
            RoomsInfoText = "Помещений: " + _draftMainClass.mainRooms.Count;

            MarkParameters = _draftMainClass.MarkParameters;
            ImageParameters = _draftMainClass.ImageParameters;
            FilterParameters = _draftMainClass.FilterParameters;
            Linestyles = _draftMainClass.Linestyles;
            DimStyles = _draftMainClass.DimStyles;

            // SafeGet turns a throwing getter into null. SelectExisting keeps the stored choice
            // only if it is in the current list and otherwise takes the first item. For example, a
            // stored "Comment" against a list of "A" and "B" becomes "A", and an empty list gives
            // null, which keeps CanRun false for required choices.
            _selectedMarkParameter = SelectExisting(MarkParameters, SafeGet(() => _draftMainClass.selectedMarkParameter));
            _selectedImageParameter = SelectExisting(ImageParameters, SafeGet(() => _draftMainClass.selectedImageParameter));
            _selectedFilterParameter = SelectExisting(FilterParameters, SafeGet(() => _draftMainClass.selectedFilterParameter));
            // LinCat and DimType do not override Equals, so a stored style counts as existing only
            // if it is the very object held in the list.
            _selectedLinestyle = SelectExisting(Linestyles, SafeGet(() => _draftMainClass.SelectedLinestyle));
            _selectedDimstyle = SelectExisting(DimStyles, SafeGet(() => _draftMainClass.SelectedDimstyle));

            _prefix = _draftMainClass.Prefix;
            _sortFloors = _draftMainClass.SortFloors;
            _floorNameSource = _draftMainClass.FloorNameSourse;
            _createSchedule = _draftMainClass.CreateSchedule;
            _createDimensions = _draftMainClass.CreateDimensions;
            _checkIsInRoom = _draftMainClass.CheckIsInRoom;
            _recheckAreas = _draftMainClass.RecheckAreas;
            _deletePrefix = _draftMainClass.DeletePrefix;
            _suppressDuplicateWarnings = _draftMainClass.SuppresDuplicateWarnings;
            _filterFloors = _draftMainClass.FilterFloors;
            _getAllFloors = _draftMainClass.GetAllFloors;
            // The same limits as the setters apply: a stored ImageSize of -5 becomes 0, and a
            // Scale of 0 becomes 1.
            _imageSize = Math.Max(_draftMainClass.ImageSize, 0);
            _scale = Math.Max(_draftMainClass.Scale, 1);

            // Run is only available while CanRun holds, and Cancel is always available.
            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Set by DraftingWindow. The value passed is true after a completed run and false on
        /// cancel, and the call is null-checked so the view model also works without a window.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }
        public string FloorsInfoText { get; }
        public string FloorTypesInfoText { get; }
        public string RoomsInfoText { get; }
        public IList<string> MarkParameters { get; }
        public IList<string> ImageParameters { get; }
        public IList<string> FilterParameters { get; }
        public IList<Draft_Clases.LinCat> Linestyles { get; }
        public IList<Draft_Clases.DimType> DimStyles { get; }

        public string SelectedMarkParameter
        {
            get => _selectedMarkParameter;
            set
            {
                _selectedMarkParameter = value;
                OnPropertyChanged(nameof(SelectedMarkParameter));
            }
        }

        public string SelectedImageParameter
        {
            get => _selectedImageParameter;
            set
            {
                _selectedImageParameter = value;
                OnPropertyChanged(nameof(SelectedImageParameter));
            }
        }

        public string SelectedFilterParameter
        {
            get => _selectedFilterParameter;
            set
            {
                _selectedFilterParameter = value;
                OnPropertyChanged(nameof(SelectedFilterParameter));
            }
        }

        public Draft_Clases.LinCat SelectedLinestyle
        {
            get => _selectedLinestyle;
            set
            {
                _selectedLinestyle = value;
                OnPropertyChanged(nameof(SelectedLinestyle));
            }
        }

        public Draft_Clases.DimType SelectedDimstyle
        {
            get => _selectedDimstyle;
            set
            {
                _selectedDimstyle = value;
                OnPropertyChanged(nameof(SelectedDimstyle));
            }
        }

        public string Prefix
        {
            get => _prefix;
            set
            {
                _prefix = value;
                OnPropertyChanged(nameof(Prefix));
            }
        }

        public bool SortFloors
        {
            get => _sortFloors;
            set
            {
                _sortFloors = value;
                OnPropertyChanged(nameof(SortFloors));
                // The numbering controls depend on SortFloors, so they are told to refresh
                // whenever it changes.
                OnPropertyChanged(nameof(CanEditNumbering));
            }
        }

        public bool CanEditNumbering => SortFloors;

        /// <summary>
        /// These three Use properties act as a radio group. Setting one to true switches
        /// FloorNameSource, while setting one to false is ignored, so the option losing its check
        /// cannot reset the source.
        /// </summary>
        public bool UseMaterialName
        {
            get => _floorNameSource == 0;
            set
            {
                if (value)
                {
                    FloorNameSource = 0;
                }
            }
        }

        public bool UseMaterialDescription
        {
            get => _floorNameSource == 1;
            set
            {
                if (value)
                {
                    FloorNameSource = 1;
                }
            }
        }

        public bool UseMaterialModelGroup
        {
            get => _floorNameSource == 2;
            set
            {
                if (value)
                {
                    FloorNameSource = 2;
                }
            }
        }

        public int FloorNameSource
        {
            get => _floorNameSource;
            set
            {
                // Besides its own change, this raises the three Use properties and
                // CanDeletePrefix, so every control that depends on the source refreshes together.
                _floorNameSource = value;
                OnPropertyChanged(nameof(FloorNameSource));
                OnPropertyChanged(nameof(UseMaterialName));
                OnPropertyChanged(nameof(UseMaterialDescription));
                OnPropertyChanged(nameof(UseMaterialModelGroup));
                OnPropertyChanged(nameof(CanDeletePrefix));
            }
        }

        /// <summary>
        /// Prefix deletion can only be edited when the source is 0. ApplyOptions still writes
        /// DeletePrefix whatever the source is.
        /// </summary>
        public bool CanDeletePrefix => FloorNameSource == 0;

        public bool CreateSchedule
        {
            get => _createSchedule;
            set
            {
                _createSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
            }
        }

        public bool CreateDimensions
        {
            get => _createDimensions;
            set
            {
                _createDimensions = value;
                OnPropertyChanged(nameof(CreateDimensions));
            }
        }

        public bool CheckIsInRoom
        {
            get => _checkIsInRoom;
            set
            {
                _checkIsInRoom = value;
                OnPropertyChanged(nameof(CheckIsInRoom));
            }
        }

        public bool RecheckAreas
        {
            get => _recheckAreas;
            set
            {
                _recheckAreas = value;
                OnPropertyChanged(nameof(RecheckAreas));
            }
        }

        public bool DeletePrefix
        {
            get => _deletePrefix;
            set
            {
                _deletePrefix = value;
                OnPropertyChanged(nameof(DeletePrefix));
            }
        }

        public bool SuppressDuplicateWarnings
        {
            get => _suppressDuplicateWarnings;
            set
            {
                _suppressDuplicateWarnings = value;
                OnPropertyChanged(nameof(SuppressDuplicateWarnings));
            }
        }

        public bool FilterFloors
        {
            get => _filterFloors;
            set
            {
                _filterFloors = value;
                OnPropertyChanged(nameof(FilterFloors));
                OnPropertyChanged(nameof(CanSelectFilterParameter));
            }
        }

        public bool CanSelectFilterParameter => FilterFloors;

        public bool GetAllFloors
        {
            get => _getAllFloors;
            set
            {
                _getAllFloors = value;
                OnPropertyChanged(nameof(GetAllFloors));
                OnPropertyChanged(nameof(GetOneFloorPerRoom));
            }
        }

        /// <summary>
        /// This is the inverse of GetAllFloors. Setting it goes through GetAllFloors, which already
        /// raises this property, so the extra notification here repeats that.
        /// </summary>
        public bool GetOneFloorPerRoom
        {
            get => !GetAllFloors;
            set
            {
                GetAllFloors = !value;
                OnPropertyChanged(nameof(GetOneFloorPerRoom));
            }
        }

        public int ImageSize
        {
            get => _imageSize;
            set
            {
                _imageSize = Math.Max(value, 0);
                OnPropertyChanged(nameof(ImageSize));
            }
        }

        public int Scale
        {
            get => _scale;
            set
            {
                _scale = Math.Max(value, 1);
                OnPropertyChanged(nameof(Scale));
            }
        }

        public System.Windows.Input.ICommand RunCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        /// <summary>
        /// A line style, a dimension style and an image parameter are always required. A mark
        /// parameter is needed only when SortFloors is on, and a filter parameter only when
        /// FilterFloors is on. For example, with SortFloors off, an empty mark choice still allows
        /// running.
        /// </summary>
        private bool CanRun()
        {
            return SelectedLinestyle != null
                && SelectedDimstyle != null
                && !string.IsNullOrWhiteSpace(SelectedImageParameter)
                && (!SortFloors || !string.IsNullOrWhiteSpace(SelectedMarkParameter))
                && (!FilterFloors || !string.IsNullOrWhiteSpace(SelectedFilterParameter));
        }

        private void Run()
        {
            // Options are applied first because Draft_Actions and the schedule read them from
            // _draftMainClass, not from this view model.
            ApplyOptions();
            // The maximum is the count of floor types plus floors plus rooms plus 10, and it is at
            // least 1. For example, 4 types, 120 floors and 30 rooms give 164.
            int progressMax = Math.Max(_draftMainClass.usedFloortypeList.Count + _draftMainClass.FloorsNumber + _draftMainClass.mainRooms.Count + 10, 1);
            OperationProgressViewModel progressViewModel = new OperationProgressViewModel
            {
                WindowTitle = "Экспликация полов",
                Message = "Идет обработка состава полов, привязка элементов к помещениям и создание результатов.",
                StageText = "Подготовка",
                StatusText = "Сбор исходных данных",
                Progress = 0,
                ProgressMax = progressMax,
                ProgressText = "0 / " + progressMax,
                CanCancel = false
            };
            OperationProgressWindow progressWindow = new OperationProgressWindow(progressViewModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            // Show returns at once, unlike ShowDialog, so Run goes on to do the work while the
            // progress window is open.
            progressWindow.Show();

            try
            {
                Draft_Actions actions = new Draft_Actions();
                // CheckIsInRoom picks the path: MainAction receives the whole command data, while
                // inRooms receives only the active document. Both report through the same progress
                // view model.
                if (_draftMainClass.CheckIsInRoom)
                {
                    actions.MainAction(_commandData, _draftMainClass, progressViewModel);
                }
                else
                {
                    actions.inRooms(_commandData.Application.ActiveUIDocument.Document, _draftMainClass, progressViewModel);
                }

                // The schedule is created only after the floor processing has finished, and only
                // when CreateSchedule is set.
                if (_draftMainClass.CreateSchedule)
                {
                    progressViewModel.StageText = "Создание спецификации";
                    progressViewModel.StatusText = "Формирование экспликации полов";
                    Draft_CreateSchedule createSchedule = new Draft_CreateSchedule();
                    createSchedule.CreateScheduleFloors(_commandData, _draftMainClass);
                }

                // Progress is set to full before closing, whatever counts the actions reported,
                // and CloseWindow(true) then ends the dialog as accepted.
                progressViewModel.Progress = progressViewModel.ProgressMax;
                progressViewModel.ProgressText = progressViewModel.Progress + " / " + progressViewModel.ProgressMax;
                progressViewModel.StageText = "Завершение";
                progressViewModel.StatusText = "Готово";
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                // The error is shown by message only. CloseWindow is not reached, so the dialog
                // stays open, and any model changes made before the exception are not undone here.
                TaskDialog.Show("Ошибка", ex.Message);
            }
            finally
            {
                // The progress window is closed on success and on error alike.
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Copies every option into _draftMainClass, with a null Prefix stored as empty. The three
        /// parameter names are written only when not blank, so a blank choice keeps whatever name
        /// was stored before.
        /// </summary>
        private void ApplyOptions()
        {
            _draftMainClass.FloorNameSourse = FloorNameSource;
            _draftMainClass.GetAllFloors = GetAllFloors;
            _draftMainClass.SelectedLinestyle = SelectedLinestyle;
            _draftMainClass.SelectedDimstyle = SelectedDimstyle;
            _draftMainClass.Prefix = Prefix ?? string.Empty;
            _draftMainClass.SortFloors = SortFloors;
            _draftMainClass.DeletePrefix = DeletePrefix;
            _draftMainClass.CreateSchedule = CreateSchedule;
            _draftMainClass.CreateDimensions = CreateDimensions;
            _draftMainClass.CheckIsInRoom = CheckIsInRoom;
            _draftMainClass.RecheckAreas = RecheckAreas;
            _draftMainClass.SuppresDuplicateWarnings = SuppressDuplicateWarnings;
            _draftMainClass.FilterFloors = FilterFloors;
            _draftMainClass.ImageSize = ImageSize;
            _draftMainClass.Scale = Scale;

            if (!string.IsNullOrWhiteSpace(SelectedMarkParameter))
            {
                _draftMainClass.selectedMarkParameter = SelectedMarkParameter;
            }

            if (!string.IsNullOrWhiteSpace(SelectedImageParameter))
            {
                _draftMainClass.selectedImageParameter = SelectedImageParameter;
            }

            if (!string.IsNullOrWhiteSpace(SelectedFilterParameter))
            {
                _draftMainClass.selectedFilterParameter = SelectedFilterParameter;
            }
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Every exception from the getter is swallowed, and the type's default is returned
        /// instead.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// A null list gives default. Otherwise the preferred value is kept only when Contains
        /// finds it under default equality, and the first item, or default for an empty list, is
        /// used instead.
        /// </summary>
        private static T SelectExisting<T>(IEnumerable<T> source, T preferred)
        {
            if (source == null)
            {
                return default;
            }

            return source.Contains(preferred) ? preferred : source.FirstOrDefault();
        }
    }
}
