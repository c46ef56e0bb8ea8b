// Stand-in for the Revit API (the host program): sheets with their title block, section views,
// viewports placing views on sheets, and text notes. A view's outline on a sheet is its crop box at
// its scale; a sheet's is its title block's size.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private ViewSheet() : base(ViewType.DrawingSheet, "Лист") { }

        public string SheetNumber { get; set; } = string.Empty;

        /// <summary>A sheet with an instance of the title block type, which gives the sheet its size.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            // An id that is not a family symbol throws here, unlike Revit, where InvalidElementId
            // gives a sheet with no title block.
            var titleBlock = document.GetElement(titleBlockTypeId) as FamilySymbol ?? throw new Exceptions.ArgumentException("This is not a title block type.");
            var sheet = new ViewSheet();
            sheet.Name = UniqueName(document, "Лист");
            document.Created(sheet);
            sheet.SheetNumber = (document.Elements.OfType<ViewSheet>().Count()).ToString();
            var instance = document.Created(new FamilyInstance(titleBlock)) ;
            instance.OwnerViewId = sheet.Id;
            var width = titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
            var height = titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
            sheet.SheetOutline = new BoundingBoxUV(0, 0, width, height);
            return sheet;
        }

        internal BoundingBoxUV SheetOutline { get; private set; }

        public override BoundingBoxUV Outline => SheetOutline;
    }

    public class ViewSection : View
    {
        private ViewSection() : base(ViewType.Section, "Разрез") { }

        /// <summary>A section looking along the box's Z, cropped to the box.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.Section)
                throw new Exceptions.ArgumentException("The view family type is not a section type.");
            var section = new ViewSection { CropBox = sectionBox, CropBoxActive = true };
            section.SetTypeId(viewFamilyTypeId);
            section.Name = UniqueName(document, "Разрез");
            section.ViewDirection = sectionBox.Transform.BasisZ.Negate();
            section.RightDirection = sectionBox.Transform.BasisX;
            section.UpDirection = sectionBox.Transform.BasisY;
            section.Origin = sectionBox.Transform.Origin;
            return document.Created(section);
        }
    }

    public class Viewport : Element
    {
        private Viewport(ViewSheet sheet, View view, XYZ center) : base(BuiltInCategory.OST_Viewports)
        {
            SheetId = sheet.Id;
            ViewId = view.Id;
            OwnerViewId = sheet.Id;
            Center = center;
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        public XYZ Center { get; set; }

        /// <summary>A view goes on one sheet at most, at its center point on the sheet.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            var sheet = document.GetElement(viewSheetId) as ViewSheet ?? throw new Exceptions.ArgumentException("This is not a sheet.");
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("This is not a view.");
            // Any view already placed is refused, legends too, which Revit lets go on several
            // sheets. A sheet or a view template is not refused here, unlike Revit, which throws
            // for them.
            if (document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId))
                throw new Exceptions.ArgumentException("The view is already placed on a sheet.");
            var viewport = new Viewport(sheet, view, point);
            var type = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.BuiltInCategory == BuiltInCategory.OST_Viewports);
            if (type != null)
                viewport.SetTypeId(type.Id);
            return document.Created(viewport);
        }
    }

    public class TextNoteType : ElementType
    {
        /// <summary>Stand-in: a text type.</summary>
        public TextNoteType(string name) : base(BuiltInCategory.OST_TextNotes, name) { }
    }

    public class TextNote : Element
    {
        private TextNote(View view, XYZ coord, string text) : base(BuiltInCategory.OST_TextNotes)
        {
            OwnerViewId = view.Id;
            Coord = coord;
            Text = text;
        }

        public XYZ Coord { get; set; }
        public string Text { get; set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("This is not a view.");
            if (!(document.GetElement(typeId) is TextNoteType))
                throw new Exceptions.ArgumentException("This is not a text type.");
            var note = new TextNote(view, position, text);
            note.SetTypeId(typeId);
            return document.Created(note);
        }
    }
}
