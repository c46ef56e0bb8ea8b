// Stand-in for the Revit API (the host program): walls and their types, joins and groups.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public class HostObjAttributes : ElementType
    {
        protected HostObjAttributes() { }

        public HostObjAttributes(BuiltInCategory category, string name) : base(category, name) { }

        private CompoundStructure _structure;

        /// <summary>Stand-in: a type of layers, top to bottom (or exterior to interior).</summary>
        protected HostObjAttributes(BuiltInCategory category, string name, CompoundStructureLayer[] layers) : base(category, name)
        {
            _structure = new CompoundStructure(layers);
        }

        public CompoundStructure GetCompoundStructure() => _structure;

        public void SetCompoundStructure(CompoundStructure structure)
        {
            Remember(_structure, old => _structure = old);
            _structure = structure;
        }
    }

    public class HostObject : Element
    {
        protected HostObject() { }

        public HostObject(BuiltInCategory category) : base(category) { }

        /// <summary>
        /// All four flags are ignored in this stub: it returns every family instance hosted by this
        /// element. Revit filters the inserts by these flags.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
            => Document.Elements.OfType<FamilyInstance>().Where(i => i.Host == this).Select(i => i.Id).ToList();
    }

    public class WallType : HostObjAttributes
    {
        /// <summary>Stand-in: a wall type of a kind and a thickness (feet).</summary>
        public WallType(string name, double width, WallKind kind = WallKind.Basic) : base(BuiltInCategory.OST_Walls, name)
        {
            Kind = kind;
            AddParameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, width).IsReadOnly = true;
        }

        public WallKind Kind { get; }
        public double Width => get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM).AsDouble();
    }

    public class Wall : HostObject
    {
        /// <summary>Stand-in: a wall of a type along a curve, based on a level, of a height (feet).</summary>
        /// <summary>Stand-in: the ends (0, 1) at which joins are disallowed.</summary>
        internal HashSet<int> JoinDisallowedEnds { get; } = new HashSet<int>();

        public Wall(WallType type, Curve curve, Level level, double height) : base(BuiltInCategory.OST_Walls)
        {
            SetTypeId(type.Id);
            Location = new LocationCurve(curve);
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            base.Name = type.Name;
            AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, LevelId);
            AddParameter(BuiltInParameter.WALL_BASE_OFFSET, 0.0);
            AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            AddParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            AddParameter(BuiltInParameter.WALL_KEY_REF_PARAM, 0);
            AddParameter(BuiltInParameter.PHASE_CREATED, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null);
            AddParameter(BuiltInParameter.CURVE_ELEM_LENGTH, curve.Length).IsReadOnly = true;
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, curve.Length * height).IsReadOnly = true;
        }

        public WallType WallType
        {
            get => Document.GetElement(GetTypeId()) as WallType;
            set => ChangeTypeId(value.Id);
        }

        public double Width => WallType.Width;
        public bool Flipped { get; private set; }

        /// <summary>The exterior side: left of the location line, unless the wall is flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var curve = ((LocationCurve)Location).Curve;
                var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                var exterior = XYZ.BasisZ.CrossProduct(direction);
                return Flipped ? exterior.Negate() : exterior;
            }
        }

        public void Flip()
        {
            Remember(Flipped, old => Flipped = old);
            Flipped = !Flipped;
        }

        public ElementId SketchId => Document.Elements.OfType<Sketch>().FirstOrDefault(s => s.OwnerId == Id)?.Id ?? ElementId.InvalidElementId;

        public bool CanHaveProfileSketch() => ((LocationCurve)Location).Curve is Line && WallType.Kind == WallKind.Basic;

        /// <summary>Draws the wall's elevation as a sketch on its vertical plane: its base, ends and top.</summary>
        public Sketch CreateProfileSketch()
        {
            var line = (Line)((LocationCurve)Location).Curve;
            var bottom = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
            var top = bottom + get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
            XYZ At(int end, double z) => new XYZ(line.GetEndPoint(end).X, line.GetEndPoint(end).Y, z);
            var plane = SketchPlane.Create(Document, Plane.CreateByNormalAndOrigin(line.Direction.CrossProduct(XYZ.BasisZ).Normalize(), At(0, bottom)));
            var sketch = Document.Created(new Sketch(plane, this));
            var corners = new[] { At(0, bottom), At(1, bottom), At(1, top), At(0, top) };
            for (var i = 0; i < 4; i++)
                Document.Create.NewModelCurve(Line.CreateBound(corners[i], corners[(i + 1) % 4]), plane).SketchId = sketch.Id;
            return sketch;
        }

        public void RemoveProfileSketch() => Document.Delete(SketchId);

        /// <summary>
        /// The structural argument is ignored in this stub, while Revit makes the wall structural
        /// when it is true.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = document.Created(new Wall((WallType)document.GetElement(wallTypeId), curve, document.GetElement(levelId) as Level, height));
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
            if (flip)
                wall.Flip();
            return wall;
        }
    }

    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }

    public enum ShellLayerType { Exterior, Interior }

    public static class WallUtils
    {
        public static void DisallowWallJoinAtEnd(Wall wall, int end)
        {
            wall.Document.EnsureModifiable();
            wall.JoinDisallowedEnds.Add(end);
        }

        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.JoinDisallowedEnds.Contains(end);
    }

    public static class HostObjectUtils
    {
        /// <summary>The wall's face on one side: its location line moved half its width that way, from its base up its height.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            var wall = (Wall)hostObject;
            var side = shellLayerType == ShellLayerType.Exterior ? wall.Orientation : wall.Orientation.Negate();
            var curve = ((LocationCurve)wall.Location).Curve;
            var bottom = ((wall.Document.GetElement(wall.LevelId) as Level)?.Elevation ?? 0) + wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
            var up = XYZ.BasisZ * wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
            XYZ At(int end) => new XYZ(curve.GetEndPoint(end).X, curve.GetEndPoint(end).Y, bottom) + side * (wall.Width / 2);
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(At(0), At(1)), Line.CreateBound(At(1), At(1) + up), Line.CreateBound(At(1) + up, At(0) + up), Line.CreateBound(At(0) + up, At(0))
            });
            return new List<Reference> { new Reference(wall.Id, new PlanarFace(new List<CurveLoop> { loop }, wall.Id, side)) };
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.EnsureModifiable();
            document.GetElement(elementId).Location.Move(translation);
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.EnsureModifiable();
            var element = document.GetElement(elementId);
            element.Location.Rotate(axis, angle);
            if (element is FamilyInstance instance)
            {
                var rotation = Transform.CreateRotation(axis.Direction, angle);
                instance.HandOrientation = rotation.OfVector(instance.HandOrientation);
                instance.FacingOrientation = rotation.OfVector(instance.FacingOrientation);
            }
        }
    }

    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>(element.JoinedElementIds);

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
            => firstElement.JoinedElementIds.Contains(secondElement.Id);

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable();
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Exceptions.ArgumentException("The elements are already joined.");
            firstElement.JoinedElementIds.Add(secondElement.Id);
            secondElement.JoinedElementIds.Add(firstElement.Id);
            document.Record(() =>
            {
                firstElement.JoinedElementIds.Remove(secondElement.Id);
                secondElement.JoinedElementIds.Remove(firstElement.Id);
            });
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.EnsureModifiable();
            firstElement.JoinedElementIds.Remove(secondElement.Id);
            secondElement.JoinedElementIds.Remove(firstElement.Id);
            document.Record(() =>
            {
                firstElement.JoinedElementIds.Add(secondElement.Id);
                secondElement.JoinedElementIds.Add(firstElement.Id);
            });
        }

        /// <summary>
        /// Always true in this stub, whichever element comes first, while Revit tells whether the
        /// first element cuts the second.
        /// </summary>
        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) => true;

        /// <summary>
        /// This stub only checks that the document can be modified and leaves the join order as it
        /// was, unlike Revit, which switches which element cuts the other.
        /// </summary>
        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement) => document.EnsureModifiable();
    }

    public class Group : Element
    {
        private readonly List<ElementId> _members;

        /// <summary>Stand-in: a group instance of a group type, holding elements.</summary>
        public Group(GroupType type, IEnumerable<ElementId> members)
        {
            SetTypeId(type.Id);
            _members = members.ToList();
        }

        public GroupType GroupType => Document.GetElement(GetTypeId()) as GroupType;

        public IList<ElementId> GetMemberIds() => _members.ToList();

        public ICollection<ElementId> UngroupMembers()
        {
            Document.Delete(Id);
            foreach (var member in _members)
                Document.GetElement(member).GroupId = ElementId.InvalidElementId;
            return _members.ToList();
        }
    }

    public class GroupType : ElementType
    {
        public GroupType(string name) : base(BuiltInCategory.INVALID, name) { }

        public GroupSet Groups => new GroupSet(Document.Elements.OfType<Group>().Where(g => g.GetTypeId() == Id));
    }

    public class GroupSet : IEnumerable
    {
        private readonly List<Group> _groups;

        internal GroupSet(IEnumerable<Group> groups) { _groups = groups.ToList(); }

        public int Size => _groups.Count;
        public bool IsEmpty => _groups.Count == 0;

        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
    }
}
