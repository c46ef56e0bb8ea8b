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

        public int Scale
        {
            get => get_Parameter(BuiltInParameter.VIEW_SCALE)?.AsInteger() ?? 100;
            set
            {
                Remember(Scale, old => get_Parameter(BuiltInParameter.VIEW_SCALE).Init(old));
                get_Parameter(BuiltInParameter.VIEW_SCALE).Init(value);
            }
        }
    }
}
