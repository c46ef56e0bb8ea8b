// Stand-in for the Revit API (the host program): the element collector and its filters, which
// filter what the document holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }

        public bool Inverted { get; }

        public bool PassesFilter(Element element) => PassesElement(element);

        internal bool PassesElement(Element element) => Matches(element) != Inverted;

        internal abstract bool Matches(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;

        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _categoryId = categoryId; }

        internal override bool Matches(Element element) => element.Category != null && element.Category.Id == _categoryId;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : base(false)
        {
            _categories = new HashSet<long>(categories.Select(c => (long)c));
        }

        internal override bool Matches(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { _type = type; }

        internal override bool Matches(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }

        internal override bool Matches(Element element) => element is ElementType;
    }

    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId _levelId;

        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) : base(inverted) { _levelId = levelId; }

        internal override bool Matches(Element element) => element.LevelId == _levelId;
    }

    public class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _viewId;

        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted) { _viewId = viewId; }

        internal override bool Matches(Element element) => element.OwnerViewId == _viewId;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }

        internal override bool Matches(Element element) => _filters.Any(f => f.PassesElement(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;

        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }

        internal override bool Matches(Element element) => _filters.All(f => f.PassesElement(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _document = document;
            _elements = document.Elements;
        }

        /// <summary>The elements a view shows: not owned by another view, and on the view's level where it has one.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            var view = document.GetElement(viewId) as View;
            _elements = _elements.Where(e => !(e is ElementType) && !(e is View) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
                                             && (view?.GenLevel == null || e.LevelId == ElementId.InvalidElementId || e.LevelId == view.GenLevel.Id));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var ids = new HashSet<ElementId>(elementIds);
            _elements = _elements.Where(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }

        /// <summary>
        /// Any type is accepted here and matched with IsInstanceOfType. Revit throws an
        /// ArgumentException for classes that have no native counterpart, such as Room, and those
        /// must be found with a category filter instead.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<ElementId>(idsToExclude);
            return Where(e => !ids.Contains(e.Id));
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = _elements.ToList();
            _elements = mine.Concat(other.Where(e => !mine.Contains(e))).OrderBy(e => e.Id.Value).ToList();
            return this;
        }

        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var theirs = new HashSet<Element>(other);
            return Where(theirs.Contains);
        }

        /// <summary>
        /// In this stub a collector with no filter applied returns every element of the document.
        /// Revit throws an InvalidOperationException when a collector with no filter is read out.
        /// </summary>
        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public ElementId FirstElementId() => _elements.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _elements.Count();

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
