// Stand-in for the Revit API (the host program): parameters, their definitions and data types.
// A parameter holds one value of its storage type; reading another type gives the empty value,
// setting another type changes nothing and returns false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId; }

        public string TypeId { get; }

        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        /// <summary>Stand-in: the data type of parameters that hold an element id (level, phase, type).</summary>
        internal static ForgeTypeId ElementReference { get; } = new ForgeTypeId("");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Image { get; } = new ForgeTypeId("autodesk.spec:spec.reference.image-1.0.0");
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.aec:material-1.0.0");
        }

        internal static ForgeTypeId FromFileType(string dataType)
        {
            switch (dataType)
            {
                case "LENGTH": return Length;
                case "AREA": return Area;
                case "VOLUME": return Volume;
                case "ANGLE": return Angle;
                case "NUMBER": return Number;
                case "INTEGER": return Int.Integer;
                case "YESNO": return Boolean.YesNo;
                case "IMAGE": return Reference.Image;
                case "MATERIAL": return Reference.Material;
                default: return String.Text;
            }
        }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == String.Text) return StorageType.String;
            if (spec == Int.Integer || spec == Boolean.YesNo) return StorageType.Integer;
            if (spec == Reference.Image || spec == Reference.Material || spec == ElementReference) return StorageType.ElementId;
            return StorageType.Double;
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
    }

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }

        internal ForgeTypeId DataType { get; }

        public ForgeTypeId GetDataType() => DataType;

        /// <summary>
        /// Every definition reports the Data group in this stub, whereas Revit gives the group the
        /// parameter actually belongs to.
        /// </summary>
        public ForgeTypeId GetGroupTypeId() => GroupTypeId.Data;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter)
            : base(name, dataType)
        {
            BuiltInParameter = builtInParameter;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, DefinitionGroup group, string description)
            : base(name, dataType)
        {
            GUID = guid;
            OwnerGroup = group;
            Description = description;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public string Description { get; }
        /// <summary>
        /// Visible and UserModifiable are fixed at true in this stub, whereas Revit takes them from
        /// the shared parameter's own settings.
        /// </summary>
        public bool Visible => true;
        public bool UserModifiable => true;
    }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition, object value)
        {
            Element = element;
            Definition = definition;
            StorageType = SpecTypeId.StorageOf(definition.GetDataType());
            _value = value;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        internal object Value => _value;
        public StorageType StorageType { get; }

        public ElementId Id => Definition is InternalDefinition builtIn
            ? new ElementId(builtIn.BuiltInParameter)
            : Element.Document.SharedParameterIdOf(GUID);

        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;

        /// <summary>Stand-in: a test marks values that Revit computes as read-only.</summary>
        public bool IsReadOnly { get; set; }

        public bool UserModifiable => !IsReadOnly;
        public bool HasValue => _value != null;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;

        public ElementId AsElementId()
            => StorageType == StorageType.ElementId && _value != null ? (ElementId)_value : ElementId.InvalidElementId;

        /// <summary>The value as Revit shows it: lengths in millimetres, areas in square metres, element names.</summary>
        public string AsValueString()
        {
            if (_value == null)
                return null;
            switch (StorageType)
            {
                case StorageType.ElementId:
                    if ((ElementId)_value == ElementId.InvalidElementId && Definition is InternalDefinition top && top.BuiltInParameter == BuiltInParameter.WALL_HEIGHT_TYPE)
                        return "Неприсоединенная";
                    return Element.Document.GetElement((ElementId)_value)?.Name;
                case StorageType.Integer:
                    return Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                        ? ((int)_value != 0 ? "Да" : "Нет")
                        : ((int)_value).ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // This stub ignores the document's unit settings: a length always goes from
                    // feet to millimetres and is rounded to a whole number, so 10.0 gives 3048; an
                    // area goes to square metres with two decimals, so 100.0 gives 9.29; other
                    // doubles are shown as stored, rounded to two decimals. Revit formats the
                    // value by the document's display units.
                    var spec = Definition.GetDataType();
                    var shown = spec == SpecTypeId.Length ? (double)_value * 304.8
                        : spec == SpecTypeId.Area ? (double)_value * 0.09290304
                        : (double)_value;
                    return Math.Round(shown, spec == SpecTypeId.Length ? 0 : 2).ToString(CultureInfo.InvariantCulture);
                default:
                    return (string)_value;
            }
        }

        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(double value) => StorageType == StorageType.Double && Assign(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Assign(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Assign(value);

        /// <summary>
        /// Always reports no associated global parameter in this stub, whereas Revit returns the
        /// global parameter the value is linked to, if there is one.
        /// </summary>
        public ElementId GetAssociatedGlobalParameter() => ElementId.InvalidElementId;

        /// <summary>
        /// Has an empty body in this stub, whereas Revit removes the link between this parameter
        /// and its global parameter.
        /// </summary>
        public void DissociateFromGlobalParameter() { }

        private bool Assign(object value)
        {
            if (IsReadOnly)
                return false;
            Element.Document.EnsureModifiable();
            var old = _value;
            Element.Document.Record(() => _value = old);
            _value = value;
            return true;
        }

        /// <summary>Stand-in: puts a value in place while a test builds its model.</summary>
        public Parameter Init(object value)
        {
            _value = value;
            return this;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _parameters;

        public ParameterSet() : this(Enumerable.Empty<Parameter>()) { }

        internal ParameterSet(IEnumerable<Parameter> parameters) { _parameters = parameters.ToList(); }

        public int Size => _parameters.Count;
        public bool IsEmpty => _parameters.Count == 0;

        public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Names and data types of the built-in parameters, as a Russian Revit shows them.</summary>
    internal static class BuiltInParameters
    {
        private static readonly Dictionary<BuiltInParameter, (string Name, ForgeTypeId Spec)> Known =
            new Dictionary<BuiltInParameter, (string, ForgeTypeId)>
            {
                [BuiltInParameter.ROOM_NAME] = ("Имя", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_NUMBER] = ("Номер", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_AREA] = ("Площадь", SpecTypeId.Area),
                [BuiltInParameter.ROOM_FINISH_FLOOR_PARAM] = ("Отделка пола", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_FINISH_WALL] = ("Отделка стен", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_FINISH_CEILING] = ("Отделка потолка", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_FINISH_BASE] = ("Отделка основания", SpecTypeId.String.Text),
                [BuiltInParameter.ROOM_LEVEL_ID] = ("Уровень", SpecTypeId.ElementReference),
                [BuiltInParameter.ROOM_UPPER_OFFSET] = ("Смещение границы", SpecTypeId.Length),
                [BuiltInParameter.ROOM_LOWER_OFFSET] = ("Смещение снизу", SpecTypeId.Length),
                [BuiltInParameter.ROOM_HEIGHT] = ("Высота", SpecTypeId.Length),
                [BuiltInParameter.ROOM_PHASE] = ("Стадия", SpecTypeId.ElementReference),
                [BuiltInParameter.PHASE_CREATED] = ("Стадия возведения", SpecTypeId.ElementReference),
                [BuiltInParameter.PHASE_SEQUENCE_NUMBER] = ("Порядковый номер", SpecTypeId.Int.Integer),
                [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = ("Комментарии", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_MARK] = ("Марка", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_TYPE_MARK] = ("Маркировка типоразмера", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = ("Комментарии к типоразмеру", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_TYPE_NAME] = ("Тип", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_MANUFACTURER] = ("Изготовитель", SpecTypeId.String.Text),
                [BuiltInParameter.ALL_MODEL_TYPE_IMAGE] = ("Изображение типоразмера", SpecTypeId.Reference.Image),
                [BuiltInParameter.ALL_MODEL_IMAGE] = ("Изображение", SpecTypeId.Reference.Image),
                [BuiltInParameter.SYMBOL_NAME_PARAM] = ("Имя типа", SpecTypeId.String.Text),
                [BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM] = ("Семейство", SpecTypeId.String.Text),
                [BuiltInParameter.KEYNOTE_PARAM] = ("Ключевая пометка", SpecTypeId.String.Text),
                [BuiltInParameter.DOOR_HEIGHT] = ("Высота", SpecTypeId.Length),
                [BuiltInParameter.DOOR_NUMBER] = ("Марка", SpecTypeId.String.Text),
                [BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM] = ("Примерная ширина", SpecTypeId.Length),
                [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM] = ("Высота нижнего бруса", SpecTypeId.Length),
                [BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM] = ("Смещение", SpecTypeId.Length),
                [BuiltInParameter.LEVEL_PARAM] = ("Уровень", SpecTypeId.ElementReference),
                [BuiltInParameter.WALL_ATTR_WIDTH_PARAM] = ("Толщина", SpecTypeId.Length),
                [BuiltInParameter.WALL_ATTR_ROOM_BOUNDING] = ("Граница помещения", SpecTypeId.Boolean.YesNo),
                [BuiltInParameter.WALL_BASE_CONSTRAINT] = ("Зависимость снизу", SpecTypeId.ElementReference),
                [BuiltInParameter.WALL_BASE_OFFSET] = ("Смещение снизу", SpecTypeId.Length),
                [BuiltInParameter.WALL_HEIGHT_TYPE] = ("Зависимость сверху", SpecTypeId.ElementReference),
                [BuiltInParameter.WALL_TOP_OFFSET] = ("Смещение сверху", SpecTypeId.Length),
                [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = ("Неприсоединенная высота", SpecTypeId.Length),
                [BuiltInParameter.WALL_KEY_REF_PARAM] = ("Линия привязки", SpecTypeId.Int.Integer),
                [BuiltInParameter.CURVE_ELEM_LENGTH] = ("Длина", SpecTypeId.Length),
                [BuiltInParameter.HOST_AREA_COMPUTED] = ("Площадь", SpecTypeId.Area),
                [BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM] = ("Смещение от уровня", SpecTypeId.Length),
                [BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL] = ("Несущие конструкции", SpecTypeId.Boolean.YesNo),
                [BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM] = ("Смещение от уровня", SpecTypeId.Length),
                [BuiltInParameter.CEILING_THICKNESS] = ("Толщина", SpecTypeId.Length),
                [BuiltInParameter.MATERIAL_ID_PARAM] = ("Материал", SpecTypeId.Reference.Material),
                [BuiltInParameter.ELEM_TYPE_PARAM] = ("Тип", SpecTypeId.ElementReference),
                [BuiltInParameter.VIEW_SCALE] = ("Масштаб вида", SpecTypeId.Int.Integer),
                [BuiltInParameter.SLAB_SHAPE_EDIT_SCHEDULE] = ("Изменение формы", SpecTypeId.String.Text),
                [BuiltInParameter.SHEET_WIDTH] = ("Ширина листа", SpecTypeId.Length),
                [BuiltInParameter.SHEET_HEIGHT] = ("Высота листа", SpecTypeId.Length),
                [BuiltInParameter.EXTRUSION_START_PARAM] = ("Начало выдавливания", SpecTypeId.Length),
                [BuiltInParameter.EXTRUSION_END_PARAM] = ("Конец выдавливания", SpecTypeId.Length),
                [BuiltInParameter.FAMILY_ELEM_SUBCATEGORY] = ("Подкатегория", SpecTypeId.ElementReference),
            };

        public static InternalDefinition Definition(BuiltInParameter parameter)
            => Known.TryGetValue(parameter, out var known)
                ? new InternalDefinition(known.Name, known.Spec, parameter)
                : new InternalDefinition(parameter.ToString(), SpecTypeId.String.Text, parameter);

        /// <summary>A definition of another data type under the same built-in id, where the element kind decides it.</summary>
        public static InternalDefinition Definition(BuiltInParameter parameter, ForgeTypeId spec)
            => new InternalDefinition(Definition(parameter).Name, spec, parameter);
    }
}
