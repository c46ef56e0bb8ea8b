// Stand-in for the Revit API (the host program): the user's selection. A test puts the ids that are
// selected in the model and the references the user would pick next.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _document;
        private ICollection<ElementId> _selected = new List<ElementId>();

        public Selection(Document document) { _document = document; }

        /// <summary>What the user picks next, in order; an empty queue means the user pressed Esc.</summary>
        public Queue<Reference> Picks { get; } = new Queue<Reference>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_selected);

        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = new List<ElementId>(elementIds);

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        /// <summary>
        /// The object type and the prompt are ignored, and only AllowElement is asked, never
        /// AllowReference, which Revit also consults.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                var reference = Picks.Dequeue();
                if (selectionFilter == null || selectionFilter.AllowElement(_document.GetElement(reference.ElementId)))
                    return reference;
            }

            throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }

        /// <summary>
        /// An empty queue gives an empty list here, where Revit throws OperationCanceledException
        /// when the user presses Esc.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var picked = Picks.Where(r => selectionFilter == null || selectionFilter.AllowElement(_document.GetElement(r.ElementId))).ToList();
            Picks.Clear();
            return picked;
        }

        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt)
            => PickObjects(ObjectType.Element, selectionFilter, statusPrompt).Select(r => _document.GetElement(r.ElementId)).ToList();
    }
}
