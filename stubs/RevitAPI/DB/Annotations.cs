// Stand-in for the Revit API (the host program): view-specific elements (detail lines, filled
// regions, dimensions, text), their types and styles, graphic overrides, drafting views and images
// saved into the project. A dimension measures between its references along its line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle(Category category, GraphicsStyleType type)
        {
            GraphicsStyleCategory = category;
            GraphicsStyleType = type;
            base.Name = category.Name;
        }

        public Category GraphicsStyleCategory { get; }
        public GraphicsStyleType GraphicsStyleType { get; }
    }

    public class ReferenceArray : APIArray<Reference>
    {
        public void Append(Reference reference) => Items.Add(reference);
        public void Clear() => Items.Clear();
    }

    public class CurveElement : Element
    {
        protected CurveElement(BuiltInCategory category, Curve curve) : base(category)
        {
            SetCurve(curve);
        }

        private Curve _curve;

        public Curve GeometryCurve => _curve;

        private GraphicsStyle _lineStyle;

        public Element LineStyle
        {
            get => _lineStyle;
            set
            {
                Remember(_lineStyle, old => _lineStyle = old);
                _lineStyle = (GraphicsStyle)value;
            }
        }

        private void SetCurve(Curve curve)
        {
            _curve = curve.Clone();
            _curve.Reference = new Reference(Id, _curve);
            Location = new LocationCurve(_curve);
        }

        /// <summary>The curve's reference names this element once it is in the document.</summary>
        internal void Placed() => SetCurve(_curve);
    }

    public class DetailCurve : CurveElement
    {
        internal DetailCurve(View view, Curve curve) : base(BuiltInCategory.OST_Lines, curve)
        {
            OwnerViewId = view.Id;
        }
    }

    public class DetailLine : DetailCurve
    {
        internal DetailLine(View view, Curve curve) : base(view, curve) { }
    }

    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed, OrdinateDimension, AlignmentStationLabel }

    public class DimensionType : ElementType
    {
        /// <summary>Stand-in: a dimension type of a style.</summary>
        public DimensionType(string name, DimensionStyleType styleType) : base(BuiltInCategory.INVALID, name)
        {
            StyleType = styleType;
        }

        public DimensionStyleType StyleType { get; }

        public ICollection<ElementId> GetSimilarTypes()
            => Document.Elements.OfType<DimensionType>().Where(t => t != this && t.StyleType == StyleType).Select(t => t.Id).ToList();
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double value, XYZ origin)
        {
            Value = value;
            Origin = origin;
            LeaderEndPosition = origin;
            TextPosition = origin;
        }

        public double? Value { get; }
        /// <summary>
        /// This stub always formats the value as whole millimetres (feet × 304.8, rounded,
        /// invariant culture), whereas Revit formats ValueString by the dimension's unit settings.
        /// </summary>
        public string ValueString => Math.Round(Value.GetValueOrDefault() * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture);
        public XYZ Origin { get; }
        public XYZ LeaderEndPosition { get; set; }
        public XYZ TextPosition { get; set; }
        public bool IsTextPositionAdjustable() => true;
    }

    public class DimensionSegmentArray : APIArray<DimensionSegment>
    {
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> segments) : base(segments) { }
    }

    public class Dimension : Element
    {
        private readonly List<double> _positions;

        internal Dimension(View view, Line line, ReferenceArray references, DimensionType type, Document document) : base(BuiltInCategory.INVALID)
        {
            OwnerViewId = view.Id;
            Curve = line;
            References = new ReferenceArray();
            foreach (Reference reference in references)
                References.Append(reference);
            if (type != null)
                SetTypeId(type.Id);
            _positions = references.Cast<Reference>().Select(r => Position(document, r, line)).OrderBy(p => p).ToList();
            Segments = new DimensionSegmentArray(_positions.Count > 2
                ? _positions.Zip(_positions.Skip(1), (a, b) => new DimensionSegment(b - a, line.Origin + line.Direction * ((a + b) / 2)))
                : Enumerable.Empty<DimensionSegment>());
            LeaderEndPosition = line.Origin + line.Direction * (_positions.Average());
        }

        /// <summary>An alignment: it locks two parallel faces together and measures nothing.</summary>
        internal Dimension(View view, Reference first, Reference second) : base(BuiltInCategory.INVALID)
        {
            if (!(first?.GeometryObject is PlanarFace a) || !(second?.GeometryObject is PlanarFace b) || a.FaceNormal.CrossProduct(b.FaceNormal).GetLength() > 1e-9)
                throw new Exceptions.ArgumentException("The references are not parallel planar faces.");
            OwnerViewId = view.Id;
            References = new ReferenceArray();
            References.Append(first);
            References.Append(second);
            _positions = new List<double>();
            Segments = new DimensionSegmentArray(Enumerable.Empty<DimensionSegment>());
            IsLocked = true;
        }

        public bool IsLocked { get; set; }
        public Curve Curve { get; }
        public ReferenceArray References { get; }
        public DimensionSegmentArray Segments { get; }
        public int NumberOfSegments => Segments.Size;
        public View View => Document.GetElement(OwnerViewId) as View;
        public DimensionType DimensionType => Document.GetElement(GetTypeId()) as DimensionType;

        /// <summary>The measured distance for a dimension of one segment; null when it has several.</summary>
        public double? Value => _positions.Count == 2 ? _positions[1] - _positions[0] : (double?)null;

        /// <summary>
        /// As with DimensionSegment, this is whole millimetres in this stub; Revit formats the
        /// value by the dimension's units.
        /// </summary>
        public string ValueString => Value.HasValue ? Math.Round(Value.Value * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        public XYZ LeaderEndPosition { get; set; }
        public XYZ TextPosition { get; set; }

        /// <summary>Where along the dimension line a reference lies: its geometry, else its element's location.</summary>
        private static double Position(Document document, Reference reference, Line line)
        {
            XYZ point;
            switch (reference.GeometryObject)
            {
                case Curve curve:
                    point = curve.IsBound ? curve.GetEndPoint(0) : curve.Evaluate(0, false);
                    break;
                case Edge edge:
                    point = edge.AsCurve().GetEndPoint(0);
                    break;
                case PlanarFace face:
                    point = face.Origin;
                    break;
                default:
                    var element = document.GetElement(reference.ElementId);
                    var location = element?.Location;
                    point = reference.GlobalPoint ?? (element as Grid)?.Curve.GetEndPoint(0)
                            ?? (location as LocationPoint)?.Point ?? (location as LocationCurve)?.Curve.GetEndPoint(0) ?? XYZ.Zero;
                    break;
            }

            return (point - line.Origin).DotProduct(line.Direction);
        }
    }

    public enum FillPatternTarget { Drafting, Model }

    public class FillPattern
    {
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        /// <summary>Stand-in: a fill pattern in the project.</summary>
        public FillPatternElement(FillPattern pattern)
        {
            _pattern = pattern;
            base.Name = pattern.Name;
        }

        public FillPattern GetFillPattern() => _pattern;

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
            => document.Elements.OfType<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.GetFillPattern().Target == target);
    }

    public class FilledRegionType : ElementType
    {
        /// <summary>Stand-in: a filled region type.</summary>
        public FilledRegionType(string name) : base(BuiltInCategory.INVALID, name) { }

        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color BackgroundPatternColor { get; set; } = new Color(255, 255, 255);
        public bool IsMasking { get; set; }
        public int LineWeight { get; set; } = 1;
    }

    public class FilledRegion : Element
    {
        private FilledRegion(View view, IList<CurveLoop> boundaries)
        {
            OwnerViewId = view.Id;
            Boundaries = boundaries.ToList();
        }

        internal IList<CurveLoop> Boundaries { get; }

        public IList<CurveLoop> GetBoundaries() => Boundaries.ToList();

        /// <summary>
        /// This stub checks only that the type is a filled region type and the view is a view.
        /// Revit also rejects boundaries that cannot form a valid filled region, and views that
        /// cannot hold one.
        /// </summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Exceptions.ArgumentException("This is not a filled region type.");
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("This is not a view.");
            var region = new FilledRegion(view, boundaries);
            region.SetTypeId(typeId);
            return document.Created(region);
        }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; private set; } = -1;

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color;
            return this;
        }

        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId patternId)
        {
            ProjectionLinePatternId = patternId;
            return this;
        }

        public OverrideGraphicSettings SetProjectionLineWeight(int weight)
        {
            ProjectionLineWeight = weight;
            return this;
        }
    }

    public class ViewDrafting : View
    {
        private ViewDrafting() : base(ViewType.DraftingView, "Чертежный вид") { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.Drafting)
                throw new Exceptions.ArgumentException("The view family type is not a drafting type.");
            var view = new ViewDrafting();
            view.SetTypeId(viewFamilyTypeId);
            view.Name = UniqueName(document, "Чертежный вид");
            return document.Created(view);
        }
    }

    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }

    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }

    public enum ZoomFitType { FitToPage, Zoom }

    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions
    {
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public string ViewName { get; set; }
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => ViewsAndSheets = viewsAndSheets;
        internal IList<ElementId> ViewsAndSheets { get; private set; }
    }

    /// <summary>An image kept in the project: what Revit rendered of a view (the stand-in keeps no pixels).</summary>
    public class ImageType : ElementType
    {
        internal ImageType(string name, ElementId sourceViewId, int pixelSize) : base(BuiltInCategory.INVALID, name)
        {
            SourceViewId = sourceViewId;
            PixelSize = pixelSize;
        }

        /// <summary>Stand-in: the view the image was made of, and its size in pixels.</summary>
        public ElementId SourceViewId { get; }
        public int PixelSize { get; }
    }

    public class ImageView : View
    {
        internal ImageView(string name, ImageType image) : base(ViewType.Rendering, name)
        {
            SetTypeId(image.Id);
        }
    }

    public static class ThinLinesOptions
    {
        public static bool AreThinLinesEnabled { get; set; } = true;
    }

    public class Grid : Element
    {
        /// <summary>Stand-in: a grid line; its geometry is the line, with a reference to the grid.</summary>
        public Grid(Curve curve) : base(BuiltInCategory.OST_Grids)
        {
            _curve = curve.Clone();
            GeometryProvider = () => new GeometryObject[] { Curve };
        }

        private readonly Curve _curve;

        public Curve Curve
        {
            get
            {
                var curve = _curve.Clone();
                curve.Reference = new Reference(Id, curve);
                return curve;
            }
        }
    }
}
