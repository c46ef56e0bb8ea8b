/*
 * Backs the openings dialog. It lists the document phases, restores the saved phase, and collects
 * the ids of door and window instances that are eligible for the openings schedule. Checkbox and
 * prefix properties write straight into one ProemUI object, and that object is later handed to the
 * batch handler. Changing the phase saves it to user settings and rebuilds both id lists, the
 * counts and the summary. Run copies the current lists into a ProemExternalEventHandler, wires it
 * to an external event and a progress window, closes the dialog and raises the event.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using Core.Progress;
using Proem_MainClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Zalvovik;
using Settings = Zalvovik.Settings;

namespace Proem
{
    public class ProemViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly UIApplication _uiApp;
        private readonly ProemUI _uiSettings;
        /// <summary>
        /// Cleared and refilled by RecalculateElements. Run hands over copies, so a later
        /// recalculation cannot change lists that are already being processed.
        /// </summary>
        private readonly List<ElementId> _doorList = new();
        private readonly List<ElementId> _windowList = new();
        private string _selectedPhase;
        private string _statusText = string.Empty;

        public Action CloseWindow { get; set; }
        public BindingList<string> PhaseNames { get; }

        public string SelectedPhase
        {
            get => _selectedPhase;
            set
            {
                // Returning early on an unchanged value avoids re-saving the setting and
                // re-running the element collectors when a binding writes back the same phase.
                if (_selectedPhase == value)
                {
                    return;
                }

                _selectedPhase = value;
                // A null phase is saved as an empty string, and LoadPhases treats an empty string
                // as having no saved phase.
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
                // The summary lists only enabled categories, so toggling a checkbox rebuilds it.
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
        /// Computed from the current list count. RecalculateElements raises the change itself,
        /// because the lists are changed without any property setter.
        /// </summary>
        public string DoorsCountText => $"Найдено дверей, подходящих для включения в ведомость проемов: {_doorList.Count}";
        public string WindowsCountText => $"Найдено окон, подходящих для включения в ведомость проемов: {_windowList.Count}";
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

        public ProemViewModel(ExternalCommandData commandData)
        {
            _commandData = commandData;
            _uiApp = commandData.Application;
            _uiSettings = new ProemUI();
            PhaseNames = new BindingList<string>();

            RunCommand = new RelayCommand(Run, null);
            // Needs PhaseNames and _uiSettings, so it runs after they are created.
            LoadPhases();
            UpdateStatusText();
        }

        /// <summary>
        /// Writes _selectedPhase directly instead of using the setter, so the saved setting is not
        /// rewritten and recalculation runs exactly once. A saved phase that no longer exists in
        /// the document falls back to the first phase. If the document has no phases, the selection
        /// stays null and both lists stay empty.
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

            // With no phase selected, both lists stay empty and the counts read 0.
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

            FilteredElementCollector windowCollector = new FilteredElementCollector(doc)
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

            foreach (FamilyInstance window in windowCollector)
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
        /// The comparison uses the display string of the Phase Created parameter. A null element or
        /// a missing parameter gives null, which never matches a non-empty phase name. The
        /// exclusion parameter removes an element only when its integer value is 1, and an element
        /// without that parameter is kept. The host must be a Wall of kind Basic. An exception
        /// while reading Host or WallType counts as not eligible.
        /// </summary>
        private static bool IsElementEligible(FamilyInstance element, string phaseName, string ignoreParameterName)
        {
            string currentPhase = element?.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsValueString();
            if (currentPhase != phaseName)
            {
                return false;
            }

            Parameter ignoreParameter = element.LookupParameter(ignoreParameterName);
            if (ignoreParameter?.AsInteger() == 1)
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
            // At least one category must be enabled before anything is created.
            if (!DoorsAction && !WindowsAction)
            {
                TaskDialog.Show("Внимание!", "Выберите хотя бы один вариант расчета проемов: для дверей или окон.");
                return;
            }

            OperationProgressViewModel progress = new OperationProgressViewModel
            {
                WindowTitle = "Расчет проемов",
                Message = "Выполняется обработка проемов",
                StatusText = "Подготовка к обработке"
            };

            ProemExternalEventHandler handler = new ProemExternalEventHandler(
                _commandData,
                _uiSettings,
                new List<ElementId>(_doorList),
                new List<ElementId>(_windowList),
                progress);

            // The event is created from the handler and then given back to it, so the handler can
            // raise itself again between batches.
            ExternalEvent externalEvent = ExternalEvent.Create(handler);
            handler.SetExternalEvent(externalEvent);

            // Cancel is wired before the window is shown, so the progress window's cancel request
            // reaches the handler from the start.
            progress.CancelRequested += handler.RequestCancel;
            OperationProgressWindow progressWindow = new OperationProgressWindow(
                progress,
                RevitWindowHandleHelper.GetMainWindowHandle(_uiApp));
            progressWindow.Show();

            CloseWindow?.Invoke();
            // Raise only queues Execute for Revit to call. All processing then happens in the
            // handler.
            externalEvent.Raise();
        }

        private void UpdateStatusText()
        {
            List<string> parts = new List<string>();

            if (DoorsAction)
            {
                parts.Add($"двери: {_doorList.Count}");
            }

            if (WindowsAction)
            {
                parts.Add($"окна: {_windowList.Count}");
            }

            // For example, with both categories enabled and 3 doors and 5 windows this gives
            // "двери: 3 | окна: 5". With neither enabled, it shows the prompt.
            StatusText = parts.Count == 0
                ? "Выберите, какие проемы обрабатывать."
                : string.Join(" | ", parts);
        }
    }
}
