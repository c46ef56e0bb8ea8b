// Stand-in for the Revit API (the host program): model curves on sketch planes, the sketch of a
// wall's elevation profile and the scope in which it is edited. Model curves drawn on the plane of
// the sketch being edited become part of that sketch.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Curve curve, SketchPlane sketchPlane) : base(BuiltInCategory.OST_Lines, curve)
        {
            SketchPlane = sketchPlane;
        }

        public SketchPlane SketchPlane { get; }

        /// <summary>Stand-in: the sketch the curve belongs to, if any.</summary>
        internal ElementId SketchId { get; set; } = ElementId.InvalidElementId;
    }

    public class Sketch : Element
    {
        internal Sketch(SketchPlane sketchPlane, Element owner)
        {
            SketchPlane = sketchPlane;
            OwnerId = owner.Id;
        }

        public SketchPlane SketchPlane { get; }

        /// <summary>Stand-in: the element whose shape the sketch draws.</summary>
        internal ElementId OwnerId { get; }

        public IList<ElementId> GetAllElements()
            => Document.Elements.OfType<ModelCurve>().Where(c => c.SketchId == Id).Select(c => c.Id).ToList();

        /// <summary>The sketch's curves, which must close one loop.</summary>
        internal IList<Curve> Profile() => Document.Elements.OfType<ModelCurve>().Where(c => c.SketchId == Id).Select(c => c.GeometryCurve).ToList();
    }

    public class SketchEditScope : System.IDisposable
    {
        private readonly Document _document;
        private Sketch _sketch;

        public SketchEditScope(Document document, string transactionName)
        {
            _document = document;
            TransactionName = transactionName;
        }

        public string TransactionName { get; }

        public bool IsActive() => _sketch != null;

        public void Start(ElementId sketchId)
        {
            if (_document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("A sketch edit cannot start inside a transaction.");
            _sketch = _document.GetElement(sketchId) as Sketch ?? throw new Exceptions.ArgumentException("This is not a sketch.");
            _document.OpenFrame();
            _document.EditedSketch = _sketch;
        }

        /// <summary>The sketch must close one loop, or the edit fails and is undone.</summary>
        public void Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            var profile = _sketch.Profile();
            _document.EditedSketch = null;
            try
            {
                CurveLoop.Create(profile.ToList());
            }
            catch (Exceptions.ArgumentException)
            {
                _document.RollBackFrame();
                _sketch = null;
                throw new Exceptions.InvalidOperationException("The sketch does not close a loop.");
            }

            _document.CommitFrame();
            _sketch = null;
        }

        public void Cancel()
        {
            _document.EditedSketch = null;
            _document.RollBackFrame();
            _sketch = null;
        }

        public void Dispose()
        {
            if (_sketch != null)
                Cancel();
        }
    }

    /// <summary>Keeps the elements whose solids share space with the given solid.</summary>
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        private readonly Solid _solid;

        public ElementIntersectsSolidFilter(Solid solid) : this(solid, false) { }

        public ElementIntersectsSolidFilter(Solid solid, bool inverted) : base(inverted) { _solid = solid; }

        internal override bool Matches(Element element)
            => element.get_Geometry(new Options())?.OfType<Solid>().Any(solid => solid.Intersects(_solid)) ?? false;
    }
}
