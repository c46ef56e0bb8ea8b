/*
 * Backs the opening-schedule settings form: it lists the document's phases, keeps the chosen phase
 * in user settings, and collects the doors and windows eligible for processing in that phase.
 * Changing the phase re-runs the collection and refreshes the count and status texts, while
 * toggling door or window processing refreshes only the status. Run copies the collected ids into
 * a ProemExternalEventHandler and wires that handler to an ExternalEvent and to the progress
 * window's cancel. It then closes the form through CloseWindow and raises the event. The option
 * properties write straight into the ProemUI object that the handler later reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using Proem_MainClasses;
using Zalvovik;

namespace Proem
{
    public class ProemViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly UIApplication _uiApp;
        /// <summary>
        /// The same instance is handed to the handler, so the options set on the form are what
        /// processing and schedule creation see.
        /// </summary>
        private readonly ProemUI _uiSettings;
        private readonly List<ElementId> _doorList = new List<ElementId>();
        private readonly List<ElementId> _windowList = new List<ElementId>();

        private string _selectedPhase;
        private string _statusText = string.Empty;

        public ProemViewModel(ExternalCommandData commandData)
        {
            _commandData = commandData;
            _uiApp = commandData.Application;
            _uiSettings = new ProemUI();

            PhaseNames = new BindingList<string>();
            RunCommand = new RelayCommand(Run);

            LoadPhases();
            UpdateStatusText();
        }

        /// <summary>
        /// Set by the window, so the view model can close the form before processing starts.
        /// </summary>
        public Action CloseWindow { get; set; }
        public BindingList<string> PhaseNames { get; }

        public string SelectedPhase
        {
            get => _selectedPhase;
            set
            {
                // An equal value returns early, so nothing is saved or recalculated when the
                // binding writes back the same phase.
                if (_selectedPhase == value)
                {
                    return;
                }

                _selectedPhase = value;
                // Null is saved as an empty string, which LoadPhases treats as no saved phase.
                Settings.Default.phasename = value ?? string.Empty;
                Settings.Default.Save();
                OnPropertyChanged(nameof(SelectedPhase));
                RecalculateElements();
            }
        }

        public bool CreateScheduleDoor
        {
            get => _uiSettings.createScheduleDoor;
            set
            {
                _uiSettings.createScheduleDoor = value;
                OnPropertyChanged(nameof(CreateScheduleDoor));
            }
        }

        public bool CreateScheduleWindows
        {
            get => _uiSettings.createScheduleWindows;
            set
            {
                _uiSettings.createScheduleWindows = value;
                OnPropertyChanged(nameof(CreateScheduleWindows));
            }
        }

        public bool DoorsAction
        {
            get => _uiSettings.doorsAction;
            set
            {
                _uiSettings.doorsAction = value;
                OnPropertyChanged(nameof(DoorsAction));
                UpdateStatusText();
            }
        }

        public bool WindowsAction
        {
            get => _uiSettings.windowsAction;
            set
            {
                _uiSettings.windowsAction = value;
                OnPropertyChanged(nameof(WindowsAction));
                UpdateStatusText();
            }
        }

        public string PrefixDoors
        {
            get => _uiSettings.prefixDoors;
            set
            {
                _uiSettings.prefixDoors = value;
                OnPropertyChanged(nameof(PrefixDoors));
            }
        }

        public string PrefixWindows
        {
            get => _uiSettings.prefixWindows;
            set
            {
                _uiSettings.prefixWindows = value;
                OnPropertyChanged(nameof(PrefixWindows));
            }
        }

        /// <summary>
        /// Computed from the current lists; only RecalculateElements raises change notifications
        /// for these two texts.
        /// </summary>
        public string DoorsCountText => "Найдено дверей, подходящих для включения в ведомость проемов: " + _doorList.Count;
        public string WindowsCountText => "Найдено окон, подходящих для включения в ведомость проемов: " + _windowList.Count;

        public string StatusText
        {
            get => _statusText;
            private set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public ICommand RunCommand { get; }

        /// <summary>
        /// Fills PhaseNames in document order, then restores the saved phase if it still exists,
        /// otherwise picks the first phase. The backing field is set directly, so a fallback choice
        /// is not written to settings until the user changes it, and the element lists are
        /// recalculated once here instead of through the setter.
        /// </summary>
        private void LoadPhases()
        {
            Document doc = _uiApp.ActiveUIDocument.Document;

            foreach (Phase phase in doc.Phases)
            {
                PhaseNames.Add(phase.Name);
            }

            string savedPhase = Settings.Default.phasename;

            if (!string.IsNullOrEmpty(savedPhase) && PhaseNames.Contains(savedPhase))
            {
                _selectedPhase = savedPhase;
            }
            else if (PhaseNames.Count > 0)
            {
                _selectedPhase = PhaseNames[0];
            }

            OnPropertyChanged(nameof(SelectedPhase));
            RecalculateElements();
        }

        private void RecalculateElements()
        {
            _doorList.Clear();
            _windowList.Clear();

            // No phase is selected, for example because the document has none: both lists stay
            // empty and the counts show 0.
            if (string.IsNullOrEmpty(SelectedPhase))
            {
                OnPropertyChanged(nameof(DoorsCountText));
                OnPropertyChanged(nameof(WindowsCountText));
                UpdateStatusText();
                return;
            }

            Document doc = _uiApp.ActiveUIDocument.Document;
            FilteredElementCollector doorCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType();
            FilteredElementCollector windowsCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType();

            foreach (FamilyInstance door in doorCollector)
            {
                if (!IsElementEligible(door, SelectedPhase, "Th_Не учитывать в ведомости дверных проемов"))
                {
                    continue;
                }

                _doorList.Add(door.Id);
            }

            foreach (FamilyInstance window in windowsCollector)
            {
                if (!IsElementEligible(window, SelectedPhase, "Th_Не учитывать в ведомости оконных проемов"))
                {
                    continue;
                }

                _windowList.Add(window.Id);
            }

            OnPropertyChanged(nameof(DoorsCountText));
            OnPropertyChanged(nameof(WindowsCountText));
            UpdateStatusText();
        }

        /// <summary>
        /// Requires all three checks. The element's created phase, read as its display string, must
        /// equal phaseName. The ignore parameter must not be 1, and a missing parameter counts as
        /// not set. The host must be a wall of Basic kind, so non-wall hosts and walls of other
        /// kinds are excluded. A null element fails the first check, and any exception while
        /// reading the host counts as ineligible.
        /// </summary>
        private static bool IsElementEligible(FamilyInstance element, string phaseName, string ignoreParameterName)
        {
            if (element?.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsValueString() != phaseName)
            {
                return false;
            }

            if (element.LookupParameter(ignoreParameterName)?.AsInteger() == 1)
            {
                return false;
            }

            try
            {
                return element.Host is Wall wall && wall.WallType.Kind == WallKind.Basic;
            }
            catch
            {
                return false;
            }
        }

        private void Run()
        {
            // At least one of doors or windows must be selected; otherwise a dialog is shown and
            // nothing runs.
            if (!DoorsAction && !WindowsAction)
            {
                TaskDialog.Show("Внимание!", "Выберите хотя бы один вариант расчета проемов: для дверей или окон.");
                return;
            }

            OperationProgressViewModel progressModel = new OperationProgressViewModel
            {
                WindowTitle = "Расчет проемов",
                Message = "Выполняется обработка проемов",
                StatusText = "Подготовка к обработке"
            };

            // Copies are passed so that a later recalculation in this view model cannot change the
            // lists the handler is iterating.
            ProemExternalEventHandler eventHandler = new ProemExternalEventHandler(
                _commandData,
                _uiSettings,
                new List<ElementId>(_doorList),
                new List<ElementId>(_windowList),
                progressModel);
            ExternalEvent externalEvent = ExternalEvent.Create(eventHandler);
            // Must precede the first Raise, because the handler re-raises itself through this
            // reference after each batch.
            eventHandler.SetExternalEvent(externalEvent);

            // Cancelling in the progress window only sets the handler's flag; work stops at the
            // handler's next check.
            progressModel.CancelRequested += eventHandler.RequestCancel;

            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progressModel,
                RevitWindowHandleHelper.GetMainWindowHandle(_uiApp));
            // Shown modeless with Show, so Run continues at once; the window is owned by Revit's
            // main window.
            progressWindow.Show();

            CloseWindow?.Invoke();
            // Raise only queues the event; the handler runs later, when Revit processes it, after
            // this form is already closed.
            externalEvent.Raise();
        }

        /// <summary>
        /// Lists counts only for enabled kinds: both enabled with 12 doors and 7 windows gives
        /// "двери: 12 | окна: 7". With neither enabled, it asks the user to choose.
        /// </summary>
        private void UpdateStatusText()
        {
            List<string> parts = new List<string>();

            if (DoorsAction)
            {
                parts.Add("двери: " + _doorList.Count);
            }

            if (WindowsAction)
            {
                parts.Add("окна: " + _windowList.Count);
            }

            StatusText = parts.Count == 0
                ? "Выберите, какие проемы обрабатывать."
                : string.Join(" | ", parts);
        }
    }
}
