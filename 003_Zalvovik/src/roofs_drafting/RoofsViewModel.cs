/*
 * Presents the roof drafting settings held in a RoofMainClasses instance for editing, then runs
 * the drafting with them. The constructor copies the available lists and the saved choices into
 * bindable fields. Setters raise change notifications, including for the flags derived from them.
 * Run first writes every choice back through ApplyOptions, then drives Draft_Actions and the
 * optional schedule while a progress window is shown. The hosting window has to assign
 * CloseWindow; Run and Cancel close the dialog only through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;

namespace roofs_drafting
{
    public class RoofsViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly RoofMainClasses _roofMainClasses;
        private string _selectedMarkParameter;
        private string _selectedImageParameter;
        private Roof_Clases.LinCat _selectedLinestyle;
        private Roof_Clases.DimType _selectedDimstyle;
        private string _prefix;
        private bool _sortRoofs;
        private bool _useMaterialName;
        private bool _createSchedule;
        private bool _deletePrefix;
        private int _imageSize;
        private int _scale;

        public RoofsViewModel(ExternalCommandData commandData, RoofMainClasses roofMainClasses)
        {
            _commandData = commandData;
            _roofMainClasses = roofMainClasses;

            RoofsInfoText = "Экземпляров кровель в проекте: " + _roofMainClasses.RoofsNumber;
            RoofTypesInfoText = "Типов кровель в проекте: " + _roofMainClasses.usedRooftypeList.Count;
            MarkParameters = _roofMainClasses.MarkParameters;
            ImageParameters = _roofMainClasses.ImageParameters;
            Linestyles = _roofMainClasses.Linestyles;
            DimStyles = _roofMainClasses.DimStyles;

            // A saved choice is kept only if it still appears in its list. Otherwise the first
            // item is used, or null when the list is null or empty. For example, a mark parameter
            // that was removed from the project falls back to the first listed parameter.
            _selectedMarkParameter = SelectExisting(MarkParameters, _roofMainClasses.selectedMarkParameter);
            _selectedImageParameter = SelectExisting(ImageParameters, _roofMainClasses.selectedImageParameter);
            _selectedLinestyle = SelectExisting(Linestyles, _roofMainClasses.SelectedLinestyle);
            _selectedDimstyle = SelectExisting(DimStyles, _roofMainClasses.SelectedDimstyle);
            _prefix = _roofMainClasses.Prefix;
            _sortRoofs = _roofMainClasses.SortRoofs;
            // A RoofNameSourse of 0 means the material name; any other stored value selects the
            // description. ApplyOptions writes back only 0 or 1.
            _useMaterialName = _roofMainClasses.RoofNameSourse == 0;
            _createSchedule = _roofMainClasses.CreateSchedule;
            _deletePrefix = _roofMainClasses.DeletePrefix;
            // Stored values are clamped the same way as in the setters. A negative image size
            // becomes 0, and a scale of 0 or below becomes 1.
            _imageSize = Math.Max(_roofMainClasses.ImageSize, 0);
            _scale = Math.Max(_roofMainClasses.Scale, 1);

            // CanRun gates the Run command on all four selections being present.
            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel, null);
        }

        /// <summary>
        /// The window sets this delegate. It is invoked with true after a successful run and with
        /// false on cancel. If it is unset, neither path closes anything.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public string RoofsInfoText { get; }

        public string RoofTypesInfoText { get; }

        public IList<string> MarkParameters { get; }

        public IList<string> ImageParameters { get; }

        public IList<Roof_Clases.LinCat> Linestyles { get; }

        public IList<Roof_Clases.DimType> DimStyles { get; }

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

        public Roof_Clases.LinCat SelectedLinestyle
        {
            get => _selectedLinestyle;
            set
            {
                _selectedLinestyle = value;
                OnPropertyChanged(nameof(SelectedLinestyle));
            }
        }

        public Roof_Clases.DimType SelectedDimstyle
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

        public bool SortRoofs
        {
            get => _sortRoofs;
            set
            {
                _sortRoofs = value;
                OnPropertyChanged(nameof(SortRoofs));
                // CanEditNumbering is computed from SortRoofs, so it has to be notified here or
                // bindings to it would keep the old value.
                OnPropertyChanged(nameof(CanEditNumbering));
            }
        }

        public bool CanEditNumbering => SortRoofs;

        public bool UseMaterialName
        {
            get => _useMaterialName;
            set
            {
                _useMaterialName = value;
                OnPropertyChanged(nameof(UseMaterialName));
                OnPropertyChanged(nameof(UseMaterialDescription));
                // Both of these properties are derived from UseMaterialName, so they are notified
                // here as well.
                OnPropertyChanged(nameof(CanDeletePrefix));
            }
        }

        public bool UseMaterialDescription
        {
            get => !UseMaterialName;
            set
            {
                // This goes through UseMaterialName so the two flags can never both be true. That
                // setter already raises this notification.
                UseMaterialName = !value;
                OnPropertyChanged(nameof(UseMaterialDescription));
            }
        }

        public bool CreateSchedule
        {
            get => _createSchedule;
            set
            {
                _createSchedule = value;
                OnPropertyChanged(nameof(CreateSchedule));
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

        public bool CanDeletePrefix => UseMaterialName;

        public int ImageSize
        {
            get => _imageSize;
            set
            {
                // Negative input is stored as 0; for example, -10 becomes 0.
                _imageSize = Math.Max(value, 0);
                OnPropertyChanged(nameof(ImageSize));
            }
        }

        public int Scale
        {
            get => _scale;
            set
            {
                // Any value below 1 is stored as 1, so entering 0 gives a scale of 1.
                _scale = Math.Max(value, 1);
                OnPropertyChanged(nameof(Scale));
            }
        }

        public ICommand RunCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// A parameter name that is whitespace only counts as missing here, the same as null.
        /// </summary>
        private bool CanRun()
        {
            return SelectedLinestyle != null &&
                   SelectedDimstyle != null &&
                   !string.IsNullOrWhiteSpace(SelectedMarkParameter) &&
                   !string.IsNullOrWhiteSpace(SelectedImageParameter);
        }

        private void Run()
        {
            // MainAction and the schedule step receive _roofMainClasses rather than this view
            // model. Edits made in the window reach them only after being copied back here.
            ApplyOptions();

            // The floor of 1 keeps the progress range non-empty; a project with 0 roof types shows
            // "0 / 1".
            int progressMax = Math.Max(_roofMainClasses.usedRooftypeList.Count, 1);
            OperationProgressViewModel progressModel = new OperationProgressViewModel
            {
                WindowTitle = "Создание эскизов кровель",
                Message = "Идет обработка типов кровель и создание изображений для спецификации.",
                StageText = "Подготовка",
                StatusText = "Сбор настроек команды",
                Progress = 0,
                ProgressMax = progressMax,
                ProgressText = "0 / " + progressMax,
                CanCancel = false
            };
            // The progress window is owned by the Revit main window.
            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progressModel,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                Draft_Actions actions = new Draft_Actions();
                actions.MainAction(_commandData, _roofMainClasses, progressModel);

                // This reads the stored flag, which ApplyOptions has just set from CreateSchedule.
                if (_roofMainClasses.CreateSchedule)
                {
                    progressModel.StageText = "Создание спецификации";
                    progressModel.StatusText = "Формирование спецификации кровель";
                    new Roof_CreateSchedule().CreateScheduleRoofs(_commandData);
                }

                // The bar is forced to full, whatever value MainAction left it at.
                progressModel.Progress = progressModel.ProgressMax;
                progressModel.ProgressText = progressModel.Progress + " / " + progressModel.ProgressMax;
                progressModel.StageText = "Завершение";
                progressModel.StatusText = "Готово";

                // The dialog closes only on success. After an exception the message is shown and
                // the settings window stays open, while the options already copied by ApplyOptions
                // remain in _roofMainClasses.
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Ошибка", ex.Message);
            }
            finally
            {
                // The progress window is closed on both success and failure.
                progressWindow.Close();
            }
        }

        private void ApplyOptions()
        {
            _roofMainClasses.RoofNameSourse = UseMaterialName ? 0 : 1;
            _roofMainClasses.CreateSchedule = CreateSchedule;
            _roofMainClasses.DeletePrefix = DeletePrefix;
            _roofMainClasses.SortRoofs = SortRoofs;
            // A null prefix is stored as an empty string.
            _roofMainClasses.Prefix = Prefix ?? string.Empty;
            _roofMainClasses.ImageSize = ImageSize;
            _roofMainClasses.Scale = Scale;
            _roofMainClasses.selectedMarkParameter = SelectedMarkParameter;
            _roofMainClasses.selectedImageParameter = SelectedImageParameter;
            _roofMainClasses.SelectedLinestyle = SelectedLinestyle;
            _roofMainClasses.SelectedDimstyle = SelectedDimstyle;
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Membership uses the default equality of T, so for LinCat and DimType the match depends
        /// on how those types compare.
        /// </summary>
        private static T SelectExisting<T>(IEnumerable<T> source, T preferred)
        {
            if (source == null)
            {
                return default(T);
            }

            return source.Contains(preferred) ? preferred : source.FirstOrDefault();
        }
    }
}
