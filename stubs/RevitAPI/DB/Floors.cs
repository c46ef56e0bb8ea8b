// Stand-in for the Revit API (the host program): floors, ceilings and roofs, their types and layers,
// openings cut in them, 3D views and rays cast at element geometry. A floor's solid is its sketch
// extruded down by its type's thickness from its height, a ceiling's up from its height; its area is
// the sketch's, less the openings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }

        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; internal set; }
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;

        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            _layers = layers.ToList();
            for (var i = 0; i < _layers.Count; i++)
                _layers[i].LayerId = i;
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);

        public int LayerCount => _layers.Count;
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) => _layers[layerIdx].Function;
        public double GetWidth() => _layers.Sum(l => l.Width);
        /// <summary>
        /// This is fixed at false in this stub, while Revit reports whether the structure has
        /// vertical regions.
        /// </summary>
        public bool IsVerticallyCompound => false;
    }

    public class FloorType : HostObjAttributes
    {
        /// <summary>Stand-in: a floor type with its layers, top to bottom.</summary>
        public FloorType(string name, params CompoundStructureLayer[] layers) : base(BuiltInCategory.OST_Floors, name, layers) { }

        /// <summary>
        /// This is settable in this stub so a type can be marked as a foundation slab, while in
        /// Revit this property is read-only.
        /// </summary>
        public bool IsFoundationSlab { get; set; }
    }

    public class RoofType : HostObjAttributes
    {
        /// <summary>Stand-in: a roof type with its layers, top to bottom.</summary>
        public RoofType(string name, params CompoundStructureLayer[] layers) : base(BuiltInCategory.OST_Roofs, name, layers)
        {
            AddParameter(BuiltInParameter.ALL_MODEL_MANUFACTURER, null);
        }
    }

    public class RoofBase : HostObject
    {
        /// <summary>Stand-in: a roof of a type on a level.</summary>
        public RoofBase(RoofType type, Level level) : base(BuiltInCategory.OST_Roofs)
        {
            SetTypeId(type.Id);
            LevelId = level.Id;
            base.Name = type.Name;
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, 0.0).IsReadOnly = true;
        }

        public RoofType RoofType
        {
            get => Document.GetElement(GetTypeId()) as RoofType;
            set => ChangeTypeId(value.Id);
        }
    }

    public class DirectShape : Element
    {
        private DirectShape(BuiltInCategory category) : base(category) { }

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        /// <summary>
        /// The category id is only cast here, while Revit throws when the category is not one that
        /// direct shapes may use.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
            => document.Created(new DirectShape((BuiltInCategory)categoryId.Value));

        public void SetShape(IList<GeometryObject> shape)
        {
            Geometry.Clear();
            Geometry.AddRange(shape);
        }
    }

    /// <summary>A slab from sketch loops (the first outer) on a level, its openings cut in it.</summary>
    public abstract class CeilingAndFloor : HostObject
    {
        private readonly List<CurveLoop> _sketch;

        protected CeilingAndFloor(BuiltInCategory category, HostObjAttributes type, IList<CurveLoop> sketch, Level level) : base(category)
        {
            SetTypeId(type.Id);
            LevelId = level.Id;
            _sketch = sketch.ToList();
            base.Name = type.Name;
            AddParameter(BuiltInParameter.PHASE_CREATED, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.LEVEL_PARAM, level.Id).IsReadOnly = true;
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, 0.0).IsReadOnly = true;
            GeometryProvider = () => new GeometryObject[] { Body() };
        }

        /// <summary>The sketch loops, with the openings cut in the slab.</summary>
        internal IList<CurveLoop> Sketch => _sketch.Concat(Document.Elements.OfType<Opening>().Where(o => o.Host == this).Select(o => o.Loop)).ToList();

        /// <summary>The sketch at a height, extruded up (a ceiling) or down (a floor) by the type's thickness.</summary>
        protected Solid Slab(double z, XYZ direction)
        {
            var thickness = (Document.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0;
            thickness = thickness > 0 ? thickness : 0.1;
            var loops = Sketch.Select(l => CurveLoop.Create(l.Select(c => (Curve)Line.CreateBound(Flat(c.GetEndPoint(0)), Flat(c.GetEndPoint(1)))).ToList())).ToList();
            return new Solid(loops, direction, thickness, Id);

            XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, z);
        }

        internal abstract Solid Body();

        /// <summary>Works out what Revit shows as the slab's area and extent after a change.</summary>
        internal void Update()
        {
            var area = get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            var (oldArea, oldBox) = (area.AsDouble(), BoundingBox);
            Document.Record(() => { area.Init(oldArea); BoundingBox = oldBox; });
            var body = Body();
            get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).Init(body.Faces[1].Area);
            BoundingBox = body.GetBoundingBox();
        }

        protected static T Placed<T>(Document document, IList<CurveLoop> profile, ElementId levelId, Func<Level, T> create) where T : CeilingAndFloor
        {
            if (profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Exceptions.ArgumentException("The sketch must be made of closed loops.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("This is not a level.");
            var slab = document.Created(create(level));
            slab.get_Parameter(BuiltInParameter.PHASE_CREATED).Set(document.Phases.Cast<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            return slab;
        }
    }

    public class Floor : CeilingAndFloor
    {
        /// <summary>Stand-in: a floor of a type from sketch loops (the first outer) on a level.</summary>
        public Floor(FloorType type, IList<CurveLoop> sketch, Level level) : base(BuiltInCategory.OST_Floors, type, sketch, level)
        {
            AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            AddParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, 0);
            AddParameter(BuiltInParameter.SLAB_SHAPE_EDIT_SCHEDULE, null).IsReadOnly = true;
        }

        public FloorType FloorType
        {
            get => Document.GetElement(GetTypeId()) as FloorType;
            set => ChangeTypeId(value.Id);
        }

        internal override Solid Body()
            => Slab(((Level)Document.GetElement(LevelId)).Elevation + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), XYZ.BasisZ.Negate());

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
            => Create(document, profile, floorTypeId, levelId, false, null, 0);

        /// <summary>
        /// The slope arrow and slope are ignored in this stub, so the floor stays flat, while Revit
        /// slopes a floor that is created with a slope arrow.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var type = document.GetElement(floorTypeId) as FloorType ?? throw new Exceptions.ArgumentException("This is not a floor type.");
            var floor = Placed(document, profile, levelId, level => new Floor(type, profile, level));
            floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(isStructural ? 1 : 0);
            floor.Update();
            return floor;
        }
    }

    public class CeilingType : HostObjAttributes
    {
        /// <summary>Stand-in: a ceiling type with its layers, top to bottom.</summary>
        public CeilingType(string name, params CompoundStructureLayer[] layers) : base(BuiltInCategory.OST_Ceilings, name, layers)
        {
            AddParameter(BuiltInParameter.CEILING_THICKNESS, GetCompoundStructure().GetWidth()).IsReadOnly = true;
        }
    }

    public class Ceiling : CeilingAndFloor
    {
        /// <summary>Stand-in: a ceiling of a type from sketch loops (the first outer) on a level; its underside is at its height offset.</summary>
        public Ceiling(CeilingType type, IList<CurveLoop> sketch, Level level) : base(BuiltInCategory.OST_Ceilings, type, sketch, level)
        {
            AddParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, 0.0);
            AddParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
        }

        internal override Solid Body()
            => Slab(((Level)Document.GetElement(LevelId)).Elevation + get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble(), XYZ.BasisZ);

        /// <summary>Stand-in: a sloped ceiling keeps its slope arrow and slope; its solid stays flat.</summary>
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId, Line slopeArrow, double slope)
        {
            var ceiling = Create(document, profile, ceilingTypeId, levelId);
            ceiling.SlopeArrow = slopeArrow;
            ceiling.Slope = slope;
            return ceiling;
        }

        /// <summary>Stand-in: the slope a sloped ceiling was created with.</summary>
        public Line SlopeArrow { get; private set; }
        public double Slope { get; private set; }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var type = document.GetElement(ceilingTypeId) as CeilingType ?? throw new Exceptions.ArgumentException("This is not a ceiling type.");
            var ceiling = Placed(document, profile, levelId, level => new Ceiling(type, profile, level));
            ceiling.Update();
            return ceiling;
        }
    }

    public class Opening : Element
    {
        internal Opening(Element host, CurveLoop loop)
        {
            Host = host;
            Loop = loop;
        }

        public Element Host { get; }
        internal CurveLoop Loop { get; }

        public CurveArray BoundaryCurves
        {
            get
            {
                var curves = new CurveArray();
                foreach (var curve in Loop)
                    curves.Append(curve);
                return curves;
            }
        }

        /// <summary>The curves in the order given must close one loop, as Revit requires of an opening's sketch.</summary>
        internal static CurveLoop LoopOf(CurveArray profile)
        {
            var curves = profile.Cast<Curve>().ToList();
            try
            {
                var loop = CurveLoop.Create(curves);
                if (!loop.IsOpen())
                    return loop;
            }
            catch (Exceptions.ArgumentException)
            {
            }

            throw new Exceptions.InvalidOperationException("The opening's curves do not form one closed loop.");
        }
    }

    public class View3D : View
    {
        private View3D(bool perspective) : base(ViewType.ThreeD, "{3D}") { IsPerspective = perspective; }

        public bool IsPerspective { get; }

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
            => Create(document, viewFamilyTypeId, true);

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
            => Create(document, viewFamilyTypeId, false);

        /// <summary>
        /// The view family type is stored without a check in this stub, while Revit throws unless
        /// it is a 3D view family type.
        /// </summary>
        private static View3D Create(Document document, ElementId viewFamilyTypeId, bool perspective)
        {
            var view = new View3D(perspective);
            view.SetTypeId(viewFamilyTypeId);
            view.Name = UniqueName(document, "{3D}");
            return document.Created(view);
        }
    }

    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            _reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }
        public Reference GetReference() => _reference;
        /// <summary>
        /// This is always the identity in this stub, while Revit gives the transform of the
        /// instance or link that the hit lies in.
        /// </summary>
        public Transform GetInstanceTransform() => Transform.Identity;
    }

    /// <summary>Casts rays at the faces of the geometry of the elements that pass the filter.</summary>
    public class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;

        /// <summary>
        /// The target type and the links flag are never read, so Find always reports planar faces
        /// of solids whatever the target and never searches links. The view is used only for its
        /// document, so elements hidden in it are still hit, unlike Revit, which only finds
        /// elements visible in the view.
        /// </summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter;
            _view = view3d;
            TargetType = targetType;
        }

        public FindReferenceTarget TargetType { get; set; }
        public bool FindReferencesInRevitLinks { get; set; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var ray = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            foreach (var element in _view.Document.Elements.Where(e => !(e is ElementType) && _filter.PassesElement(e)))
            {
                var geometry = element.get_Geometry(new Options());
                if (geometry == null)
                    continue;
                foreach (var face in geometry.OfType<Solid>().SelectMany(s => s.Faces.Items).OfType<PlanarFace>())
                {
                    var along = ray.DotProduct(face.FaceNormal);
                    if (Math.Abs(along) < 1e-12)
                        continue;
                    var distance = (face.Origin - origin).DotProduct(face.FaceNormal) / along;
                    if (distance < 0)
                        continue;
                    var point = origin + ray * distance;
                    if (face.IsInside(face.ToUV(point)))
                        hits.Add(new ReferenceWithContext(new Reference(element.Id, face, point), distance));
                }
            }

            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();
    }
}
