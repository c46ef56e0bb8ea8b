/*
 * Builds one elevation section per granitzy entry of a room in Revit and lays the sections out
 * left to right on a sheet, each with a numbered text label, all in one transaction.
 * MainActionExecute resolves the section type, gets or creates the sheet, creates the sections in
 * count order, places them as viewports, hides helper elements, commits, and then activates the
 * sheet. Every setting comes from the Main_Pref passed in, and millimetre values are converted to
 * feet through FeetPerMillimeter. CreatedSection pairs each view with its wall length for the
 * layout step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace razvertki
{
    public class MainAction
    {
        /// <summary>
        /// Multiplying by this converts millimetre settings to Revit's internal feet: 1000 mm gives
        /// 3.281 ft.
        /// </summary>
        private const double FeetPerMillimeter = 0.003281;

        public void MainActionExecute(Autodesk.Revit.UI.UIApplication rvtUiApp, Main_Pref mainPref)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            Autodesk.Revit.UI.UIDocument uidoc = rvtUiApp.ActiveUIDocument;
            // One random number is appended to the sheet name and to every section name of this
            // run. Repeated runs for the same room therefore get different names, unless the
            // random values repeat.
            int uniqueSuffix = new Random().Next();

            // This check throws before the transaction opens when the stored id is not a
            // ViewFamilyType, so nothing is created.
            if (doc.GetElement(mainPref.ViewFamilyTypeId) is not ViewFamilyType sectionType)
            {
                throw new InvalidOperationException("Не найден выбранный тип разреза.");
            }

            // All changes below share this transaction. If an exception occurs before Commit, the
            // using block disposes the uncommitted transaction, and the sheet and views created so
            // far are rolled back.
            using (Transaction trans = new Transaction(doc, "Создание разверток в помещении " + mainPref.room.Name))
            {
                trans.Start();

                // The order of these steps matters: the sheet must exist before its Outline is
                // read, and the sections must exist before they can be placed or have elements
                // hidden in them.
                var sheet = GetOrCreateSheet(doc, mainPref, uniqueSuffix);
                var sheetCenterY = GetSheetCenterY(sheet, mainPref.UseNewSheet);
                var createdSections = CreateSections(doc, sectionType, mainPref, uniqueSuffix);

                PlaceSectionsOnSheet(doc, sheet, createdSections, sheetCenterY, mainPref);
                HideViewportsOnOriginalView(doc);

                trans.Commit();

                // The switch to the new sheet happens after Commit, outside the transaction.
                uidoc.ActiveView = sheet as View;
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

        /// <summary>
        /// Returns half the sheet outline height: positive for a new sheet and negative for an
        /// existing one. For example, an outline V range of 0 to 2 gives 1 or -1.
        /// </summary>
        private static double GetSheetCenterY(ViewSheet sheet, bool useNewSheet)
        {
            var halfHeight = (sheet.Outline.Max.V - sheet.Outline.Min.V) / 2;
            return useNewSheet ? halfHeight : halfHeight * -1;
        }

        private static IList<CreatedSection> CreateSections(Document doc, ViewFamilyType sectionType, Main_Pref mainPref, int uniqueSuffix)
        {
            var createdSections = new List<CreatedSection>();

            // Ascending count fixes the left-to-right order on the sheet. Labels use position i +
            // 1, so they match count only when the counts run 1..n without gaps.
            foreach (var boundary in mainPref.granitzy_list.OrderBy(item => item.count))
            {
                var sectionBox = CreateSectionBox(boundary, mainPref);
                var section = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);
                section.Name = "Помещение " + mainPref.room.Name + " стена " + boundary.count + " " + uniqueSuffix;

                ApplyViewSettings(section, mainPref);
                // Length is the straight distance from x1 to x2 in feet, and it serves as the
                // section width during layout.
                createdSections.Add(new CreatedSection(section, (boundary.x2 - boundary.x1).GetLength()));
            }

            return createdSections;
        }

        /// <summary>
        /// The box is built in a local frame centred on the midpoint of x1 and x2. Local X runs
        /// along the wall from -L/2 to +L/2, local Y is world up, and local Z is horizontal and
        /// perpendicular to the wall, with a depth of ±RoomPadding.
        /// </summary>
        private static BoundingBoxXYZ CreateSectionBox(MainClasses.granitzy boundary, Main_Pref mainPref)
        {
            var start = boundary.x1;
            var end = boundary.x2;
            var direction = end - start;
            var wallLength = direction.GetLength();

            var levelOffset = mainPref.NizPomeshenia * FeetPerMillimeter;
            var topOffset = mainPref.VerhPomeschenia * FeetPerMillimeter;

            var roomBottom = mainPref.room.Level.Elevation +
                             mainPref.room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble() +
                             levelOffset;

            var roomTop = mainPref.room.Level.Elevation +
                          mainPref.room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble() +
                          mainPref.room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble() +
                          topOffset;

            var paddingOffset = mainPref.RoomPadding * FeetPerMillimeter;

            // The vertical range simplifies: roomTop - roomBottom + levelOffset equals
            // ROOM_UPPER_OFFSET + topOffset, measured from the origin height of the points. For
            // example, NizPomeshenia 100, VerhPomeschenia 200 and an upper offset of 9.843 ft give
            // Y from 0.3281 to 10.4992.
            var boundingBoxMin = new XYZ(-wallLength * 0.5, levelOffset, -paddingOffset);
            var boundingBoxMax = new XYZ(wallLength * 0.5, roomTop - roomBottom + levelOffset, paddingOffset);

            var origin = start + 0.5 * direction;
            var viewDirection = direction.Normalize();
            var viewUp = XYZ.BasisZ;
            // For a wall running along +X, X × Z is (0, -1, 0), so BasisZ points to the wall's
            // right when looking from x1 to x2.
            var crossProduct = viewDirection.CrossProduct(viewUp);

            var transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = viewDirection;
            transform.BasisY = viewUp;
            transform.BasisZ = crossProduct;

            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = boundingBoxMin,
                Max = boundingBoxMax
            };
        }

        private static void ApplyViewSettings(ViewSection section, Main_Pref mainPref)
        {
            // One try block covers all three settings, so a failing Scale also skips the display
            // style and detail level. Every exception is swallowed, and the section keeps its
            // defaults. The two lists are indexed by position, not by their Num property.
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

        private static void PlaceSectionsOnSheet(Document doc, ViewSheet sheet, IList<CreatedSection> sections, double sheetCenterY, Main_Pref mainPref)
        {
            ICollection<ElementId> viewportIds = new List<ElementId>();
            var leftPadding = mainPref.LeftPadding * FeetPerMillimeter;
            var marksPadding = mainPref.MarksPadding * FeetPerMillimeter;

            double viewportX = 0;
            double textX = 0;

            // These id lists are collected once, after every section exists, and the same lists
            // are reused to hide elements in each section.
            var viewersToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Viewers);
            var levelsToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Levels);
            var gridsToHide = CollectCategoryIds(doc, BuiltInCategory.OST_Grids);

            // Each viewport centre advances by half the previous width plus half the current one,
            // so viewports sit edge to edge while textX follows each one's left edge. Widths are
            // model lengths divided by Scale. With Scale 100, LeftPadding 10 mm and lengths of 10
            // and 20 ft, the centres are 0.0828 and 0.2328 and the labels sit at 0.0328 and
            // 0.1328.
            for (int i = 0; i < sections.Count; i++)
            {
                if (i == 0)
                {
                    viewportX = leftPadding + sections[i].Length / mainPref.Scale / 2;
                    textX = leftPadding;
                }
                else
                {
                    viewportX += sections[i - 1].Length / mainPref.Scale / 2 + sections[i].Length / mainPref.Scale / 2;
                    textX += sections[i - 1].Length / mainPref.Scale;
                }

                HideSectionHelpers(sections[i].View, viewersToHide, levelsToHide, gridsToHide);

                var viewport = Viewport.Create(doc, sheet.Id, sections[i].View.Id, new XYZ(viewportX, sheetCenterY, 0));
                viewportIds.Add(viewport.Id);

                // Each label sits below the viewport centre by half the section outline height
                // plus MarksPadding.
                var textY = sheetCenterY - ((sections[i].View.Outline.Max.V - sections[i].View.Outline.Min.V) / 2 + marksPadding);

                TextNote.Create(
                    doc,
                    sheet.Id,
                    new XYZ(textX, textY, 0),
                    mainPref.Prefix + (i + 1),
                    mainPref.TextTypeId);
            }

            // All created viewports are switched to the ViewportId type in a single call after the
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

        private static void HideSectionHelpers(ViewSection section, ICollection<ElementId> viewersToHide, ICollection<ElementId> levelsToHide, ICollection<ElementId> gridsToHide)
        {
            // Viewers and levels are each hidden in one call, and an exception there escapes to
            // the caller. The Any() checks skip the call when nothing was found.
            if (viewersToHide.Any())
            {
                section.HideElements(viewersToHide);
            }

            if (levelsToHide.Any())
            {
                section.HideElements(levelsToHide);
            }

            // Grids are hidden one at a time with errors swallowed, so a grid that cannot be
            // hidden in this view does not stop the others.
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
        /// Hides every OST_Viewers id in the view that was active when the command started, because
        /// the active view changes only after Commit. This collector does not exclude element
        /// types, and any exception is ignored.
        /// </summary>
        private static void HideViewportsOnOriginalView(Document doc)
        {
            var viewportsToHide = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .ToElementIds()
                .ToList();

            try
            {
                if (viewportsToHide.Any())
                {
                    doc.ActiveView.HideElements(viewportsToHide);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Immutable pair of a created section and its wall length in feet.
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
