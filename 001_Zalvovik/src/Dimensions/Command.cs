/*
 * Places linear dimensions across walls on the active floor or ceiling plan. Execute first refills
 * the static lists in MainDimClasses with usable linear dimension types and the basic wall types
 * seen in the view. It then shows DimensionsWindow, whose view model edits those same
 * WallTypeOption objects and the chosen style. After the dialog is accepted, wall axes are
 * extended and merged into dimension lines, and inside one transaction each line gets a dimension
 * built from wall faces, grids and the line's own walls. TryRemoveZeroes and FixReference rebuild
 * a dimension without zero-length segments, and FlushUi lets the progress window repaint between
 * lines.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Core.Progress;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Zalvovik.Core;
using Zalvovik.Dimensions;

namespace Dimensions
{
    [Transaction(TransactionMode.Manual)]

    public class Command : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document doc = uidoc.Document;
            // check view
            if (doc.ActiveView.ViewType != ViewType.FloorPlan & doc.ActiveView.ViewType != ViewType.CeilingPlan)
            {
                // Reached for any active view that is neither a floor plan nor a ceiling plan; the
                // command stops before reading any element.
                TaskDialog.Show("Предупреждение!", "Данный инструмент предназначен для образмеривания активного вида, являющегося планом. Перейдите на план.");
                return Result.Cancelled;
            }
            // DimStyles is static and keeps its contents between runs, so it is emptied before
            // refilling. Only Linear types with at least one similar type are added, and
            // SelectedDimstyle falls back to the first entry of this list.
            MainDimClasses.DimStyles.Clear();
            // 1) Claim dimension types 
            foreach (DimensionType dimType in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)))
            {
                if (dimType.StyleType == DimensionStyleType.Linear & dimType.GetSimilarTypes().Count > 0)
                    MainDimClasses.DimStyles.Add(dimType);
            }
            // 2a) load all wall types from the view
            MainDimClasses.WallTypes = new List<WallTypeOption>();
            // Tracks type ids already added so each basic wall type in the view appears once.
            // Every entry starts with Create false, so a type is dimensioned only if the user
            // ticks it.
            List<ElementId> types = new List<ElementId>();
            foreach (Wall w in new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Walls))
            {
                if (w.WallType.Kind != WallKind.Basic)
                    continue;
                if (types.Contains(w.WallType.Id))
                    continue;
                types.Add(w.WallType.Id);
                MainDimClasses.WallTypes.Add(new WallTypeOption() { Create = false, Name = w.WallType.Name, ElementId = w.WallType.Id.GetValueOfID() });
            }

            // Dimensions window
            string dlgTitle = "Образмеривание плана " + doc.ActiveView.Name;
            // The view model takes the WallTypeOption objects from MainDimClasses.WallTypes, so
            // ticks made in the dialog are read back below through the static list.
            var viewModel = new DimensionsViewModel();
            var dlg = new DimensionsWindow(viewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
            bool? dialogResult = dlg.ShowDialog();
            // Only a true result, which comes from the Run command, continues. Cancel or closing
            // the window returns Cancelled before any transaction is started.
            if (dialogResult != true)
            {
                return Result.Cancelled;
            }
            // Times everything from here to the final message, including the progress window work.
            Stopwatch st = new Stopwatch();
            st.Start();
            using (Transaction t = new Transaction(doc, dlgTitle))
            {
                t.Start();
                string summary = "";
                // все стены, который будем образмеривать
                List<line_bool> lines = new List<line_bool>();
                // Also reused later as the pool of walls whose faces can be dimensioned against
                // every line.
                List<Wall> wallCollector = new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Walls).Cast<Wall>().ToList();
                foreach (Wall w in wallCollector)
                {
                    if (w.WallType.Kind != WallKind.Basic)
                        continue;
                    // Set when the wall's type has an option with Create false. A type with no
                    // matching option is not skipped by this check.
                    bool continueProcessing = false;
                    foreach (WallTypeOption c in MainDimClasses.WallTypes)
                    {
                        if (w.WallType.Id.GetValueOfID() == c.ElementId)
                        {
                            if (!c.Create)
                                continueProcessing = true;
                        }
                    }

                    if (continueProcessing)
                        continue;

                    // Each remaining wall contributes its location curve extended by 10 at both
                    // ends, marked active and owning that one wall.
                    Line l = MainDimClasses.ExtendLine((w.Location as LocationCurve).Curve, 10);
                    line_bool ln = new line_bool() { line = l, exc = true };
                    ln.walls.Add(w);
                    lines.Add(ln);
                    
                }
                // Merge pass: each still-active line absorbs every other active line that touches
                // it, growing step by step, and the result is stored once together with all
                // absorbed walls.
                List<line_bool> filteredlines = new List<line_bool>();
                List<Line> filteredLinesList = new List<Line>();
                foreach (var item in lines)
                {

                    // Lines already absorbed into an earlier line have exc false and produce no
                    // dimension line of their own.
                    if (!item.exc) continue;
                    var l = item.line;
                    bool i = true;
                    List<Wall> walls = new List<Wall>();
                    walls.Add(item.walls[0]);
                    // After each merge the scan starts again from the first line, because the
                    // grown line may now touch lines checked earlier. The loop stops when a full
                    // scan finds nothing.
                    while (i)
                    {
                        i = false;
                        foreach (var inItem in lines)
                        {

                            if (inItem.Equals(item)) { continue; }
                            if (!inItem.exc) continue;

                            // Touching means an endpoint of the other line lies on the current
                            // bounded line, closer than about 0.005 once rounded to two decimals.
                            if (System.Math.Round(l.Distance(inItem.line.GetEndPoint(0)), 2) == 0
                                | System.Math.Round(l.Distance(inItem.line.GetEndPoint(1)), 2) == 0)
                            {
                                // The extremes start at the infinities so the first endpoint
                                // compared always replaces them. Z is ignored here and taken from
                                // the current line afterwards.
                                double minx = double.PositiveInfinity;
                                double miny = double.PositiveInfinity;
                                double maxx = double.NegativeInfinity;
                                double maxy = double.NegativeInfinity;
                                if (l.GetEndPoint(0).X < minx) minx = l.GetEndPoint(0).X;
                                if (l.GetEndPoint(0).Y < miny) miny = l.GetEndPoint(0).Y;
                                if (l.GetEndPoint(1).X < minx) minx = l.GetEndPoint(1).X;
                                if (l.GetEndPoint(1).Y < miny) miny = l.GetEndPoint(1).Y;
                                if (inItem.line.GetEndPoint(0).X < minx) minx = inItem.line.GetEndPoint(0).X;
                                if (inItem.line.GetEndPoint(0).Y < miny) miny = inItem.line.GetEndPoint(0).Y;
                                if (inItem.line.GetEndPoint(1).X < minx) minx = inItem.line.GetEndPoint(1).X;
                                if (inItem.line.GetEndPoint(1).Y < miny) miny = inItem.line.GetEndPoint(1).Y;

                                if (l.GetEndPoint(0).X > maxx) maxx = l.GetEndPoint(0).X;
                                if (l.GetEndPoint(0).Y > maxy) maxy = l.GetEndPoint(0).Y;
                                if (l.GetEndPoint(1).X > maxx) maxx = l.GetEndPoint(1).X;
                                if (l.GetEndPoint(1).Y > maxy) maxy = l.GetEndPoint(1).Y;
                                if (inItem.line.GetEndPoint(0).X > maxx) maxx = inItem.line.GetEndPoint(0).X;
                                if (inItem.line.GetEndPoint(0).Y > maxy) maxy = inItem.line.GetEndPoint(0).Y;
                                if (inItem.line.GetEndPoint(1).X > maxx) maxx = inItem.line.GetEndPoint(1).X;
                                if (inItem.line.GetEndPoint(1).Y > maxy) maxy = inItem.line.GetEndPoint(1).Y;

                                // The merged line spans the X/Y extent of both lines along the
                                // current line's diagonal, at the current line's height. For
                                // example, (0,0)-(10,0) joined with (10,0)-(20,0) gives (0,0)-(20,0).
                                bool descending = (l.GetEndPoint(1).X - l.GetEndPoint(0).X) * (l.GetEndPoint(1).Y - l.GetEndPoint(0).Y) < 0;
                                // For a falling line, for example (0,10)-(10,0) joined with
                                // (10,0)-(20,-10), descending is true and the result runs from
                                // (0,10) to (20,-10) instead of along the rising diagonal.
                                XYZ p1 = new XYZ(minx, descending ? maxy : miny, l.GetEndPoint(0).Z);
                                XYZ p2 = new XYZ(maxx, descending ? miny : maxy, l.GetEndPoint(0).Z);
                                l = Autodesk.Revit.DB.Line.CreateBound(p1, p2);

                                // The absorbed line's wall joins this line's wall list and the
                                // absorbed line is deactivated, so it is neither merged again nor
                                // dimensioned separately.
                                walls.Add(inItem.walls[0]);
                                inItem.exc = false;
                                i = true;
                                break;
                            }

                        }
                    }
                    filteredLinesList.Add(l);
                    filteredlines.Add(new line_bool() { line = l, exc = true, walls = walls });
                }
                // ProgressMax is at least 1 so an empty list still gives a valid range. The window
                // is shown modeless so the loop below keeps running on this thread.
                var progressViewModel = new OperationProgressViewModel
                {
                    WindowTitle = "Образмеривание кладочных планов",
                    Message = "Выполняется простановка размеров на активном виде.",
                    StageText = "Создание размеров",
                    StatusText = filteredlines.Count == 0 ? "Подходящие линии не найдены" : "Подготовка",
                    Progress = 0,
                    ProgressMax = Math.Max(1, filteredlines.Count),
                    ProgressText = $"0 / {filteredlines.Count}",
                    CanCancel = false,
                    IsIndeterminate = false
                };
                var progressWindow = new OperationProgressWindow(progressViewModel, RevitWindowHandleHelper.GetMainWindowHandle(uiapp));
                progressWindow.Show();
                // The finally block closes the progress window even when an exception leaves the
                // loop. Such an exception also skips the commit, so disposing the transaction
                // rolls the changes back.
                try
                {
                    int currentIteration = 0;
                    foreach (line_bool item in filteredlines)
                    {
                        currentIteration++;
                        progressViewModel.Progress = currentIteration;
                        progressViewModel.ProgressText = $"{currentIteration} / {filteredlines.Count}";
                        progressViewModel.StatusText = $"Обработка линии {currentIteration} из {filteredlines.Count}";
                        // The work runs on the UI thread, so the new progress values only appear
                        // after FlushUi lets the dispatcher render.
                        FlushUi();

                        // The dimension is drawn on a copy of the line offset by 2 against the
                        // vertical reference vector, so it sits sideways from the wall axis in
                        // plan.
                        Line l2 = (Line)item.line.CreateOffset(2, new XYZ(0, 0, 1));
                        ReferenceArray references = new ReferenceArray();
                        foreach (var wall in wallCollector)
                        {
                            // In this pass only walls whose created-phase display string equals
                            // the configured phase name give faces, and walls of unticked types
                            // are skipped.
                            if (wall.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename)
                                continue;
                            bool continueProcessing = false;
                            foreach (WallTypeOption c in MainDimClasses.WallTypes)
                            {
                                if (wall.WallType.Id.GetValueOfID() == c.ElementId & c.Create == false)
                                    continueProcessing = true;
                            }

                            if (continueProcessing)
                                continue;

                            // Dimensions need face references, so geometry is read with
                            // ComputeReferences turned on.
                            Autodesk.Revit.DB.Options geomOptions = new Autodesk.Revit.DB.Options();
                            geomOptions.ComputeReferences = true;
                            Solid solid = null;

                            // Only the last top-level geometry object is kept. If it is not a
                            // Solid, the wall is skipped and a note is added to summary.
                            foreach (GeometryObject gObj in wall.get_Geometry(geomOptions))
                            {
                                solid = gObj as Solid;
                            }

                            if (solid == null)
                            {
                                summary = summary + "solid null" + Environment.NewLine;
                                continue;
                            }
                            var fArray = solid.Faces;
                            foreach (Face f in fArray)
                            {
                          
                                // Every face of the wall that the offset line crosses adds its
                                // reference.
                                SetComparisonResult result = f.Intersect(l2);
                                if (result == SetComparisonResult.Overlap)
                                    references.Append(f.Reference);
                            }
                        }

                        foreach (Grid grid in new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Grids))
                        {
                            // Both curves are flattened to Z=0 by ToZero before comparing, so a
                            // grid at another elevation still counts. A crossing adds a reference
                            // built from the grid itself.
                            if (RevitCurveIntersection.Intersect(ToZero(l2), ToZero(grid.Curve)) == SetComparisonResult.Overlap)
                                references.Append(new Reference(grid));
                        }

                        // The line's own walls add the faces crossed by the merged axis line
                        // rather than the offset one. Unlike the first pass, these walls are not
                        // filtered by phase.
                        foreach (Wall w in item.walls)
                        {
                            Autodesk.Revit.DB.Options geomOptions = new Autodesk.Revit.DB.Options();
                            geomOptions.ComputeReferences = true;
                            Solid solid = null;

                            foreach (GeometryObject gObj in w.get_Geometry(geomOptions))
                            {
                                solid = gObj as Solid;
                            }

                            if (solid == null)
                            {
                                summary = summary + "solid null" + Environment.NewLine;
                                continue;
                            }

                            Autodesk.Revit.DB.FaceArray fArray = solid.Faces;
                            
                            foreach (Face f in fArray)
                            {
                                
                                SetComparisonResult result = f.Intersect(item.line);
                                if (result == SetComparisonResult.Overlap)
                                    references.Append(f.Reference);
                            }
                        }




                        if (references != null)
                            try
                            {
                                // The style comes from MainDimClasses.SelectedDimstyle, which
                                // looks up the saved style name on every read.
                                Dimension linearDimension = doc.Create.NewDimension(doc.ActiveView, l2, references, MainDimClasses.SelectedDimstyle);
                                // While TryRemoveZeroes returns a smaller reference set, the
                                // dimension is deleted and recreated from that set until no zero
                                // segment is left.
                                while (TryRemoveZeroes(linearDimension, out references))
                                {
                                    doc.Delete(linearDimension.Id);
                                    linearDimension = doc.Create.NewDimension(doc.ActiveView, l2, references, MainDimClasses.SelectedDimstyle);
                                }
                                // Short segments (Value under 1.8) have their leader end moved
                                // diagonally. The shift is +1 for a short segment that is first or
                                // follows a long one, and -1 for a short segment that follows
                                // another short one. For values 1.0, 1.2, 3.0, 0.5 the shifts are
                                // +1, -1, none, +1.
                                double offset = 1;
                                for (var i = 0; i < linearDimension.NumberOfSegments; i++)
                                {
                                    var segment = linearDimension.Segments[i];
                                    if (segment.Value * 1 < 1.8)
                                    {
                                        segment.LeaderEndPosition = new XYZ(segment.LeaderEndPosition.X + offset, segment.LeaderEndPosition.Y + offset, segment.LeaderEndPosition.Z);
                                        offset = -1;
                                    }
                                    else
                                        offset = 1;
                                }
                                summary = summary + "Sucess" + Environment.NewLine;
                            }
                            catch (Exception e)
                            {
                                // A failed dimension records the reference count and the error
                                // message in summary, and processing continues with the next line.
                                summary = summary + references.Size.ToString() + " " + e.Message + Environment.NewLine;
                            }

                    }
                }
                finally
                {
                    progressWindow.Close();
                }

                // The elapsed time is shown while the transaction is still open; the commit
                // follows after the dialog.
                TaskDialog.Show("Обработка дверей", "Выполнение операции заняло " + Convert.ToString(st.Elapsed.TotalSeconds) + " секунд");
                t.Commit();
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Drops both endpoints to Z=0 and joins them with a straight line, so an arc becomes its
        /// chord.
        /// </summary>
        public static Line ToZero(Curve curve)
        {
            return Line.CreateBound(new XYZ(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, 0), new XYZ(curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, 0));
        }
        /// <summary>
        /// Builds a reference set that leaves out segments whose display string is "0". For each
        /// kept segment i, it adds reference i only while the set is still empty, then adds
        /// reference i+1. With references A,B,C,D and the middle segment zero, the result is A,B,D.
        /// Returns true only when references were dropped, and a dimension with an empty Segments
        /// collection returns false.
        /// </summary>
        public static bool TryRemoveZeroes(Dimension dimension, out ReferenceArray referenceArray)
        {
             referenceArray = new ReferenceArray();
            Autodesk.Revit.DB.Document doc = dimension.Document;
            if (dimension.Segments.IsEmpty)
                return false;
            
            for (int i = 0; i < dimension.NumberOfSegments; i++)
            {
                var segment = dimension.Segments[i];
                
                    if (segment.Value != null && segment.ValueString == "0")
                    {
                        continue; // Skip segments with 0 value
                }
                if (referenceArray.IsEmpty)
                    referenceArray.Append(FixReference(dimension.References[i], doc));
                referenceArray.Append(FixReference(dimension.References[i+1], doc));
            }
            return referenceArray.Size < dimension.References.Size;
        }
        /// <summary>
        /// Grid and level references taken from an existing dimension are rebuilt from the element
        /// itself. Any other reference, including one whose element is not found, is returned
        /// unchanged.
        /// </summary>
        public static Reference FixReference(Reference reference, Document doc)
        {
            var firstelement = doc.GetElement(reference);
            switch (firstelement)
            {
                case Grid grid:
                    return new Reference(grid);
                case Level level:
                    return new Reference(level);
            }
            return reference;
        }

        /// <summary>
        /// Invoking an empty action at Render priority on the current dispatcher makes it first
        /// process queued work down to that priority, so the progress window repaints mid-loop.
        /// </summary>
        private static void FlushUi()
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }
     }
}
