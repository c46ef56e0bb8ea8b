// Stand-in for the Revit API (the host program): schedules. A schedule of a category offers the
// parameters its elements carry and the shared parameters bound to it; it keeps its fields,
// filters and sorting as the add-in sets them. No table is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage, Room, FromRoom, ToRoom, ProjectInfo, Material }

    public enum ScheduleFieldDisplayType { Standard, Totals, MinMax, Max, Min }

    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasParameter, HasValue, HasNoValue }

    public enum ScheduleSortOrder { Ascending, Descending }

    public enum ScheduleHorizontalAlignment { Left, Center, Right }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;

        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class SchedulableField
    {
        private readonly string _name;

        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            _name = name;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }

        /// <summary>
        /// The document argument is ignored in this stub, which returns the name fixed when the
        /// field was offered, whereas Revit looks the name up in the given document.
        /// </summary>
        public string GetName(Document document) => _name;
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, SchedulableField source)
        {
            FieldId = id;
            Source = source;
            ColumnHeading = source.GetName(null);
        }

        internal SchedulableField Source { get; }

        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId => Source.ParameterId;
        public ScheduleFieldType FieldType => Source.FieldType;
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; }
        public double GridColumnWidth { get; set; } = 0.1;
        public double SheetColumnWidth { get; set; } = 0.1;
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        /// <summary>
        /// Always true in this stub, whereas Revit answers by the field itself.
        /// </summary>
        public bool CanTotal() => true;
        public string GetName() => Source.GetName(null);
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }

        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }

        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
        {
            FieldId = fieldId;
            SortOrder = sortOrder;
        }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public class ScheduleFilter
    {
        private readonly object _value;

        public ScheduleFilter() { }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) : this(fieldId, filterType, (object)null) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType, (object)value) { }

        private ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            _value = value;
        }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsStringValue => _value is string;
        public bool IsIntegerValue => _value is int;
        public string GetStringValue() => _value as string;
        public int GetIntegerValue() => _value is int i ? i : 0;
        public double GetDoubleValue() => _value is double d ? d : 0;
        public ElementId GetElementIdValue() => _value as ElementId;
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId)
        {
            _schedule = schedule;
            CategoryId = categoryId;
        }

        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public bool ShowHeaders { get; set; } = true;
        public bool ShowTitle { get; set; } = true;
        public bool IncludeLinkedFiles { get; set; }

        /// <summary>The parameters of the category's elements and their types, and the shared parameters bound to the category.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var document = _schedule.Document;
            var fields = new List<SchedulableField>();
            void Offer(ScheduleFieldType type, Parameter parameter)
            {
                if (!fields.Any(f => f.FieldType == type && f.ParameterId == parameter.Id))
                    fields.Add(new SchedulableField(type, parameter.Id, parameter.Definition.Name));
            }

            foreach (var element in document.Elements.Where(e => e.Category?.Id == CategoryId))
            {
                foreach (Parameter parameter in element.Parameters)
                    Offer(element is ElementType ? ScheduleFieldType.ElementType : ScheduleFieldType.Instance, parameter);
                if (!(element is ElementType) && document.GetElement(element.GetTypeId()) is ElementType type)
                    foreach (Parameter parameter in type.Parameters)
                        Offer(ScheduleFieldType.ElementType, parameter);
            }

            var iterator = document.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Key is ExternalDefinition shared && iterator.Current is ElementBinding binding
                    && binding.Categories.Cast<Category>().Any(c => c.Id == CategoryId)
                    && !fields.Any(f => f.GetName(document) == shared.Name))
                    fields.Add(new SchedulableField(binding is TypeBinding ? ScheduleFieldType.ElementType : ScheduleFieldType.Instance,
                        document.SharedParameterIdOf(shared.GUID), shared.Name));
            }

            return fields;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            _schedule.Document.EnsureModifiable();
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Add(field);
            return field;
        }

        /// <summary>
        /// The field type argument is ignored in this stub: it takes the first offered field with
        /// this parameter id, whether instance or type, whereas Revit adds the field of the
        /// requested type.
        /// </summary>
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
            => AddField(GetSchedulableFields().FirstOrDefault(f => f.ParameterId == parameterId)
                        ?? throw new Exceptions.ArgumentException("The parameter cannot be scheduled."));

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.First(f => f.FieldId == fieldId);
        public ScheduleFieldId GetFieldId(int index) => _fields[index].FieldId;
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

        public void RemoveField(ScheduleFieldId fieldId) => _fields.RemoveAll(f => f.FieldId == fieldId);

        /// <summary>The order must name each field of the schedule exactly once.</summary>
        public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
        {
            if (fieldIds.Any(id => id is null) || fieldIds.Count != _fields.Count || fieldIds.Distinct().Count() != _fields.Count
                || fieldIds.Any(id => _fields.All(f => f.FieldId != id)))
                throw new Exceptions.ArgumentException("The field order must contain each field of the schedule once.");
            var reordered = fieldIds.Select(id => _fields.First(f => f.FieldId == id)).ToList();
            _fields.Clear();
            _fields.AddRange(reordered);
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (_fields.All(f => f.FieldId != filter.FieldId))
                throw new Exceptions.ArgumentException("The filter's field is not in the schedule.");
            _filters.Add(filter);
        }

        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public int GetFilterCount() => _filters.Count;
        public ScheduleFilter GetFilter(int index) => _filters[index];
        public void ClearFilters() => _filters.Clear();

        public void AddSortGroupField(ScheduleSortGroupField field)
        {
            if (_fields.All(f => f.FieldId != field.FieldId))
                throw new Exceptions.ArgumentException("The sort field is not in the schedule.");
            _sortGroupFields.Add(field);
        }

        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroupFields.ToList();
        public int GetSortGroupFieldCount() => _sortGroupFields.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _sortGroupFields[index];
    }

    public class ViewSchedule : View
    {
        private ViewSchedule(ElementId categoryId) : base(ViewType.Schedule, "Спецификация")
        {
            Definition = new ScheduleDefinition(this, categoryId);
        }

        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        /// <summary>
        /// The area scheme id is ignored in this stub, whereas Revit uses it to make an area
        /// schedule of that scheme.
        /// </summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            var schedule = new ViewSchedule(categoryId);
            schedule.Name = UniqueName(document, "Спецификация");
            return document.Created(schedule);
        }
    }
}
