// Stand-in for the Revit API (the host program): shared-parameter files and parameter bindings.
// The file is Revit's shared-parameter text format (tab-separated GROUP and PARAM lines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        /// <summary>The binding keeps its own copy of the categories, as Revit does.</summary>
        protected ElementBinding(CategorySet categories)
        {
            Categories = new CategorySet();
            foreach (Category category in categories)
                Categories.Insert(category);
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public class BindingMap : IEnumerable
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _bindings = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _bindings.Count;
        public bool IsEmpty => _bindings.Count == 0;

        public bool Contains(Definition key) => IndexOf(key) >= 0;

        [IndexerName("Binding")]
        public Binding this[Definition key] => get_Item(key);

        public Binding get_Item(Definition key)
        {
            var index = IndexOf(key);
            return index < 0 ? null : _bindings[index].Value;
        }

        public bool Insert(Definition key, Binding item)
        {
            if (Contains(key))
                return false;
            Put(key, item);
            return true;
        }

        /// <summary>
        /// The group id is ignored in this stub, so the binding is stored as if no group were
        /// given. Revit files the bound parameter under the parameter group that the id names.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupId) => Insert(key, item);

        public bool ReInsert(Definition key, Binding item)
        {
            if (!Contains(key))
                return false;
            Put(key, item);
            return true;
        }

        /// <summary>
        /// As with Insert, the group id is ignored here. Revit moves the rebound parameter into
        /// that group.
        /// </summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupId) => ReInsert(key, item);

        public bool Remove(Definition key)
        {
            var index = IndexOf(key);
            if (index < 0)
                return false;
            _document.EnsureModifiable();
            var old = _bindings[index];
            _bindings.RemoveAt(index);
            _document.Record(() => _bindings.Insert(index, old));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_bindings.ToList());

        public IEnumerator GetEnumerator() => _bindings.Select(b => b.Value).GetEnumerator();

        private void Put(Definition key, Binding item)
        {
            _document.EnsureModifiable();
            var index = IndexOf(key);
            var old = index < 0 ? (KeyValuePair<Definition, Binding>?)null : _bindings[index];
            if (index >= 0)
                _bindings[index] = new KeyValuePair<Definition, Binding>(old.Value.Key, item);
            else
                _bindings.Add(new KeyValuePair<Definition, Binding>(key, item));
            _document.Record(() =>
            {
                var at = IndexOf(key);
                if (old.HasValue) _bindings[at] = old.Value;
                else _bindings.RemoveAt(at);
            });
            if (key is ExternalDefinition shared && _document.SharedParameterIdOf(shared.GUID) == ElementId.InvalidElementId)
                _document.Add(new SharedParameterElement(shared));
        }

        private int IndexOf(Definition key)
            => _bindings.FindIndex(b => b.Key == key || b.Key.Name == key.Name
                                        || (b.Key is ExternalDefinition a && key is ExternalDefinition k && a.GUID == k.GUID));

        /// <summary>The shared definitions that appear on this element: instance bindings on instances, type bindings on types.</summary>
        internal IEnumerable<ExternalDefinition> DefinitionsBoundTo(Element element)
        {
            var category = element.Category;
            if (category == null)
                yield break;
            foreach (var binding in _bindings)
            {
                if (binding.Key is ExternalDefinition shared
                    && binding.Value is ElementBinding elementBinding
                    && elementBinding.Categories.Contains(category)
                    && (binding.Value is TypeBinding) == (element is ElementType))
                    yield return shared;
            }
        }

        internal void RemoveShared(Guid guid)
        {
            var index = _bindings.FindIndex(b => b.Key is ExternalDefinition d && d.GUID == guid);
            if (index < 0)
                return;
            var old = _bindings[index];
            _bindings.RemoveAt(index);
            _document.Record(() => _bindings.Insert(index, old));
            foreach (var element in _document.Elements)
                element.ForgetSharedParameter(guid);
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _position = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }

        public void Reset() => _position = -1;
        public bool MoveNext() => ++_position < _items.Count;
        public Definition Key => _items[_position].Key;
        public object Current => _items[_position].Value;
    }

    public class SharedParameterElement : Element
    {
        private readonly ExternalDefinition _definition;

        internal SharedParameterElement(ExternalDefinition definition)
        {
            _definition = definition;
            base.Name = definition.Name;
        }

        public Guid GuidValue => _definition.GUID;

        public InternalDefinition GetDefinition()
            => new InternalDefinition(_definition.Name, _definition.GetDataType(), BuiltInParameter.INVALID);

        public static SharedParameterElement Lookup(Document document, Guid guid)
            => document.GetElement(document.SharedParameterIdOf(guid)) as SharedParameterElement;
    }

    public class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups();
            var groupNames = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(filename))
            {
                var columns = line.Split('\t');
                if (columns[0] == "GROUP" && columns.Length > 2)
                    groupNames[columns[1]] = columns[2];
                else if (columns[0] == "PARAM" && columns.Length > 5)
                {
                    var group = Groups.get_Item(groupNames.TryGetValue(columns[5], out var name) ? name : columns[5])
                                ?? Groups.Create(groupNames.TryGetValue(columns[5], out var created) ? created : columns[5]);
                    group.Definitions.Add(new ExternalDefinition(columns[2], SpecTypeId.FromFileType(columns[3]),
                        new Guid(columns[1]), group, columns.Length > 7 ? columns[7] : string.Empty));
                }
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        public int Size => _groups.Count;

        [IndexerName("Group")]
        public DefinitionGroup this[string name] => get_Item(name);

        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
            Definitions = new Definitions();
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _definitions = new List<Definition>();

        public int Size => _definitions.Count;

        [IndexerName("Definition")]
        public Definition this[string name] => get_Item(name);

        public Definition get_Item(string name) => _definitions.FirstOrDefault(d => d.Name == name);

        internal void Add(Definition definition) => _definitions.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
