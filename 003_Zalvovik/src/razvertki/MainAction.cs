/*
 * Builds wall elevations for a room inside one transaction. It creates one section view per
 * boundary segment, ordered by the segment's number, and places them side by side on a new or
 * existing sheet with a numbered text label under each. MainActionExecute runs the steps in this
 * order: resolve the section type, get the sheet, compute the vertical centre, create the
 * sections, place the viewports, hide viewer elements in the still-active plan view, commit, and
 * switch to the sheet. Distances set in millimetres are converted to Revit's internal feet with
 * FeetPerMillimeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace razvertki
{
    public class MainAction
    {
        /// <summary>
        /// Converts settings in millimetres to feet. For example, 300 mm × 0.003281 ≈ 0.984 ft.
        /// </summary>
        private const double FeetPerMillimeter = 0.003281;

        public void MainActionExecute(UIApplication rvtUiApp, Main_Pref mainPref)
        {
            var doc = rvtUiApp.ActiveUIDocument.Document;
            var uidoc = rvtUiApp.ActiveUIDocument;
            // One random number is added to the sheet name and to every section name in this run.
            // This makes names from repeated runs unlikely to clash, but does not guarantee it.
            var uniqueSuffix = new Random().Next();
            var sectionType = doc.GetElement(mainPref.ViewFamilyTypeId) as ViewFamilyType;
            // The section type is checked before the transaction starts, so a bad selection stops
            // the run before any change is made.
            if (sectionType == null)
            {
                throw new InvalidOperationException("Не найден выбранный тип разреза.");
            }

            // If an exception is thrown before Commit, the started transaction is disposed without
            // committing and Revit rolls back all the elements created so far.
            using (var transaction = new Transaction(doc, "Создание разверток в помещении " + mainPref.room.Name))
            {
                transaction.Start();

                var sheet = GetOrCreateSheet(doc, mainPref, uniqueSuffix);
                var sheetCenterY = GetSheetCenterY(sheet, mainPref.UseNewSheet);
                var createdSections = CreateSections(doc, sectionType, mainPref, uniqueSuffix);
                PlaceSectionsOnSheet(doc, sheet, createdSections, sheetCenterY, mainPref);
                HideViewportsOnOriginalView(doc);

                transaction.Commit();
                // The view is switched only after Commit. Until then the plan view stays active,
                // which HideViewportsOnOriginalView depends on.
                uidoc.ActiveView = sheet;
            }
        }

        private static ViewSheet GetOrCreateSheet(Document doc, Main_Pref mainPref, int uniqueSuffix)
        {
            if (!mainPref.UseNewSheet)
            {
                return doc.GetElement(mainPref.ExistingSheetId) as ViewSheet;
            }

            var sheet = ViewSheet.Create(doc, mainPref.TitleId);
            sheet.Name = "Развертки в помещении " + mainPref.room.Name + " " + uniqueSuffix;
            return sheet;
        }

        private static double GetSheetCenterY(ViewSheet sheet, bool useNewSheet)
        {
            // Takes half the height of the sheet outline. A new sheet uses it as a positive value
            // and an existing sheet as a negative one. For an outline height of 2.0, that gives
            // 1.0 and −1.0.
            var centerY = (sheet.Outline.Max.V - sheet.Outline.Min.V) / 2.0;
            return useNewSheet ? centerY : -centerY;
        }

        private static IList<CreatedSection> CreateSections(
            Document doc,
            ViewFamilyType sectionType,
            Main_Pref mainPref,
            int uniqueSuffix)
        {
            var sections = new List<CreatedSection>();
            // Boundaries are processed in ascending count order, so the left-to-right order on the
            // sheet follows the wall numbering that MarksActions may have rotated.
            foreach (var boundary in mainPref.granitzy_list.OrderBy(item => item.count))
            {
                var sectionBox = CreateSectionBox(boundary, mainPref);
                var section = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);
                section.Name = "Помещение " + mainPref.room.Name + " стена " + boundary.count + " " + uniqueSuffix;
                ApplyViewSettings(section, mainPref);
                // The stored length is the model distance in feet between x1 and x2.
                // PlaceSectionsOnSheet divides it by the scale to get the width on the sheet.
                sections.Add(new CreatedSection(section, (boundary.x2 - boundary.x1).GetLength()));
            }

            return sections;
        }

        /// <summary>
        /// The box coordinates are local to the section: X runs along the wall, Y is height, and Z
        /// is depth. Min and Max are centred on the wall midpoint, so X spans −l/2 to l/2 and Z
        /// spans ±RoomPadding.
        /// </summary>
        private static BoundingBoxXYZ CreateSectionBox(MainClasses.granitzy boundary, Main_Pref mainPref)
        {
            var xBegin = boundary.x1;
            var xEnd = boundary.x2;
            var dX = xEnd - xBegin;
            var l = dX.GetLength();

            // Absolute bottom: level elevation plus the room's lower offset plus NizPomeshenia in
            // millimetres.
            var elevation = mainPref.room.Level.Elevation
                + mainPref.room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble()
                + mainPref.NizPomeshenia * FeetPerMillimeter;
            // Absolute top: the same base plus the room's upper offset plus VerhPomeschenia in
            // millimetres.
            var upperOffset = mainPref.room.Level.Elevation
                + mainPref.room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble()
                + mainPref.room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble()
                + mainPref.VerhPomeschenia * FeetPerMillimeter;
            var padding = mainPref.RoomPadding * FeetPerMillimeter;

            // Local Y uses NizPomeshenia as the bottom and the top-minus-bottom difference as the
            // top. The level elevation cancels out. With an upper offset of 3 ft, Niz=100 and
            // Verh=200, Y runs from 0.328 to 3.328 ft.
            var boxMin = new XYZ(-l * 0.5, mainPref.NizPomeshenia * FeetPerMillimeter, -padding);
            var boxMax = new XYZ(l * 0.5, upperOffset - elevation, padding);

            var origin = xBegin + 0.5 * dX;
            var basisX = dX.Normalize();
            var basisZ = XYZ.BasisZ;
            // The cross product becomes the box's depth axis and world Z becomes its up axis. For
            // a wall along +X, X×Z = (0,−1,0).
            var basisY = basisX.CrossProduct(basisZ);
            var transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = basisX;
            transform.BasisY = basisZ;
            transform.BasisZ = basisY;

            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = boxMin,
                Max = boxMax,
            };
        }

        /// <summary>
        /// Any exception, such as an out-of-range index into displayStyles or viewdetails, is
        /// swallowed. Assignments after the failing one are skipped and the section keeps its type
        /// defaults.
        /// </summary>
        private static void ApplyViewSettings(ViewSection section, Main_Pref mainPref)
        {
            try
            {
                section.Scale = mainPref.Scale;
                section.DisplayStyle = mainPref.displayStyles[mainPref.DisplayStyleNum].dstl;
                section.DetailLevel = mainPref.viewdetails[mainPref.ViewDetailNum].vdl;
            }
            catch
            {
            }
        }

        private static void PlaceSectionsOnSheet(
            Document doc,
            ViewSheet sheet,
            IList<CreatedSection> sections,
            double sheetCenterY,
            Main_Pref mainPref)
        {
            // xMarks tracks each viewport's centre and x tracks its left edge, which is where the
            // label goes. Take left = 20 mm (0.0656 ft), scale 50 and lengths of 10 and 6 ft. The
            // first viewport has xMarks 0.1656 and x 0.0656. The second has xMarks 0.3256 and x
            // 0.2656.
            ICollection<ElementId> viewportIds = new List<ElementId>();
            var left = mainPref.LeftPadding * FeetPerMillimeter;
            var marksPadding = mainPref.MarksPadding * FeetPerMillimeter;
            double xMarks = 0;
            double x = 0;
            // The ids are collected once and reused for every section, instead of querying again
            // for each view.
            var viewersToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Viewers);
            var levelsToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Levels);
            var gridsToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Grids);

            for (var i = 0; i < sections.Count; i++)
            {
                if (i == 0)
                {
                    xMarks = left + sections[i].Length / mainPref.Scale / 2;
                    x = left;
                }
                else
                {
                    // Adds half of the previous width and half of the current width, so
                    // neighbouring viewports touch edge to edge without a gap.
                    xMarks += sections[i - 1].Length / mainPref.Scale / 2
                        + sections[i].Length / mainPref.Scale / 2;
                    x += sections[i - 1].Length / mainPref.Scale;
                }

                HideSectionHelpers(sections[i].View, viewersToHide, levelsToHide, gridsToHide);

                var viewport = Viewport.Create(
                    doc,
                    sheet.Id,
                    sections[i].View.Id,
                    new XYZ(xMarks, sheetCenterY, 0));
                viewportIds.Add(viewport.Id);

                // Puts the label below the view: the centre line, minus half the view outline
                // height, minus MarksPadding.
                var textY = sheetCenterY
                    - ((sections[i].View.Outline.Max.V - sections[i].View.Outline.Min.V) / 2 + marksPadding);
                // The label number is the position on the sheet (i+1), not boundary.count,
                // together with the same Prefix that the plan marks use.
                TextNote.Create(doc, sheet.Id, new XYZ(x, textY, 0), mainPref.Prefix + (i + 1), mainPref.TextTypeId);
            }

            // All new viewports are switched to the chosen viewport type in one call after the
            // loop.
            Element.ChangeTypeId(doc, viewportIds, mainPref.ViewportId);
        }

        private static ICollection<ElementId> CollectCategoryIds(Document doc, BuiltInCategory category)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        /// <summary>
        /// Viewers and levels are each hidden in a single call. Grids are hidden one at a time,
        /// each inside its own try, so a grid that HideElements rejects does not stop the other
        /// grids from being hidden.
        /// </summary>
        private static void HideSectionHelpers(
            ViewSection section,
            ICollection<ElementId> viewersToHide,
            ICollection<ElementId> levelsToHide,
            ICollection<ElementId> gridsToHide)
        {
            // HideElements is called only when there is something to hide.
            if (viewersToHide.Any())
            {
                section.HideElements(viewersToHide);
            }

            if (levelsToHide.Any())
            {
                section.HideElements(levelsToHide);
            }

            foreach (var gridId in gridsToHide)
            {
                try
                {
                    section.HideElements(new List<ElementId> { gridId });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects every element in the viewers category, including type elements because there is
        /// no WhereElementIsNotElementType here, and hides them in the active view. That view is
        /// still the original plan at this point. Any failure is swallowed.
        /// </summary>
        private static void HideViewportsOnOriginalView(Document doc)
        {
            ICollection<ElementId> viewportIds = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .ToElementIds()
                .ToList();

            try
            {
                if (viewportIds.Any())
                {
                    doc.ActiveView.HideElements(viewportIds);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs each created section view with its wall length in model feet, for use in the sheet
        /// layout.
        /// </summary>
        private sealed class CreatedSection
        {
            public CreatedSection(ViewSection view, double length)
            {
                View = view;
                Length = length;
            }

            public ViewSection View { get; }

            public double Length { get; }
        }
    }
}
