/*
 * Holds the state of the door-analysis dialog. The constructor copies counts, texts, the parameter
 * list and default values from a DoorAnalysisPreparation, and the bound properties let the user
 * edit them. StartCommand packs the current values into DoorAnalysisOptions for
 * DoorAnalysisService.Run. The view supplies CloseWindow, which is called with true after a
 * completed run and with false on cancel. Run executes synchronously on the calling thread while a
 * non-cancellable progress window is shown, and that window is closed even if Run throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;

namespace Doors
{
    public class DoorAnalysisViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly DoorAnalysisService _service;
        /// <summary>
        /// Fixed at construction: true only when the preparation allowed running and found at least
        /// one door. A preparation with CanRun true but DoorCount 0 gives false, and no later edit
        /// can change it.
        /// </summary>
        private readonly bool _canRunPreparedCommand;
        private string _selectedFireCategoryParameter;
        private string _material;
        private string _nalichnik;
        private string _dobor;
        private string _mechanism;
        private string _cilinder;
        private string _petli;
        private string _wetRoomKeywords;
        private string _glassRoomKeywords;
        private string _sortPrefix = "Д-";
        private bool _createSchedule = true;
        private bool _sortNumbers = true;
        private bool _sortTypes = true;

        public DoorAnalysisViewModel(ExternalCommandData commandData, DoorAnalysisService service, DoorAnalysisPreparation preparation)
        {
            _commandData = commandData;
            _service = service;
            _canRunPreparedCommand = preparation.CanRun && preparation.DoorCount > 0;

            StageText = preparation.StageText;
            FoundDoorsText = preparation.FoundDoorsText;
            ExcludedDoorsText = preparation.ExcludedDoorsText;
            DoorCount = preparation.DoorCount;
            FireCategoryParameters = new ObservableCollection<string>(preparation.FireCategoryParameters);
            // Must follow the filling of FireCategoryParameters, because ResolveSelectedParameter
            // looks the preparation's choice up in that collection.
            _selectedFireCategoryParameter = ResolveSelectedParameter(preparation);
            _material = preparation.Material;
            _nalichnik = preparation.Nalichnik;
            _dobor = preparation.Dobor;
            _mechanism = preparation.Mechanism;
            _cilinder = preparation.Cilinder;
            _petli = preparation.Petli;
            _wetRoomKeywords = preparation.WetRoomKeywords;
            _glassRoomKeywords = preparation.GlassRoomKeywords;

            // CanRun is the command's execute condition. The SelectedFireCategoryParameter setter
            // forces a requery so the button state follows it.
            StartCommand = new RelayCommand(Start, () => CanRun);
            // Cancel only invokes CloseWindow with false; if no view has assigned the callback,
            // nothing happens.
            CancelCommand = new RelayCommand(() => CloseWindow?.Invoke(false));
        }

        /// <summary>
        /// Assigned by the hosting view. The bool tells the view whether the run was accepted (true
        /// from Start) or cancelled (false).
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public ObservableCollection<string> FireCategoryParameters { get; }
        public string StageText { get; }
        public string FoundDoorsText { get; }
        public string ExcludedDoorsText { get; }
        public int DoorCount { get; }

        /// <summary>
        /// Both parts are needed: for example, with 5 doors found but a whitespace-only parameter
        /// name, this yields false.
        /// </summary>
        public bool CanRun => _canRunPreparedCommand && !string.IsNullOrWhiteSpace(SelectedFireCategoryParameter);

        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }

        //==== биндинги =====
        public string SelectedFireCategoryParameter
        {
            get => _selectedFireCategoryParameter;
            set
            {
                _selectedFireCategoryParameter = value;
                OnPropertyChanged(nameof(SelectedFireCategoryParameter));
                // CanRun is derived from this value, so its change is raised too.
                // InvalidateRequerySuggested makes WPF re-ask bound commands whether they can
                // execute.
                OnPropertyChanged(nameof(CanRun));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// This and the following properties only store the value and raise change notification.
        /// They take effect when Start copies them into the options.
        /// </summary>
        public string Material
        {
            get => _material;
            set
            {
                _material = value;
                OnPropertyChanged(nameof(Material));
            }
        }

        public string Nalichnik
        {
            get => _nalichnik;
            set
            {
                _nalichnik = value;
                OnPropertyChanged(nameof(Nalichnik));
            }
        }

        public string Dobor
        {
            get => _dobor;
            set
            {
                _dobor = value;
                OnPropertyChanged(nameof(Dobor));
            }
        }

        public string Mechanism
        {
            get => _mechanism;
            set
            {
                _mechanism = value;
                OnPropertyChanged(nameof(Mechanism));
            }
        }

        public string Cilinder
        {
            get => _cilinder;
            set
            {
                _cilinder = value;
                OnPropertyChanged(nameof(Cilinder));
            }
        }

        public string Petli
        {
            get => _petli;
            set
            {
                _petli = value;
                OnPropertyChanged(nameof(Petli));
            }
        }

        public string WetRoomKeywords
        {
            get => _wetRoomKeywords;
            set
            {
                _wetRoomKeywords = value;
                OnPropertyChanged(nameof(WetRoomKeywords));
            }
        }

        public string GlassRoomKeywords
        {
            get => _glassRoomKeywords;
            set
            {
                _glassRoomKeywords = value;
                OnPropertyChanged(nameof(GlassRoomKeywords));
            }
        }

        public string SortPrefix
        {
            get => _sortPrefix;
            set
            {
                _sortPrefix = value;
                OnPropertyChanged(nameof(SortPrefix));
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

        public bool SortNumbers
        {
            get => _sortNumbers;
            set
            {
                _sortNumbers = value;
                OnPropertyChanged(nameof(SortNumbers));
            }
        }

        public bool SortTypes
        {
            get => _sortTypes;
            set
            {
                _sortTypes = value;
                OnPropertyChanged(nameof(SortTypes));
            }
        }

        private void Start()
        {
            // Each CanRun condition is checked again on its own so the user gets a specific
            // message rather than a silent no-op.
            if (!_canRunPreparedCommand)
            {
                TaskDialog.Show("Обработка дверей", "В проекте не найдены двери, подходящие для включения в спецификацию.");
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedFireCategoryParameter))
            {
                TaskDialog.Show("Обработка дверей", "Выберите параметр помещения с категорией пожарной опасности.");
                return;
            }

            OperationProgressViewModel progressViewModel = CreateProgressViewModel();
            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progressViewModel,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));

            try
            {
                // Show is non-modal, so Run continues on this thread while the progress window is
                // displayed. Run receives the progress view model to update it.
                progressWindow.Show();
                _service.Run(CreateOptions(), progressViewModel);
                // Reached only if Run returns normally. An exception skips the dialog close and
                // propagates after the finally block.
                CloseWindow?.Invoke(true);
            }
            finally
            {
                // Closing in finally keeps the progress window from staying open when Run throws.
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Takes a snapshot of the bound values at the moment Start runs; later edits do not reach
        /// the running service.
        /// </summary>
        private DoorAnalysisOptions CreateOptions()
        {
            return new DoorAnalysisOptions
            {
                SortPrefix = SortPrefix,
                FireCategoryParameter = SelectedFireCategoryParameter,
                Material = Material,
                Nalichnik = Nalichnik,
                Dobor = Dobor,
                Mechanism = Mechanism,
                Cilinder = Cilinder,
                Petli = Petli,
                WetRoomKeywords = WetRoomKeywords,
                GlassRoomKeywords = GlassRoomKeywords,
                CreateSchedule = CreateSchedule,
                SortNumbers = SortNumbers,
                SortTypes = SortTypes
            };
        }

        /// <summary>
        /// DoorCount is clamped to at least 1 so the progress maximum is never 0. Zero doors would
        /// show "0 / 1"; 12 doors show "0 / 12".
        /// </summary>
        private OperationProgressViewModel CreateProgressViewModel()
        {
            return new OperationProgressViewModel
            {
                WindowTitle = "Обработка дверей",
                Message = "Идет анализ дверей и заполнение параметров спецификации.",
                StageText = "Подготовка",
                StatusText = "Запуск обработки",
                ProgressMax = Math.Max(DoorCount, 1),
                ProgressText = "0 / " + Math.Max(DoorCount, 1),
                CanCancel = false,
                IsIndeterminate = false
            };
        }

        /// <summary>
        /// Keeps the preparation's suggestion when it is in the list. Otherwise it takes the first
        /// listed parameter, or an empty string when the list is empty, which leaves CanRun false.
        /// For example, a suggestion "X" with the list ["A","B"] resolves to "A".
        /// </summary>
        private string ResolveSelectedParameter(DoorAnalysisPreparation preparation)
        {
            if (FireCategoryParameters.Contains(preparation.SelectedFireCategoryParameter))
            {
                return preparation.SelectedFireCategoryParameter;
            }

            return FireCategoryParameters.FirstOrDefault() ?? string.Empty;
        }
    }
}
