// Stand-in for the Revit API (the host program): the kinds of elements the add-in reads and writes.
// A test builds them with the constructors here and puts them in a document with Document.Add.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        protected ElementType() { }

        public ElementType(BuiltInCategory category, string name) : base(category)
        {
            base.Name = name;
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_MARK, null);
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, null);
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE, null);
            AddParameter(BuiltInParameter.KEYNOTE_PARAM, null);
        }

        public virtual string FamilyName { get; set; } = string.Empty;
        /// <summary>
        /// Both are always true in this stub, while Revit reports false for types that it will not
        /// let be deleted or renamed.
        /// </summary>
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;

        public virtual ElementType Duplicate(string name)
        {
            Document.EnsureModifiable();
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use for this element type: " + name);
            var copy = Copy<ElementType>();
            copy.Name = name;
            return Document.Created(copy);
        }
    }

    public class Phase : Element
    {
        public Phase(string name)
        {
            base.Name = name;
            AddParameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER, 0).IsReadOnly = true;
        }
    }

    public class PhaseArray : APIArray<Phase>
    {
        internal PhaseArray(IEnumerable<Phase> phases) : base(phases)
        {
            for (var i = 0; i < Items.Count; i++)
                Items[i].get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).Init(i + 1);
        }
    }

    public class Level : Element
    {
        public Level(string name, double elevation) : base(BuiltInCategory.OST_Levels)
        {
            base.Name = name;
            Elevation = elevation;
        }

        public double Elevation { get; set; }
        /// <summary>
        /// This stub returns the same value as Elevation, while Revit measures it from the project
        /// origin, so the two can differ there.
        /// </summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
            => document.Created(new Level("Уровень " + (document.Elements.OfType<Level>().Count() + 1), elevation));
    }

    public class Material : Element
    {
        public Material(string name)
        {
            base.Name = name;
            AddParameter(BuiltInParameter.MATERIAL_PHYSICAL_DESCRIPTION, null);
        }

        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color Color { get; set; } = new Color(128, 128, 128);
        public string MaterialClass { get; set; } = string.Empty;
        public int Transparency { get; set; }
        public string MaterialCategory { get; set; } = string.Empty;

        public static ElementId Create(Document document, string name) => document.Created(new Material(name)).Id;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true in this stub, while Revit's Color reports false for a color that was never
        /// set.
        /// </summary>
        public bool IsValid => true;
    }

    public abstract class Location
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; set; }
        public double Rotation { get; set; }

        public override bool Move(XYZ translation)
        {
            Point = Point + translation;
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            Point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(Point);
            Rotation += angle;
            return true;
        }
    }

    /// <summary>
    /// This class has no Rotate override, so rotating a curve-located element such as a wall
    /// returns false and leaves its curve unchanged in this stub, while Revit rotates the curve.
    /// </summary>
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; set; }

        public override bool Move(XYZ translation)
        {
            Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation));
            return true;
        }
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH }

    public class Reference
    {
        public Reference(Element element) : this(element.Id) { }

        internal Reference(ElementId elementId, GeometryObject geometryObject = null, XYZ globalPoint = null)
        {
            ElementId = elementId;
            GeometryObject = geometryObject;
            GlobalPoint = globalPoint;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; }
        public UV UVPoint => null;
        public ElementReferenceType ElementReferenceType => GeometryObject is Face ? ElementReferenceType.REFERENCE_TYPE_SURFACE
            : GeometryObject is Curve || GeometryObject is Edge ? ElementReferenceType.REFERENCE_TYPE_LINEAR
            : ElementReferenceType.REFERENCE_TYPE_NONE;

        /// <summary>Stand-in: the face, edge or curve this reference points at, if any.</summary>
        public GeometryObject GeometryObject { get; }

        /// <summary>
        /// This stub builds the string from the element id and geometry id, so it does not match
        /// the string Revit returns.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) => ElementId + (GeometryObject == null ? "" : ":" + GeometryObject.Id);
    }

    public class Family : Element
    {
        private readonly List<ElementId> _symbolIds = new List<ElementId>();
        private readonly BuiltInCategory _familyCategory;

        /// <summary>Stand-in: a loaded family of a category. Like Revit's, the family element itself has no category.</summary>
        public Family(BuiltInCategory category, string name)
        {
            _familyCategory = category;
            base.Name = name;
        }

        public Category FamilyCategory
        {
            get => Document?.Settings.Categories.get_Item(_familyCategory);
            // The setter ignores the value in this stub, while Revit's changes the family's
            // category.
            set { }
        }

        public ElementId FamilyCategoryId => new ElementId(_familyCategory);
        internal BuiltInCategory FamilyBuiltInCategory => _familyCategory;
        public bool IsEditable { get; set; } = true;
        public bool IsInPlace { get; set; }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(_symbolIds);

        internal void AddSymbol(FamilySymbol symbol) => _symbolIds.Add(symbol.Id);
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Family family, string name) : base(family.FamilyBuiltInCategory, name)
        {
            Family = family;
            if (family.Document != null)
                family.Document.Add(this);
            family.AddSymbol(this);
            AddParameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, family.Name).IsReadOnly = true;
            AddParameter(BuiltInParameter.SYMBOL_NAME_PARAM, name).IsReadOnly = true;
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_NAME, name).IsReadOnly = true;
            AddParameter(BuiltInParameter.ALL_MODEL_MANUFACTURER, null);
        }

        public Family Family { get; }
        public override string FamilyName
        {
            get => Family.Name;
            set { }
        }

        public bool IsActive { get; private set; } = true;

        public void Activate()
        {
            Document.EnsureModifiable();
            IsActive = true;
        }

        public override ElementType Duplicate(string name)
        {
            var copy = (FamilySymbol)base.Duplicate(name);
            Family.AddSymbol(copy);
            return copy;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, Element host = null, Level level = null) : base(symbol.BuiltInCategory)
        {
            SetTypeId(symbol.Id);
            Host = host;
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            base.Name = symbol.Name;
            AddParameter(BuiltInParameter.PHASE_CREATED, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, null);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null);
            AddParameter(BuiltInParameter.LEVEL_PARAM, LevelId).IsReadOnly = true;
        }

        public FamilySymbol Symbol => Document.GetElement(GetTypeId()) as FamilySymbol;
        public Element Host { get; set; }
        public Element SuperComponent { get; set; }
        public double HostParameter { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public bool FacingFlipped { get; set; }
        public bool HandFlipped { get; set; }
        public bool Mirrored { get; set; }

        /// <summary>The rooms on either side, as Revit works them out (in the last phase); a test sets them.</summary>
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }

        /// <summary>
        /// The phase is ignored in this stub, so every phase gives the same room, while Revit
        /// returns the room in the given phase.
        /// </summary>
        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;
        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;

        public ICollection<ElementId> GetSubComponentIds()
            => Document.Elements.OfType<FamilyInstance>().Where(i => i.SuperComponent == this).Select(i => i.Id).ToList();

        public Transform GetTransform()
        {
            var origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            var transform = Transform.CreateTranslation(origin);
            transform.BasisX = HandOrientation;
            transform.BasisY = FacingOrientation;
            transform.BasisZ = HandOrientation.CrossProduct(FacingOrientation);
            return transform;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room(Phase phase, Level level = null) : base(BuiltInCategory.OST_Rooms)
        {
            AddParameter(BuiltInParameter.ROOM_NAME, "Помещение");
            AddParameter(BuiltInParameter.ROOM_NUMBER, null);
            AddParameter(BuiltInParameter.ROOM_AREA, 0.0).IsReadOnly = true;
            AddParameter(BuiltInParameter.ROOM_FINISH_FLOOR_PARAM, null);
            AddParameter(BuiltInParameter.ROOM_FINISH_WALL, null);
            AddParameter(BuiltInParameter.ROOM_FINISH_CEILING, null);
            AddParameter(BuiltInParameter.ROOM_FINISH_BASE, null);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null);
            AddParameter(BuiltInParameter.ROOM_PHASE, phase?.Id ?? ElementId.InvalidElementId).IsReadOnly = true;
            AddParameter(BuiltInParameter.ROOM_LEVEL_ID, level?.Id ?? ElementId.InvalidElementId).IsReadOnly = true;
            AddParameter(BuiltInParameter.ROOM_LEVEL_NAME, level?.Name).IsReadOnly = true;
            AddParameter(BuiltInParameter.ROOM_UPPER_OFFSET, 0.0);
            AddParameter(BuiltInParameter.ROOM_LOWER_OFFSET, 0.0);
            AddParameter(BuiltInParameter.ROOM_HEIGHT, 0.0).IsReadOnly = true;
            LevelId = level?.Id ?? ElementId.InvalidElementId;
        }

        public double UnboundedHeight
        {
            get => get_Parameter(BuiltInParameter.ROOM_HEIGHT).AsDouble();
            set => get_Parameter(BuiltInParameter.ROOM_HEIGHT).Init(value);
        }

        public double BaseOffset
        {
            get => get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble();
            set => get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).Set(value);
        }

        public double LimitOffset
        {
            get => get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble();
            set => get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(value);
        }

        public double Volume { get; set; }

        public bool IsPointInRoom(XYZ point)
            => Boundary.Count > 0 && new SpatialElementGeometryCalculator(Document).CalculateSpatialElementGeometry(this).GetGeometry().Contains(point);
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class SpatialElement : Element
    {
        protected SpatialElement(BuiltInCategory category) : base(category) { }

        /// <summary>"Name Number", as Revit returns it; setting it sets the name alone.</summary>
        public override string Name
        {
            get => (get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() + " " + Number).Trim();
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value);
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value);
        }

        public double Area
        {
            get => get_Parameter(BuiltInParameter.ROOM_AREA).AsDouble();
            set => get_Parameter(BuiltInParameter.ROOM_AREA).Init(value);
        }

        public double Perimeter { get; set; }

        public Level Level => Document?.GetElement(LevelId) as Level;

        /// <summary>Stand-in: the boundary loops Revit works out for this room, as a test sets them.</summary>
        public List<List<BoundarySegment>> Boundary { get; } = new List<List<BoundarySegment>>();

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
            => Boundary.Select(loop => (IList<BoundarySegment>)loop.ToList()).ToList();
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    /// <summary>A room's volume: its boundary loops at its base, extruded by its unbounded height.</summary>
    public class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document) { }

        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
        {
            var room = (Architecture.Room)spatialElement;
            var baseZ = (room.Level?.Elevation ?? 0) + room.BaseOffset;
            var loops = room.Boundary.Select(loop => CurveLoop.Create(loop.Select(segment =>
            {
                var curve = segment.GetCurve();
                var lift = Transform.CreateTranslation(new XYZ(0, 0, baseZ - curve.GetEndPoint(0).Z));
                return curve.CreateTransformed(lift);
            }).ToList())).ToList();
            return new SpatialElementGeometryResults(GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, room.UnboundedHeight));
        }
    }

    public class SpatialElementGeometryResults
    {
        private readonly Solid _solid;

        internal SpatialElementGeometryResults(Solid solid) { _solid = solid; }

        public Solid GetGeometry() => _solid;
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;

        /// <summary>Stand-in: a segment of a room boundary, with the element that bounds it.</summary>
        public BoundarySegment(Curve curve, ElementId elementId)
        {
            _curve = curve;
            ElementId = elementId;
        }

        public ElementId ElementId { get; }
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => _curve;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    public class Document
    {
        private readonly DB.Document _document;

        internal Document(DB.Document document) { _document = document; }

        /// <summary>An unplaced room in the phase.</summary>
        public Room NewRoom(Phase phase) => _document.Created(new Room(phase));

        /// <summary>
        /// bPerpendicularFace is ignored in this stub, while Revit uses it to choose between an
        /// opening cut perpendicular to the face and a vertical one.
        /// </summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            var opening = _document.Created(new Opening(hostElement, Opening.LoopOf(profile)));
            (hostElement as CeilingAndFloor)?.Update();
            return opening;
        }

        /// <summary>
        /// structuralType is ignored in this stub, while Revit uses it to place the instance as a
        /// beam, column or other structural kind.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element level, DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive)
                throw new Exceptions.ArgumentException("The symbol is not active.");
            var instance = _document.Created(new FamilyInstance(symbol, null, level as Level));
            instance.Location = new LocationPoint(location);
            instance.HandOrientation = referenceDirection.Normalize();
            instance.FacingOrientation = XYZ.BasisZ.CrossProduct(instance.HandOrientation);
            return instance;
        }

        /// <summary>The curve must lie in the sketch plane; on the plane of a sketch being edited it joins that sketch.</summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var plane = sketchPlane.GetPlane();
            if (geometryCurve.Tessellate().Any(p => System.Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6))
                throw new Exceptions.ArgumentException("Curve must be in the plane.");
            var curve = _document.Created(new ModelCurve(geometryCurve, sketchPlane));
            curve.Placed();
            if (_document.EditedSketch?.SketchPlane == sketchPlane)
                curve.SketchId = _document.EditedSketch.Id;
            return curve;
        }

        /// <summary>A rectangular opening in a straight wall between two opposite corners.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            var corners = new[] { pntStart, new XYZ(pntEnd.X, pntEnd.Y, pntStart.Z), pntEnd, new XYZ(pntStart.X, pntStart.Y, pntEnd.Z) };
            return _document.Created(new Opening(wall, CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList())));
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var curve = _document.Created<DetailCurve>(geometryCurve is Line ? new DetailLine(view, geometryCurve) : new DetailCurve(view, geometryCurve));
            curve.Placed();
            return curve;
        }

        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) => _document.Created(new Dimension(view, reference1, reference2));

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (references.Size < 2)
                throw new Exceptions.ArgumentException("A dimension needs at least two references.");
            return _document.Created(new Dimension(view, line, references, dimensionType, _document));
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _elements = new List<Element>();

        public int Size => _elements.Count;
        public bool IsEmpty => _elements.Count == 0;
        public bool Insert(Element element)
        {
            if (_elements.Contains(element))
                return false;
            _elements.Add(element);
            return true;
        }

        public bool Contains(Element element) => _elements.Contains(element);
        public void Clear() => _elements.Clear();

        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Visual
{
    public static class Generic { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum AnalysisDisplayStyleDeformedShapeTextLabelType { ShowNone }
}
