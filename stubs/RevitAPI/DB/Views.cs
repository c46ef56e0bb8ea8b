// Stand-in for the Revit API (the host program): views. A view is an element with its kind, scale
// and level; plans keep a view range.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule,
        DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport,
        PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal
    }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport,
        Legend, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, Elevation, Section, Detail, FloorPlan,
        AreaPlan, CeilingPlan, Drafting, Sheet, SystemsAnalysisReport
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

    public class View : Element
    {
        protected View() : base(BuiltInCategory.OST_Views) { }

        /// <summary>Stand-in: a view of a kind, named, optionally on a level.</summary>
        public View(ViewType viewType, string name, Level level = null) : this()
        {
            ViewType = viewType;
            base.Name = name;
            GenLevel = level;
            AddParameter(BuiltInParameter.VIEW_SCALE, 100);
        }

        public ViewType ViewType { get; protected set; }
        public Level GenLevel { get; protected set; }
        public bool IsTemplate { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where it is false for view templates, among
        /// others.
        /// </summary>
        public bool CanBePrinted => true;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public SketchPlane SketchPlane { get; set; }

        /// <summary>View names are unique in a document.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Elements.OfType<View>().Any(v => v != this && v.Name == value))
                    throw new Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        internal static string UniqueName(Document document, string name)
        {
            var names = new HashSet<string>(document.Elements.OfType<View>().Select(v => v.Name));
            var unique = name;
            for (var i = 1; names.Contains(unique); i++)
                unique = name + " (" + i + ")";
            return unique;
        }

        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();

        public void HideElements(ICollection<ElementId> elementIds)
        {
            Document.EnsureModifiable();
            Remember(_hidden.ToList(), old => { _hidden.Clear(); _hidden.UnionWith(old); });
            _hidden.UnionWith(elementIds);
        }

        /// <summary>Stand-in: whether the view hides the element.</summary>
        public bool IsHidden(ElementId elementId) => _hidden.Contains(elementId);

        /// <summary>The view's extent on a sheet: its crop box at its scale.</summary>
        public virtual BoundingBoxUV Outline
            => CropBox == null ? new BoundingBoxUV(0, 0, 0, 0)
                : new BoundingBoxUV(CropBox.Min.X / Scale, CropBox.Min.Y / Scale, CropBox.Max.X / Scale, CropBox.Max.Y / Scale);

        /// <summary>
        /// Always an empty list in this stub; Revit gives the ids of the parameters that the view's
        /// template does not control.
        /// </summary>
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => new List<ElementId>();

        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.EnsureModifiable();
            _overrides[elementId] = overrideGraphicSettings;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
            => _overrides.TryGetValue(elementId, out var settings) ? settings : new OverrideGraphicSettings();

        public int Scale
        {
            get => get_Parameter(BuiltInParameter.VIEW_SCALE)?.AsInteger() ?? 100;
            set
            {
                // Unlike HideElements, this setter makes no open-transaction check, whereas Revit
                // refuses to change a view's scale outside a transaction.
                Remember(Scale, old => get_Parameter(BuiltInParameter.VIEW_SCALE).Init(old));
                get_Parameter(BuiltInParameter.VIEW_SCALE).Init(value);
            }
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        /// <summary>Stand-in: a view type of a family.</summary>
        public ViewFamilyType(ViewFamily viewFamily, string name) : base(BuiltInCategory.INVALID, name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, double> _offsets;
        private readonly Dictionary<PlanViewPlane, ElementId> _levels;

        internal PlanViewRange(ElementId levelId)
        {
            _offsets = new Dictionary<PlanViewPlane, double>
            {
                [PlanViewPlane.TopClipPlane] = 7.5, [PlanViewPlane.CutPlane] = 4, [PlanViewPlane.BottomClipPlane] = 0,
                [PlanViewPlane.ViewDepthPlane] = 0, [PlanViewPlane.UnderlayBottom] = 0
            };
            _levels = _offsets.Keys.ToDictionary(p => p, p => levelId);
        }

        private PlanViewRange(PlanViewRange source)
        {
            _offsets = new Dictionary<PlanViewPlane, double>(source._offsets);
            _levels = new Dictionary<PlanViewPlane, ElementId>(source._levels);
        }

        internal PlanViewRange Copy() => new PlanViewRange(this);

        public double GetOffset(PlanViewPlane plane) => _offsets[plane];
        public void SetOffset(PlanViewPlane plane, double offset) => _offsets[plane] = offset;
        public ElementId GetLevelId(PlanViewPlane plane) => _levels[plane];
        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => _levels[plane] = levelId;
    }

    public class ViewPlan : View
    {
        private PlanViewRange _viewRange;

        /// <summary>Stand-in: a plan of a level (a floor or ceiling plan).</summary>
        public ViewPlan(ViewType viewType, string name, Level level) : base(viewType, name, level)
        {
            _viewRange = new PlanViewRange(level?.Id ?? ElementId.InvalidElementId);
        }

        public PlanViewRange GetViewRange() => _viewRange.Copy();

        public void SetViewRange(PlanViewRange viewRange)
        {
            // No transaction check and no check that the range is consistent are made here; Revit
            // refuses an invalid view range, and any change made outside a transaction.
            Remember(_viewRange, old => _viewRange = old);
            _viewRange = viewRange.Copy();
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var family = (document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily;
            if (family != ViewFamily.FloorPlan && family != ViewFamily.CeilingPlan && family != ViewFamily.StructuralPlan && family != ViewFamily.AreaPlan)
                throw new Exceptions.ArgumentException("The view family type is not a plan type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("The level does not exist.");
            // A structural plan type still gives ViewType.FloorPlan here, while Revit gives
            // structural plans EngineeringPlan.
            var plan = new ViewPlan(family == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan, View.UniqueName(document, level.Name), level);
            plan.SetTypeId(viewFamilyTypeId);
            return document.Created(plan);
        }
    }
}
