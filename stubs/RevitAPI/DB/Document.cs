// Stand-in for the Revit API (the host program): an in-memory document. It holds elements by id,
// the categories, the parameter bindings and the phases; changes need an open transaction and a
// roll-back undoes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly List<List<Action>> _undoFrames = new List<List<Action>>();
        private long _nextId = 100000;

        public Document(ApplicationServices.Application application = null, string title = "Проект1")
        {
            Application = application ?? new ApplicationServices.Application();
            Title = title;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
        }

        public ApplicationServices.Application Application { get; }
        public string Title { get; set; }
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        /// <summary>
        /// Always false in this stub. Revit reports whether worksharing is enabled for the
        /// document.
        /// </summary>
        public bool IsWorkshared => false;
        public bool IsReadOnly => false;
        public View ActiveView { get; set; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public Creation.Document Create { get; }

        /// <summary>Stand-in: failure messages Revit posts when a transaction commits, as a test sets them.</summary>
        public List<FailureMessage> Failures { get; } = new List<FailureMessage>();

        /// <summary>Stand-in: names of the committed transactions, in order.</summary>
        public List<string> CommittedTransactions { get; } = new List<string>();

        internal Transaction OpenTransaction { get; set; }

        /// <summary>The sketch a sketch edit scope has open, which new model curves on its plane join.</summary>
        internal Sketch EditedSketch { get; set; }

        public bool IsModifiable => OpenTransaction != null;

        public PhaseArray Phases => new PhaseArray(_elements.Values.OfType<Phase>());

        /// <summary>Stand-in: puts an element into the document and gives it its id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            Record(() => _elements.Remove(element.Id.Value));
            return element;
        }

        /// <summary>Adds an element created by an API method, which needs an open transaction.</summary>
        internal T Created<T>(T element) where T : Element
        {
            EnsureModifiable();
            return Add(element);
        }

        public Element GetElement(ElementId id)
            => id != null && _elements.TryGetValue(id.Value, out var element) ? element : null;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        internal IEnumerable<Element> Elements => _elements.Values;

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            var deleted = new List<ElementId>();
            foreach (var id in elementIds)
                DeleteWithDependents(GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist: " + id), deleted);
            return deleted;
        }

        private void DeleteWithDependents(Element element, List<ElementId> deleted)
        {
            if (element == ActiveView)
                throw new Exceptions.ArgumentException("The active view cannot be deleted.");
            if (!_elements.ContainsKey(element.Id.Value))
                return;
            _elements.Remove(element.Id.Value);
            deleted.Add(element.Id);
            Record(() => _elements[element.Id.Value] = element);
            if (element is SharedParameterElement shared)
                ParameterBindings.RemoveShared(shared.GuidValue);
            foreach (var dependent in DependentsOf(element).ToList())
                DeleteWithDependents(dependent, deleted);
        }

        /// <summary>Elements that go when this one goes: what it hosts and what its view owns.</summary>
        internal IEnumerable<Element> DependentsOf(Element element)
            => _elements.Values.Where(e => e != element && (e.OwnerViewId == element.Id
                                                           || (e is FamilyInstance instance && instance.Host == element)
                                                           || (e is Opening opening && opening.Host == element)
                                                           || (e is Sketch sketch && sketch.OwnerId == element.Id)
                                                           || (e is ModelCurve curve && curve.SketchId == element.Id)));

        internal ElementId SharedParameterIdOf(Guid guid)
            => _elements.Values.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid)?.Id
               ?? ElementId.InvalidElementId;

        /// <summary>Brings what depends on changed values up to date: the area and extent of floors and ceilings.</summary>
        public void Regenerate()
        {
            if (IsModifiable)
                foreach (var slab in _elements.Values.OfType<CeilingAndFloor>().ToList())
                    slab.Update();
        }

        /// <summary>Stand-in: a family file loads as a generic model family named after the file, with one type of the same name.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(filename))
                return false;
            // Each call makes a new family here, even for a file that was loaded before. Revit
            // returns false when that family is already loaded.
            family = Created(new Family(BuiltInCategory.OST_GenericModel, System.IO.Path.GetFileNameWithoutExtension(filename)));
            _ = new FamilySymbol(family, family.Name);
            return true;
        }

        /// <summary>Keeps an image of the active view in the project, as an image type named after options.ViewName and an image view.</summary>
        public ElementId SaveToProjectAsImage(ImageExportOptions options)
        {
            var image = Created(new ImageType(options.ViewName, ActiveView.Id, options.PixelSize));
            return Created(new ImageView(options.ViewName, image)).Id;
        }

        public bool Close() => Close(true);

        /// <summary>
        /// Nothing is closed in this stub, and the result is always true whatever saveModified is.
        /// Revit closes the document and throws when asked to close the active one.
        /// </summary>
        public bool Close(bool saveModified) => true;

        public void Dispose() { }

        internal void EnsureModifiable()
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>Notes how to undo a change, for the transaction (or group) now open.</summary>
        internal void Record(Action undo)
        {
            if (_undoFrames.Count > 0)
                _undoFrames[_undoFrames.Count - 1].Add(undo);
        }

        internal void OpenFrame() => _undoFrames.Add(new List<Action>());

        internal void CommitFrame()
        {
            var frame = PopFrame();
            if (_undoFrames.Count > 0)
                _undoFrames[_undoFrames.Count - 1].AddRange(frame);
        }

        internal void RollBackFrame()
        {
            var frame = PopFrame();
            for (var i = frame.Count - 1; i >= 0; i--)
                frame[i]();
        }

        private List<Action> PopFrame()
        {
            var frame = _undoFrames[_undoFrames.Count - 1];
            _undoFrames.RemoveAt(_undoFrames.Count - 1);
            return frame;
        }
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_Walls] = "Стены",
            [BuiltInCategory.OST_Windows] = "Окна",
            [BuiltInCategory.OST_Doors] = "Двери",
            [BuiltInCategory.OST_Floors] = "Перекрытия",
            [BuiltInCategory.OST_Roofs] = "Крыши",
            [BuiltInCategory.OST_Ceilings] = "Потолки",
            [BuiltInCategory.OST_Lines] = "Линии",
            [BuiltInCategory.OST_RoomSeparationLines] = "Линии разделения помещений",
            [BuiltInCategory.OST_Stairs] = "Лестницы",
            [BuiltInCategory.OST_GenericModel] = "Обобщенные модели",
            [BuiltInCategory.OST_Rooms] = "Помещения",
            [BuiltInCategory.OST_Grids] = "Оси",
            [BuiltInCategory.OST_Levels] = "Уровни",
            [BuiltInCategory.OST_Viewers] = "Средства просмотра",
            [BuiltInCategory.OST_Views] = "Виды",
            [BuiltInCategory.OST_TextNotes] = "Текстовые примечания",
            [BuiltInCategory.OST_Toposolid] = "Топотело",
        };

        internal Category(BuiltInCategory builtInCategory, string name = null, Category parent = null)
        {
            BuiltInCategory = builtInCategory;
            Name = name ?? (Names.TryGetValue(builtInCategory, out var known) ? known : builtInCategory.ToString());
            Parent = parent;
            Id = parent == null ? new ElementId(builtInCategory) : new ElementId(-3000000L - Math.Abs(name.GetHashCode() % 100000));
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        /// <summary>
        /// Every category except text notes is Model here. Revit also reports many other
        /// categories, such as dimensions and tags, as Annotation.
        /// </summary>
        public CategoryType CategoryType => BuiltInCategory == BuiltInCategory.OST_TextNotes ? CategoryType.Annotation : CategoryType.Model;
        /// <summary>
        /// Always true here. Revit returns false for categories that cannot take bound parameters.
        /// </summary>
        public bool AllowsBoundParameters => true;
        /// <summary>
        /// Always true here. Revit returns false for categories whose elements a section does not
        /// cut.
        /// </summary>
        public bool IsCuttable => true;
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (!_styles.TryGetValue(graphicsStyleType, out var style))
                _styles[graphicsStyleType] = style = new GraphicsStyle(this, graphicsStyleType);
            return style;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId)
            => document.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id == categoryId);
    }

    public class CategoryNameMap : IEnumerable
    {
        private readonly Dictionary<string, Category> _categories = new Dictionary<string, Category>();

        public int Size => _categories.Count;
        public bool IsEmpty => _categories.Count == 0;
        public bool Contains(string key) => _categories.ContainsKey(key);

        [IndexerName("Category")]
        public Category this[string key] => _categories.TryGetValue(key, out var category) ? category : null;

        public Category get_Item(string key) => this[key];

        internal void Add(Category category) => _categories[category.Name] = category;

        public IEnumerator GetEnumerator() => _categories.Values.GetEnumerator();
    }

    public class Categories : IEnumerable
    {
        private readonly Document _document;
        private readonly Dictionary<BuiltInCategory, Category> _categories;

        internal Categories(Document document)
        {
            _document = document;
            _categories = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
                .Where(c => c != BuiltInCategory.INVALID)
                .ToDictionary(c => c, c => new Category(c));
        }

        public int Size => _categories.Count;

        [IndexerName("Category")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);

        [IndexerName("Category")]
        public Category this[string name] => get_Item(name);

        public Category get_Item(BuiltInCategory categoryId)
            => _categories.TryGetValue(categoryId, out var category) ? category : null;

        public Category get_Item(string name) => _categories.Values.FirstOrDefault(c => c.Name == name);

        public Category NewSubcategory(Category parentCategory, string name)
        {
            _document.EnsureModifiable();
            var subcategory = new Category(parentCategory.BuiltInCategory, name, parentCategory);
            parentCategory.SubCategories.Add(subcategory);
            return subcategory;
        }

        public IEnumerator GetEnumerator() => _categories.Values.GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _categories = new List<Category>();

        public int Size => _categories.Count;
        public bool IsEmpty => _categories.Count == 0;

        public bool Insert(Category category)
        {
            if (category == null)
                throw new Exceptions.ArgumentNullException("category");
            if (Contains(category))
                return false;
            _categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => _categories.Any(c => c.Id == category.Id);

        public int Erase(Category category) => _categories.RemoveAll(c => c.Id == category.Id);

        public void Clear() => _categories.Clear();

        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private string _name;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        public bool IsValidObject => true;

        public TransactionStatus Start() => Start(_name);

        public TransactionStatus Start(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new Exceptions.ArgumentException("A transaction needs a name.");
            if (_document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("Another transaction is already open: " + _document.OpenTransaction.GetName());
            _name = name;
            _document.OpenTransaction = this;
            _document.OpenFrame();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Commit(_failureHandlingOptions);

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            EnsureStarted();
            _document.OpenTransaction = null;
            if (options.Preprocessor != null)
            {
                var accessor = new FailuresAccessor(_document, _name);
                if (options.Preprocessor.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
                {
                    _document.RollBackFrame();
                    return _status = TransactionStatus.RolledBack;
                }
            }
            _document.CommitFrame();
            _document.CommittedTransactions.Add(_name);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _document.OpenTransaction = null;
            _document.RollBackFrame();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            _document.EnsureModifiable();
            _document.OpenFrame();
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// The status is not checked here, so this stub commits a sub-transaction that was never
        /// started by popping whatever undo frame is open. Revit throws an
        /// InvalidOperationException instead.
        /// </summary>
        public TransactionStatus Commit()
        {
            _document.CommitFrame();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            _document.RollBackFrame();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "") { }

        public TransactionGroup(Document document, string name)
        {
            _document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("A transaction group cannot start inside a transaction.");
            _document.OpenFrame();
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// The name is ignored in this stub. Revit gives the group that name.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        /// <summary>
        /// Same as Commit here, since the stub keeps no undo history. In Revit, Assimilate merges
        /// the group's transactions into one undoable step under the group's name, while Commit
        /// leaves them as separate steps.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit()
        {
            _document.CommitFrame();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            _document.RollBackFrame();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }
}
