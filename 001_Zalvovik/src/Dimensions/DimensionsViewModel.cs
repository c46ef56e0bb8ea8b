/*
 * View model for the dimensioning dialog. At construction it copies MainDimClasses.WallTypes and
 * DimStyles into observable collections and preselects the saved style. Run writes the chosen
 * style back through MainDimClasses.SelectedDimstyle, which saves it, and both commands close the
 * window through the CloseWindow callback that the window installs.
 */
using Autodesk.Revit.DB;
using Core.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Dimensions
{
    public class DimensionsViewModel : ObservableObject
    {
        private bool _selectAll;
        private DimensionType _selectedDimensionType;

        public Action<bool> CloseWindow { get; set; }
        public ObservableCollection<WallTypeOption> WallTypes { get; }
        public ObservableCollection<DimensionType> DimensionStyles { get; }

        /// <summary>
        /// Setting SelectAll pushes the value into every option's Create flag. Ticking options one
        /// by one does not update SelectAll.
        /// </summary>
        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                if (_selectAll == value)
                    return;

                _selectAll = value;
                foreach (WallTypeOption wallType in WallTypes)
                    wallType.Create = value;

                OnPropertyChanged(nameof(SelectAll));
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public DimensionType SelectedDimensionType
        {
            get => _selectedDimensionType;
            set
            {
                _selectedDimensionType = value;
                OnPropertyChanged(nameof(SelectedDimensionType));
            }
        }

        public ICommand RunCommand { get; }
        public ICommand CancelCommand { get; }

        public DimensionsViewModel()
        {
            // The collection holds the same WallTypeOption objects as the static list, so Create
            // ticks stay visible to the command after the dialog closes.
            WallTypes = new ObservableCollection<WallTypeOption>(MainDimClasses.WallTypes);
            DimensionStyles = new ObservableCollection<DimensionType>(MainDimClasses.DimStyles);
            SelectedDimensionType = MainDimClasses.SelectedDimstyle;

            RunCommand = new RelayCommand(Run, null);
            CancelCommand = new RelayCommand(Cancel, null);
        }

        /// <summary>
        /// The style is saved even when no CloseWindow callback is set.
        /// </summary>
        private void Run()
        {
            MainDimClasses.SelectedDimstyle = SelectedDimensionType;
            CloseWindow?.Invoke(true);
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }
    }
}
