/*
 * Holds the options of the door sorting dialog and runs the sort when the start command fires. The
 * window binds to the option properties. The window also sets CloseWindow, and the view model
 * calls it so that true or false becomes the window's dialog result.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core;
using Doors;

namespace Sort_Doors
{
    public class DoorSortViewModel : Core.Mvvm.ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private bool _createSchedule;
        private bool _sortNumbers = true;
        private bool _sortTypes = true;
        private string _prefix = "Д-";

        public DoorSortViewModel(ExternalCommandData commandData)
        {
            _commandData = commandData;
            StartCommand = new Core.Mvvm.RelayCommand(Start);
            CancelCommand = new Core.Mvvm.RelayCommand(Cancel);
        }

        public Action<bool> CloseWindow { get; set; }

        public bool CreateSchedule
        {
            get => _createSchedule;
            set { _createSchedule = value; OnPropertyChanged(nameof(CreateSchedule)); }
        }

        public bool SortNumbers
        {
            get => _sortNumbers;
            set { _sortNumbers = value; OnPropertyChanged(nameof(SortNumbers)); }
        }

        public bool SortTypes
        {
            get => _sortTypes;
            set { _sortTypes = value; OnPropertyChanged(nameof(SortTypes)); }
        }

        public string Prefix
        {
            get => _prefix;
            set { _prefix = value; OnPropertyChanged(nameof(Prefix)); }
        }

        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }

        private void Start()
        {
            // At least one of the two sort options must be on. Otherwise a warning is shown and
            // the window stays open, because CloseWindow is not called.
            if (!SortNumbers && !SortTypes)
            {
                TaskDialog.Show("Предупреждение!", "Выберите хотя бы одну опцию сортировки");
                return;
            }

            var doc = _commandData.Application.ActiveUIDocument.Document;
            // A null prefix is passed as an empty string. The sort runs on the active document
            // before any schedule is created.
            Command.SortDoors(doc, SortNumbers, SortTypes, Prefix ?? string.Empty);

            if (CreateSchedule)
                new CreateDoorSchedule().CreateSchedule(_commandData);

            // Closing with true reports success to whoever called ShowDialog; Cancel below reports
            // false.
            CloseWindow?.Invoke(true);
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }
    }
}
