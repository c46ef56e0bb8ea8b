// Stand-in for the Revit API (the host program): elements hold their parameters by built-in id, by
// name and by GUID; shared parameters bound to their category show up on them. Geometry and bounding
// boxes are what a test put on the element: the stand-in computes nothing the add-in computes.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private List<Parameter> _parameters = new List<Parameter>();
        private Dictionary<Guid, Parameter> _boundValues = new Dictionary<Guid, Parameter>();
        private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        private string _name = string.Empty;
        private ElementId _typeId = ElementId.InvalidElementId;
        private Location _location;

        protected Element() { }

        /// <summary>Stand-in: an element of a category, as a test or a creation method builds it.</summary>
        public Element(BuiltInCategory category) { BuiltInCategory = category; }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; private set; } = Guid.NewGuid().ToString();
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        /// <summary>Stand-in: the category this element belongs to.</summary>
        public BuiltInCategory BuiltInCategory { get; set; } = BuiltInCategory.INVALID;

        public virtual Category Category
            => BuiltInCategory == BuiltInCategory.INVALID || Document == null ? null : Document.Settings.Categories.get_Item(BuiltInCategory);

        public virtual string Name
        {
            get => _name;
            set
            {
                Remember(_name, old => _name = old);
                _name = value;
            }
        }

        public virtual Location Location
        {
            get => _location;
            set => _location = value;
        }

        public virtual ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public bool Pinned { get; set; }

        public ElementId CreatedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => get_Parameter(BuiltInParameter.PHASE_CREATED)?.Set(value);
        }

        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: what get_Geometry returns, as a test sets it.</summary>
        public List<GeometryObject> Geometry { get; private set; } = new List<GeometryObject>();

        /// <summary>Stand-in: geometry that depends on the model (a wall cut by the doors it hosts), as a test describes it.</summary>
        public Func<IEnumerable<GeometryObject>> GeometryProvider { get; set; }

        /// <summary>Stand-in: the elements whose geometry is joined with this one.</summary>
        public List<ElementId> JoinedElementIds { get; } = new List<ElementId>();

        /// <summary>Stand-in: what get_BoundingBox returns, as a test sets it.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ElementId GetTypeId() => _typeId;

        public static void ChangeTypeId(Document document, ICollection<ElementId> elementIds, ElementId typeId)
        {
            foreach (var id in elementIds)
                document.GetElement(id).ChangeTypeId(typeId);
        }

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Remember(_typeId, old => _typeId = old);
            _typeId = typeId;
            return Id;
        }

        /// <summary>Stand-in: sets the type while a test builds its model.</summary>
        public void SetTypeId(ElementId typeId) => _typeId = typeId;

        public ParameterSet Parameters => new ParameterSet(AllParameters());

        public Parameter get_Parameter(BuiltInParameter parameterId)
            => _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        public Parameter get_Parameter(Guid guid) => AllParameters().FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter get_Parameter(Definition definition)
            => AllParameters().FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition.Name);

        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => AllParameters().Where(p => p.Definition.Name == name).ToList();

        public IList<Parameter> GetOrderedParameters() => AllParameters().ToList();

        /// <summary>Stand-in: gives the element a built-in parameter with its value.</summary>
        public Parameter AddParameter(BuiltInParameter parameterId, object value)
            => AddParameter(BuiltInParameters.Definition(parameterId), value);

        /// <summary>Stand-in: gives the element a parameter (a family's own, or a shared one) with its value.</summary>
        public Parameter AddParameter(Definition definition, object value)
        {
            _parameters.RemoveAll(p => p.Definition.Name == definition.Name && p.Definition.GetType() == definition.GetType()
                                       && (p.Definition is not InternalDefinition d || d.BuiltInParameter == ((InternalDefinition)definition).BuiltInParameter));
            var parameter = new Parameter(this, definition, value);
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>Stand-in: a family's own (not shared) parameter of the given data type.</summary>
        public Parameter AddParameter(string name, ForgeTypeId dataType, object value)
            => AddParameter(new InternalDefinition(name, dataType, BuiltInParameter.INVALID), value);

        private IEnumerable<Parameter> AllParameters()
        {
            foreach (var parameter in _parameters)
                yield return parameter;
            if (Document == null)
                yield break;
            foreach (var definition in Document.ParameterBindings.DefinitionsBoundTo(this))
            {
                if (_parameters.Any(p => p.IsShared && p.GUID == definition.GUID))
                    continue;
                if (!_boundValues.TryGetValue(definition.GUID, out var parameter))
                    _boundValues[definition.GUID] = parameter = new Parameter(this, definition, null);
                yield return parameter;
            }
        }

        internal void ForgetSharedParameter(Guid guid)
        {
            _boundValues.Remove(guid);
            _parameters.RemoveAll(p => p.IsShared && p.GUID == guid);
        }

        public GeometryElement get_Geometry(Options options)
        {
            var objects = GeometryProvider?.Invoke() ?? Geometry;
            return objects.Any() ? new GeometryElement(objects) : null;
        }

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        public Entity GetEntity(Schema schema)
            => _entities.TryGetValue(schema.GUID, out var entity) ? entity : new Entity();

        public void SetEntity(Entity entity)
        {
            Document.EnsureModifiable();
            var guid = entity.Schema.GUID;
            var had = _entities.TryGetValue(guid, out var old);
            Document.Record(() => { if (had) _entities[guid] = old; else _entities.Remove(guid); });
            _entities[guid] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            Document.EnsureModifiable();
            if (!_entities.TryGetValue(schema.GUID, out var old))
                return false;
            Document.Record(() => _entities[schema.GUID] = old);
            return _entities.Remove(schema.GUID);
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        public virtual ICollection<ElementId> GetDependentElements(ElementFilter filter)
            => Document.DependentsOf(this).Where(e => filter == null || filter.PassesElement(e)).Select(e => e.Id).ToList();

        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();

        /// <summary>Before a change inside a transaction: a roll-back puts the old value back.</summary>
        protected void Remember<T>(T old, Action<T> restore)
        {
            if (Document == null)
                return;
            Document.EnsureModifiable();
            Document.Record(() => restore(old));
        }

        /// <summary>A copy outside any document, with its own parameters holding the same values.</summary>
        internal T Copy<T>() where T : Element
        {
            var copy = (T)MemberwiseClone();
            copy.Document = null;
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.Geometry = new List<GeometryObject>(Geometry);
            copy._entities = new Dictionary<Guid, Entity>(_entities);
            copy._parameters = _parameters.Select(p => new Parameter(copy, p.Definition, p.Value) { IsReadOnly = p.IsReadOnly }).ToList();
            copy._boundValues = _boundValues.ToDictionary(b => b.Key, b => new Parameter(copy, b.Value.Definition, b.Value.Value));
            return copy;
        }

        public void Dispose() { }
    }
}
