/*
 * Wraps a Revit wall type as a checkable row for the wall type picker, exposing its id, name, type
 * comment and width in millimetres.
 */
using Autodesk.Revit.DB;
using Core.Mvvm;

namespace wall_finish
{
    public sealed class WallTypeSelectionItem : ObservableObject
    {
        private bool _isSelected;

        public WallTypeSelectionItem(WallType wallType, bool isSelected)
        {
            WallType = wallType;
            _isSelected = isSelected;
        }

        public WallType WallType { get; }

        public ElementId WallTypeId => WallType.Id;

        public string Name => WallType.Name;

        /// <summary>
        /// Empty text when the type has no comment parameter or its value is null.
        /// </summary>
        public string Comment => WallType.get_Parameter(
                BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?
            .AsString() ?? string.Empty;

        /// <summary>
        /// Revit widths are in feet, so multiplying by 304.8 gives millimetres; for example 0.0656
        /// ft is about 20 mm.
        /// </summary>
        public double WidthMm => WallType.Width * 304.8;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
