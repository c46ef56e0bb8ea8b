/*
 * Links one finish name to a chosen ceiling type and a create-boundary flag. The two editable
 * properties raise change notifications so a bound view refreshes. FinishName is a plain property,
 * so changes to it after binding do not reach the view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Core.Mvvm;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingFinishMapping : ObservableObject
    {
        private CeilingTypeOption _selectedCeilingType;
        public string FinishName { get; set; }

        public CeilingTypeOption SelectedCeilingType
        {
            get => _selectedCeilingType;
            set
            {
                _selectedCeilingType = value;
                OnPropertyChanged(nameof(SelectedCeilingType));
            }
        }

        /// <summary>
        /// Boundary creation is on by default for each new mapping until the user clears it.
        /// </summary>
        private bool _createBoundary = true;
        public bool CreateBoundary
        {
            get => _createBoundary;
            set
            {
                _createBoundary = value;
                OnPropertyChanged(nameof(CreateBoundary));
            }
        }
    }
}
