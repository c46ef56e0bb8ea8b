/*
 * Shared state for the dimensioning command: static lists of dimension types and wall type options
 * filled by Execute and read by the view model, plus the persisted style choice and line helpers.
 * line_bool carries one candidate dimension line, its active flag and the walls merged into it.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Dimensions
{
    public static class MainDimClasses
    {
        /// <summary>
        /// Looked up by the saved style name on each read. If no name matches, First throws and the
        /// first list entry is returned instead, so DimStyles must not be empty.
        /// </summary>
        public static DimensionType SelectedDimstyle
        {
            get
            {
                try
                {
                    return DimStyles.First(s => s.Name == Zalvovik.Settings.Default.dimension_Dimstyle);
                }
                catch
                {
                    return DimStyles[0];
                }
            }
            set
            {
                // Assigning persists the name at once, so value must not be null.
                Zalvovik.Settings.Default.dimension_Dimstyle = value.Name;
                Zalvovik.Settings.Default.Save();
            }
        }
        public static IList<DimensionType> DimStyles = new List<DimensionType>();
        /// <summary>
        /// Evaluates the curve at the raw parameters -offset and Length+offset. For a line
        /// parameterised from 0, this extends both ends by offset: a 0..20 line with offset 10
        /// spans -10..30.
        /// </summary>
        public static Line ExtendLine(Curve lin, double offset)
        {
            XYZ p1 = lin.Evaluate(-offset, false);
            XYZ p2 = lin.Evaluate(offset + lin.Length, false);

            return Autodesk.Revit.DB.Line.CreateBound(p1, p2);
        }
        /// <summary>
        /// A curved location line is replaced by the chord between its endpoints, and the method
        /// returns that line's direction.
        /// </summary>
        public static XYZ GetWallDirection(Wall wall)
        {
            Autodesk.Revit.DB.Curve c = (wall.Location as Autodesk.Revit.DB.LocationCurve).Curve;
            var l = c as Line;
            if (l == null)
            {
                l = Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(1));
            }
            return l.Direction;
        }
        public static IList<WallTypeOption> WallTypes = new List<WallTypeOption>();
    }
    public class WallTypeOption : Core.Mvvm.ObservableObject
    {
        private bool _create;

        public bool Create
        {
            get => _create;
            set
            {
                _create = value;
                OnPropertyChanged(nameof(Create));
            }
        }
        public string Name { get; set; }

        public int ElementId { get; set; }
    }
    public class line_bool
    {
        public Line line { get; set; }
        /// <summary>
        /// True while the line is still active; set to false once another line absorbs it.
        /// </summary>
        public bool exc { get; set; }
        public List<Wall> walls = new List<Wall>();

    }
}
