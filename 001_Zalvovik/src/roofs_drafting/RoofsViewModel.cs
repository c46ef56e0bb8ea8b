/*
 * Holds the state of the roof drafting settings dialog. The constructor copies lists and last-used
 * options from the shared RoofMainClasses object, clamping the numbers and keeping only selections
 * that still exist in their lists. The window's bound properties edit local copies, and nothing is
 * written back until Run calls ApplyOptions, so Cancel leaves the shared object as it was. Run
 * shows a progress window and hands the same progress view model to Draft_Actions. It can then
 * build a schedule, and it closes the dialog through the CloseWindow callback that the view sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using Zalvovik.RoofsDraft;

namespace roofs_drafting
{
    public class RoofsViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        /// <summary>
        /// Shared options object: it is read in the constructor and written back by ApplyOptions
        /// just before drafting, so the draft code sees the dialog's choices.
        /// </summary>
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

            // These texts are built once here, since the properties are get-only and raise no
            // change.
            RoofsInfoText = "Экземпляров кровель в проекте: " + _roofMainClasses.RoofsNumber;
            RoofTypesInfoText = "Типов кровель в проекте: " + _roofMainClasses.usedRooftypeList.Count;

            MarkParameters = _roofMainClasses.MarkParameters;
            ImageParameters = _roofMainClasses.ImageParameters;
            Linestyles = _roofMainClasses.Linestyles;
            DimStyles = _roofMainClasses.DimStyles;

            // A stored choice is kept only if it is still in its list; otherwise the first entry
            // is used, e.g. a stored mark parameter missing from ["A","B"] gives "A". An empty
            // list gives null (or default), and CanRun then blocks Run.
            _selectedMarkParameter = SelectExisting(MarkParameters, _roofMainClasses.selectedMarkParameter);
            _selectedImageParameter = SelectExisting(ImageParameters, _roofMainClasses.selectedImageParameter);
            _selectedLinestyle = SelectExisting(Linestyles, _roofMainClasses.SelectedLinestyle);
            _selectedDimstyle = SelectExisting(DimStyles, _roofMainClasses.SelectedDimstyle);
            _prefix = _roofMainClasses.Prefix;
            _sortRoofs = _roofMainClasses.SortRoofs;
            // RoofNameSourse 0 means material name; any other stored value maps to description,
            // and ApplyOptions writes 1 back in that case.
            _useMaterialName = _roofMainClasses.RoofNameSourse == 0;
            _createSchedule = _roofMainClasses.CreateSchedule;
            _deletePrefix = _roofMainClasses.DeletePrefix;
            // These are the same floors the setters apply, so a stored Scale of 0 shows as 1 and a
            // negative ImageSize shows as 0.
            _imageSize = Math.Max(_roofMainClasses.ImageSize, 0);
            _scale = Math.Max(_roofMainClasses.Scale, 1);

            RunCommand = new RelayCommand(Run, CanRun);
            CancelCommand = new RelayCommand(Cancel, null);
        }

        /// <summary>
        /// Set by the view; the null-conditional invokes mean that without it Run and Cancel close
        /// nothing.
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
                // CanEditNumbering has no setter and only mirrors SortRoofs, so its change is
                // raised here.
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
                // UseMaterialDescription and CanDeletePrefix are both derived from this one field,
                // so bindings to them are refreshed here.
                OnPropertyChanged(nameof(CanDeletePrefix));
            }
        }

        public bool UseMaterialDescription
        {
            get => !UseMaterialName;
            set
            {
                // Goes through UseMaterialName so that one field stays the only state behind both
                // options.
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

        /// <summary>
        /// This only controls whether the prefix option can be edited; DeletePrefix keeps its value
        /// and ApplyOptions writes it either way.
        /// </summary>
        public bool CanDeletePrefix => UseMaterialName;

        public int ImageSize
        {
            get => _imageSize;
            set
            {
                // A negative entry is stored as 0.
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

        public ICommand RunCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// All four selections are required, and a parameter name made only of whitespace counts as
        /// missing.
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
            // Must come first, because both MainAction and the CreateSchedule check below read the
            // shared object rather than this view model.
            ApplyOptions();

            // The floor of 1 keeps a nonzero maximum, e.g. with no roof types the bar reads "0 /
            // 1".
            int progressMax = Math.Max(_roofMainClasses.usedRooftypeList.Count, 1);
            OperationProgressViewModel progressViewModel = new OperationProgressViewModel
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

            // The window is owned by the Revit main window and shown modeless, so Run continues
            // while it is open.
            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progressViewModel,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                Draft_Actions draftActions = new Draft_Actions();
                // The progress view model is passed in so that MainAction can report its own
                // progress on the same window.
                draftActions.MainAction(_commandData, _roofMainClasses, progressViewModel);

                // Reads the value that ApplyOptions has just copied.
                if (_roofMainClasses.CreateSchedule == true)
                {
                    progressViewModel.StageText = "Создание спецификации";
                    progressViewModel.StatusText = "Формирование спецификации кровель";

                    Roof_CreateSchedule scheduleAction = new Roof_CreateSchedule();
                    scheduleAction.CreateScheduleRoofs(_commandData);
                }

                // Sets the bar to full, whatever value MainAction left it at.
                progressViewModel.Progress = progressViewModel.ProgressMax;
                progressViewModel.ProgressText = progressViewModel.Progress + " / " + progressViewModel.ProgressMax;
                progressViewModel.StageText = "Завершение";
                progressViewModel.StatusText = "Готово";

                // Runs before the finally block closes the progress window; after an exception it
                // is skipped, so the settings dialog stays open behind the error message.
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Ошибка", ex.Message);
            }
            finally
            {
                // Runs on both success and error, so the progress window never outlives Run.
                progressWindow.Close();
            }
        }

        private void ApplyOptions()
        {
            // Uses the same 0/1 mapping as the constructor; a null Prefix is stored as an empty
            // string.
            _roofMainClasses.RoofNameSourse = UseMaterialName ? 0 : 1;
            _roofMainClasses.CreateSchedule = CreateSchedule;
            _roofMainClasses.DeletePrefix = DeletePrefix;
            _roofMainClasses.SortRoofs = SortRoofs;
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

        private static T SelectExisting<T>(IEnumerable<T> source, T preferred)
        {
            if (source == null)
            {
                return default(T);
            }

            // Membership uses the default equality for T; a null source or an empty list returns
            // default(T).
            return source.Contains(preferred) ? preferred : source.FirstOrDefault();
        }
    }
}
