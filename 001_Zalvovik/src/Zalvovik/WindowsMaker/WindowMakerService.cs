/*
 * Builds a Revit window family from detail curves drawn in an elevation or section view.
 * CreateFamily checks the options and the view, reads the selected detail curves of the active
 * view and projects them to 2D view coordinates. It then searches the graph of their endpoints for
 * closed loops, takes the loop with the largest area as the outer contour and treats every other
 * selected curve as a muntin axis. The contour is shifted so its bottom middle lands at the family
 * origin, mapped into the family's XZ plane and offset inward for the frame and glass edges.
 * Inside one transaction on a new family document, it cuts a wall opening and adds frame, glass
 * and muntin extrusions centred on Y=0, logging each step to a file written even on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Diagnostics;

namespace Zalvovik.WindowsMaker
{
    /// <summary>
    /// Holds the active UI document, document and view read once in the constructor; every
    /// projection in the class uses that view's origin and axes, so one instance serves one run
    /// against one view.
    /// </summary>
    internal sealed class WindowMakerService
    {
        /// <summary>
        /// Shared length tolerance in feet for joining endpoints, dropping short curves and
        /// snapping closures; 2 / 304.8 gives this value, so it is 2 mm in the units of MmToFeet.
        /// </summary>
        private const double PointToleranceFeet = 0.006561679790026247;
        /// <summary>
        /// Minimum absolute area, in square feet, for a loop to count as a real contour rather than
        /// a degenerate back-and-forth path.
        /// </summary>
        private const double AreaTolerance = 0.00000001;
        /// <summary>
        /// Caps the number of curves in one depth-first loop search path so the recursion over a
        /// large selection stays bounded.
        /// </summary>
        private const int MaxLoopSearchDepth = 96;

        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDocument;
        private readonly Document _document;
        private readonly View _view;
        private readonly Autodesk.Revit.ApplicationServices.Application _application;

        /// <summary>
        /// Fails fast when there is no open document, document or active view, so later methods can
        /// use these fields without null checks.
        /// </summary>
        public WindowMakerService(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDocument = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("Откройте документ Revit перед запуском команды.");
            _document = _uiDocument.Document ?? throw new InvalidOperationException("Не удалось получить активный документ Revit.");
            _view = _document.ActiveView ?? throw new InvalidOperationException("Не удалось получить активный вид Revit.");
            _application = uiApp.Application;
        }

        /// <summary>
        /// Accepts only elevation and section views, because the projection maps the view's right
        /// and up directions onto family X and Z.
        /// </summary>
        public void ValidateContext()
        {
            if (_view.ViewType != ViewType.Elevation && _view.ViewType != ViewType.Section)
            {
                throw new InvalidOperationException("Перейдите на фасад или разрез и выберите линии/кривые детализации, образующие окно.");
            }
        }

        /// <summary>
        /// Builds the expected template path from the common application data folder, the running
        /// Revit version number and a fixed Russian template name; the file is not checked here,
        /// ValidateOptions does that.
        /// </summary>
        public string GetDefaultTemplatePath()
        {
            Autodesk.Revit.ApplicationServices.Application application = _uiApp.Application;
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string candidatePath = Path.Combine(
                programData,
                "Autodesk",
                "RVT " + application.VersionNumber,
                "Family Templates",
                "Russian",
                "Метрическая система, окно.rft");

            return candidatePath;
        }

        /// <summary>
        /// Proposes a window.rfa file in the user's Documents folder; BuildUniqueOutputPath later
        /// moves it into its own timestamped subfolder.
        /// </summary>
        public string GetDefaultOutputPath()
        {
            string defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(defaultFolder, "window.rfa");
        }

        public void CreateFamily(WindowMakerOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Options and view are checked before any selection is read, so a bad template path or
            // wrong view fails before geometry work starts.
            ValidateOptions(options);
            ValidateContext();

            // All geometry is built from the host document before the family document exists, so
            // selection errors abort without creating or closing anything.
            IReadOnlyList<ViewCurve> selectedCurves = GetSelectedDetailCurves();
            WindowGeometry geometry = BuildWindowGeometry(selectedCurves, options);
            // The final path is inside a new, not yet existing folder, which is why its directory
            // is created just below.
            string outputPath = BuildUniqueOutputPath(options.OutputPath);
            string outputDirectory = Path.GetDirectoryName(outputPath);
            // The log file name is derived from the actual output file name, so each run's log
            // matches its own timestamped family.
            string logPath = PluginLog.CreateRunLogPath("WindowMaker_debug", Path.GetFileNameWithoutExtension(outputPath));
            StringBuilder log = new StringBuilder();
            Document familyDocument = null;

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // Log sections for the inputs and the three computed loops are written before the
            // family work, so they survive in the log even if family creation throws.
            AppendLogHeader(log, options, outputPath);
            LogSelectedCurves(log, selectedCurves);
            LogFamilyCoordinateAnchor(log, geometry);
            LogCurveLoop(log, "OuterLoop", geometry.OuterLoop);
            LogCurveLoop(log, "InnerLoop", geometry.InnerLoop);
            LogCurveLoop(log, "GlassLoop", geometry.GlassLoop);

            try
            {
                // NewFamilyDocument opens the template as a separate in-memory family document;
                // everything until SaveAs happens in that document, not in the project.
                familyDocument = _application.NewFamilyDocument(options.TemplatePath);
                LogFamilyState(familyDocument, log, "После создания документа семейства");

                // All family edits, including the deletes and openings done in CreateWindowSolids,
                // must run inside this single transaction; a throw inside leaves it uncommitted
                // and the using block disposes it.
                using (Transaction transaction = new Transaction(familyDocument, "Создание семейства окна"))
                {
                    transaction.Start();
                    CreateWindowSolids(familyDocument, geometry, log);
                    LogFamilyState(familyDocument, log, "Перед commit транзакции");
                    transaction.Commit();
                }

                LogFamilyState(familyDocument, log, "После commit транзакции");
                SaveAsOptions saveOptions = new SaveAsOptions
                {
                    OverwriteExistingFile = true
                };
                // Overwriting is allowed, though the target folder is new, so normally no file
                // exists there yet.
                familyDocument.SaveAs(outputPath, saveOptions);
                log.AppendLine("Семейство сохранено: " + outputPath);
            }
            catch (Exception ex)
            {
                // The exception text is appended and rethrown, so the caller still sees the
                // failure while the finally block writes it to the log.
                log.AppendLine("ИСКЛЮЧЕНИЕ:");
                log.AppendLine(ex.ToString());
                throw;
            }
            finally
            {
                // The family document is closed without saving here on success and on failure; on
                // success the file is already written by SaveAs, so only the in-memory copy is
                // discarded.
                if (familyDocument != null)
                {
                    familyDocument.Close(false);
                }

                // Writing the log in finally keeps the diagnostic trace for both successful and
                // failed runs.
                WriteDebugLog(logPath, log);
            }

            // Reached only when no exception was thrown, so the saved file exists when it is
            // opened and activated.
            if (options.OpenFamilyAfterCreation)
            {
                _uiApp.OpenAndActivateDocument(outputPath);
            }
        }

        /// <summary>
        /// Rejects a missing template file, an empty output path, non-positive widths or depths and
        /// empty material names; it returns nothing and throws on the first failed check.
        /// </summary>
        private static void ValidateOptions(WindowMakerOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.TemplatePath) || !File.Exists(options.TemplatePath))
            {
                throw new InvalidOperationException("Выберите существующий шаблон семейства окна.");
            }

            if (string.IsNullOrWhiteSpace(options.OutputPath))
            {
                throw new InvalidOperationException("Укажите путь сохранения семейства окна.");
            }

            if (options.FrameWidthMm <= 0)
            {
                throw new InvalidOperationException("Ширина рамы должна быть больше нуля.");
            }

            if (options.FrameDepthMm <= 0 || options.GlassDepthMm <= 0 || options.MuntinDepthMm <= 0)
            {
                throw new InvalidOperationException("Глубины профилей должны быть больше нуля.");
            }

            if (options.MuntinWidthMm <= 0)
            {
                throw new InvalidOperationException("Ширина импоста должна быть больше нуля.");
            }

            if (string.IsNullOrWhiteSpace(options.FrameMaterialName) || string.IsNullOrWhiteSpace(options.GlassMaterialName))
            {
                throw new InvalidOperationException("Укажите материалы рамы и стекла.");
            }
        }

        /// <summary>
        /// Collects curve elements owned by the active view from the current selection and wraps
        /// each as a ViewCurve; other element types and curves from other views are skipped
        /// silently.
        /// </summary>
        private IReadOnlyList<ViewCurve> GetSelectedDetailCurves()
        {
            ICollection<ElementId> selectedIds = _uiDocument.Selection.GetElementIds();
            if (selectedIds == null || selectedIds.Count == 0)
            {
                throw new InvalidOperationException("Выборка пуста. Выберите линии или кривые детализации на фасаде/разрезе.");
            }

            List<ViewCurve> result = new List<ViewCurve>();
            int index = 0;

            foreach (ElementId elementId in selectedIds)
            {
                // Non-curve elements in the selection are ignored rather than rejected, so mixed
                // selections still work.
                if (!(_document.GetElement(elementId) is CurveElement curveElement))
                {
                    continue;
                }

                // Only curves drawn in the active view are taken, which keeps all points on the
                // plane the view projection assumes.
                if (curveElement.OwnerViewId != _view.Id)
                {
                    continue;
                }

                Curve sourceCurve = curveElement.GeometryCurve;
                if (sourceCurve == null)
                {
                    continue;
                }

                // The index grows only for accepted curves, so indexes run 0..n-1 without gaps;
                // loop signatures and the outer-contour index set rely on them.
                ViewCurve viewCurve = TryCreateViewCurve(index, curveElement.Id, sourceCurve);
                if (viewCurve != null)
                {
                    result.Add(viewCurve);
                    index++;
                }
            }

            // Throws when the selection held elements but none of them yielded a usable curve.
            if (result.Count == 0)
            {
                throw new InvalidOperationException("В выборке нет подходящих кривых детализации текущего фасада или разреза.");
            }

            return result;
        }

        /// <summary>
        /// Projects the tessellated curve into view coordinates and records its ends; returns null
        /// when the points collapse to fewer than two distinct points.
        /// </summary>
        private ViewCurve TryCreateViewCurve(int index, ElementId elementId, Curve sourceCurve)
        {
            IList<XYZ> points = SafeTessellate(sourceCurve);
            List<ViewPoint> viewPoints = points
                .Select(ProjectToView)
                .ToList();

            // After deduplication the last point is snapped exactly onto the first when they are
            // within tolerance, which makes the closure test below exact.
            viewPoints = RemoveNearDuplicateViewPoints(viewPoints, PointToleranceFeet);
            if (viewPoints.Count < 2)
            {
                return null;
            }

            ViewPoint start = viewPoints.First();
            ViewPoint end = viewPoints.Last();
            // At least three points are required, so a straight line whose ends coincide is never
            // marked closed; for a full circle the last tessellated point equals the first and
            // IsClosed is true.
            bool isClosed = viewPoints.Count > 2 && start.DistanceTo(end) <= PointToleranceFeet;

            return new ViewCurve(index, elementId, sourceCurve, viewPoints, start, end, isClosed);
        }

        /// <summary>
        /// Turns the selected view curves into family-space loops and muntin profiles, with all
        /// lengths converted from millimetres to feet.
        /// </summary>
        private WindowGeometry BuildWindowGeometry(IReadOnlyList<ViewCurve> selectedCurves, WindowMakerOptions options)
        {
            if (selectedCurves.Count < 1)
            {
                throw new InvalidOperationException("Выберите замкнутый внешний контур окна и, при необходимости, внутренние импосты.");
            }

            // The largest-area loop found among the selected curves becomes the outer contour; its
            // curves are excluded from the muntin set below.
            IReadOnlyList<OrientedViewCurve> contour = FindOuterContour(selectedCurves);
            HashSet<int> outerCurveIndexes = new HashSet<int>(contour.Select(curve => curve.Curve.Index));
            // Extents come from the tessellated view points of the contour, which
            // GetOrientedViewPoints yields without duplicating shared endpoints.
            List<ViewPoint> contourPoints = contour.SelectMany(GetOrientedViewPoints).ToList();
            double minX = contourPoints.Min(point => point.X);
            double maxX = contourPoints.Max(point => point.X);
            double minY = contourPoints.Min(point => point.Y);

            // Нижняя середина внешнего контура становится точкой вставки
            // семейства XYZ=(0; 0; 0): ось окна совпадает с центром проема,
            // а нижняя грань рамы опирается на низ проема.
            double familyOriginX = (minX + maxX) * 0.5;
            double familyOriginY = minY;
            // Each view point (x, y) maps to family (x - originX, 0, y - originY); for minX = 1,
            // maxX = 5, minY = 2 the origin is (3, 2) and the contour spans X from -2 to 2
            // starting at Z = 0.
            CurveLoop outerLoop = BuildCurveLoop(contour, familyOriginX, familyOriginY);
            // The rebuilt loop may use exact lines and arcs plus gap-closing lines, so its extent
            // can differ from the tessellated view points; if the rebuilt loop spans -2.01..1.99
            // the centre is -0.01, the origin becomes 2.99 and the loop is rebuilt to span -2..2.
            double outerCenterX = GetCurveLoopCenterX(outerLoop);
            if (Math.Abs(outerCenterX) > PointToleranceFeet)
            {
                familyOriginX += outerCenterX;
                outerLoop = BuildCurveLoop(contour, familyOriginX, familyOriginY);
            }

            // The outer area is the reference for CreateInnerLoop, which keeps only offset loops
            // smaller than this value.
            double outerArea = Math.Abs(CurveLoopArea(outerLoop));
            // Conversion divides by 304.8, so a 60 mm frame width becomes about 0.19685 ft.
            double frameWidth = MmToFeet(options.FrameWidthMm);
            double muntinWidth = MmToFeet(options.MuntinWidthMm);
            double frameDepth = MmToFeet(options.FrameDepthMm);
            double glassDepth = MmToFeet(options.GlassDepthMm);
            double muntinDepth = MmToFeet(options.MuntinDepthMm);

            // The inner frame edge is the outer loop offset by the full frame width; for a 1000 x
            // 1500 mm contour and a 60 mm frame it is 880 x 1380 mm.
            CurveLoop innerLoop = CreateInnerLoop(outerLoop, frameWidth, outerArea);
            // Glass edges sit half a frame width inside the outer contour, so the glass ends in
            // the middle of the frame profile; with a 60 mm frame they are 30 mm in from the
            // outside.
            double glassOffset = frameWidth * 0.5;
            CurveLoop glassLoop = CreateInnerLoop(outerLoop, glassOffset, outerArea);
            List<CurveArrArray> muntinProfiles = new List<CurveArrArray>();

            // Every selected curve not used by the outer contour is treated as a muntin axis,
            // including any closed curves that lost to the larger loop.
            foreach (ViewCurve curve in selectedCurves.Where(curve => !outerCurveIndexes.Contains(curve.Index)))
            {
                // Muntin curves are projected in their own direction; orientation does not matter
                // for a band built by offsetting to both sides.
                foreach (Curve familyCurve in CreateFamilyCurves(curve.SourceCurve, false, familyOriginX, familyOriginY))
                {
                    // Projected pieces at or below the point tolerance are skipped, since a band
                    // cannot be built along them.
                    if (familyCurve.Length <= PointToleranceFeet)
                    {
                        continue;
                    }

                    // One muntin curve may yield several profiles when the offset outline fails
                    // and CreateMuntinProfiles falls back to one rectangle per tessellated
                    // segment.
                    muntinProfiles.AddRange(CreateMuntinProfiles(familyCurve, muntinWidth));
                }
            }

            // OuterWidth is taken from the tessellated view extents before the centring correction
            // and is written to the log by LogFamilyCoordinateAnchor.
            WindowGeometry result = new WindowGeometry(
                outerLoop,
                innerLoop,
                glassLoop,
                muntinProfiles,
                familyOriginX,
                familyOriginY,
                maxX - minX,
                frameDepth,
                glassDepth,
                muntinDepth,
                options.FrameMaterialName,
                options.GlassMaterialName);

            return result;
        }

        /// <summary>
        /// Chooses the candidate loop with the largest absolute shoelace area in view coordinates,
        /// so the enclosing contour wins over the smaller loops formed by muntins and frame lines.
        /// </summary>
        private IReadOnlyList<OrientedViewCurve> FindOuterContour(IReadOnlyList<ViewCurve> curves)
        {
            List<List<OrientedViewCurve>> loopCandidates = BuildLoopCandidates(curves);
            if (loopCandidates.Count == 0)
            {
                throw new InvalidOperationException("По выбранным кривым не удалось найти замкнутый внешний контур окна.");
            }

            // Absolute values are compared because a loop's signed area depends on the direction
            // in which it was walked.
            List<OrientedViewCurve> contour = loopCandidates
                .OrderByDescending(loop => Math.Abs(GetLoopArea(loop)))
                .First();

            // Needed for closed single curves, which BuildLoopCandidates adds without the area
            // check applied to searched loops.
            if (Math.Abs(GetLoopArea(contour)) <= AreaTolerance)
            {
                throw new InvalidOperationException("Внешний контур окна имеет слишком малую площадь.");
            }

            return contour;
        }

        /// <summary>
        /// Produces candidate loops: each closed curve alone, plus every cycle of open curves found
        /// by walking shared endpoints.
        /// </summary>
        private List<List<OrientedViewCurve>> BuildLoopCandidates(IReadOnlyList<ViewCurve> curves)
        {
            List<List<OrientedViewCurve>> loops = new List<List<OrientedViewCurve>>();

            // A closed curve such as a circle or closed spline is a complete loop by itself, with
            // no search needed.
            foreach (ViewCurve curve in curves.Where(curve => curve.IsClosed))
            {
                loops.Add(new List<OrientedViewCurve> { new OrientedViewCurve(curve, false) });
            }

            // Closed curves are kept out of the endpoint graph, since their start and end share
            // one key and would join any loop passing through that point.
            List<ViewCurve> openCurves = curves.Where(curve => !curve.IsClosed).ToList();
            if (openCurves.Count == 0)
            {
                return loops;
            }

            // The graph is keyed by PointKey grid cells, so endpoints within rounding of each
            // other meet at one node.
            Dictionary<PointKey, List<EdgeEnd>> adjacency = BuildAdjacency(openCurves);
            // One signature set shared by all searches drops a loop already found from another
            // seed curve or in the other direction.
            HashSet<string> loopSignatures = new HashSet<string>(StringComparer.Ordinal);

            foreach (ViewCurve curve in openCurves)
            {
                // Each open curve seeds two searches, one walked start to end and one end to
                // start, with the seed already marked used so it is not taken again from its far
                // end.
                SearchLoops(
                    PointKey.From(curve.Start),
                    PointKey.From(curve.End),
                    new List<OrientedViewCurve> { new OrientedViewCurve(curve, false) },
                    new HashSet<int> { curve.Index },
                    adjacency,
                    loops,
                    loopSignatures);

                SearchLoops(
                    PointKey.From(curve.End),
                    PointKey.From(curve.Start),
                    new List<OrientedViewCurve> { new OrientedViewCurve(curve, true) },
                    new HashSet<int> { curve.Index },
                    adjacency,
                    loops,
                    loopSignatures);
            }

            return loops;
        }

        /// <summary>
        /// Depth-first search that extends the path from currentKey and records a loop whenever a
        /// curve leads back to startKey; path and used-set copies are made per branch, so sibling
        /// branches never see each other's curves.
        /// </summary>
        private void SearchLoops(
            PointKey startKey,
            PointKey currentKey,
            List<OrientedViewCurve> path,
            HashSet<int> usedCurveIndexes,
            Dictionary<PointKey, List<EdgeEnd>> adjacency,
            List<List<OrientedViewCurve>> loops,
            HashSet<string> loopSignatures)
        {
            // The cap is checked on entry, so a path may reach MaxLoopSearchDepth + 1 curves
            // before the branch stops; the search can be exponential in dense graphs, so this
            // bounds the work.
            if (path.Count > MaxLoopSearchDepth)
            {
                return;
            }

            // A node with no recorded curve ends is a dead end; this cannot happen for keys that
            // come from graph curves, but it guards the first lookup.
            if (!adjacency.TryGetValue(currentKey, out List<EdgeEnd> edgeEnds))
            {
                return;
            }

            foreach (EdgeEnd edgeEnd in edgeEnds)
            {
                // A curve appears in the path at most once, which also stops the walk from going
                // back along the curve it arrived by.
                if (usedCurveIndexes.Contains(edgeEnd.Curve.Index))
                {
                    continue;
                }

                // The curve is walked away from currentKey: if currentKey is its start it keeps
                // its direction, otherwise it is reversed so its EndKey is the far endpoint.
                OrientedViewCurve oriented = edgeEnd.ToOrientedCurve(currentKey);
                PointKey nextKey = oriented.EndKey;
                List<OrientedViewCurve> nextPath = new List<OrientedViewCurve>(path) { oriented };

                // Reaching the start closes a loop; the branch stops here even when the signature
                // is a duplicate, so the loop is not extended further.
                if (nextKey.Equals(startKey))
                {
                    string signature = CreateLoopSignature(nextPath);
                    // The signature is added before the area check, so a set of curves with
                    // near-zero area is marked seen and never tested again.
                    if (loopSignatures.Add(signature) && Math.Abs(GetLoopArea(nextPath)) > AreaTolerance)
                    {
                        loops.Add(nextPath);
                    }

                    continue;
                }

                // A copied used-set lets other branches at this node reuse this curve in different
                // loops.
                HashSet<int> nextUsedCurveIndexes = new HashSet<int>(usedCurveIndexes) { edgeEnd.Curve.Index };
                SearchLoops(startKey, nextKey, nextPath, nextUsedCurveIndexes, adjacency, loops, loopSignatures);
            }
        }

        /// <summary>
        /// Registers each open curve at both of its endpoint keys, so the search can leave a node
        /// along any curve touching it in either direction.
        /// </summary>
        private static Dictionary<PointKey, List<EdgeEnd>> BuildAdjacency(IEnumerable<ViewCurve> curves)
        {
            Dictionary<PointKey, List<EdgeEnd>> adjacency = new Dictionary<PointKey, List<EdgeEnd>>();

            foreach (ViewCurve curve in curves)
            {
                AddEdgeEnd(adjacency, PointKey.From(curve.Start), curve);
                AddEdgeEnd(adjacency, PointKey.From(curve.End), curve);
            }

            return adjacency;
        }

        /// <summary>
        /// Creates the list for a key on first use; a curve whose two ends fall into one key is
        /// added twice to that key's list.
        /// </summary>
        private static void AddEdgeEnd(Dictionary<PointKey, List<EdgeEnd>> adjacency, PointKey key, ViewCurve curve)
        {
            if (!adjacency.TryGetValue(key, out List<EdgeEnd> edgeEnds))
            {
                edgeEnds = new List<EdgeEnd>();
                adjacency.Add(key, edgeEnds);
            }

            edgeEnds.Add(new EdgeEnd(curve));
        }

        /// <summary>
        /// Sorted curve indexes joined by '-', so the same set of curves gives one signature
        /// regardless of order or direction; curves 3, 0 and 2 give "0-2-3".
        /// </summary>
        private static string CreateLoopSignature(IEnumerable<OrientedViewCurve> loop)
        {
            return string.Join("-", loop.Select(item => item.Curve.Index).OrderBy(index => index));
        }

        /// <summary>
        /// Converts the oriented contour curves into one family-space CurveLoop, joining small gaps
        /// and bridging larger ones before Revit validates the loop.
        /// </summary>
        private CurveLoop BuildCurveLoop(
            IReadOnlyList<OrientedViewCurve> contour,
            double familyOriginX,
            double familyOriginY)
        {
            List<Curve> familyCurves = new List<Curve>();

            foreach (OrientedViewCurve oriented in contour)
            {
                // Reversed curves are projected with swapped endpoints so consecutive pieces
                // follow one direction around the contour.
                familyCurves.AddRange(CreateFamilyCurves(
                    oriented.Curve.SourceCurve,
                    oriented.Reversed,
                    familyOriginX,
                    familyOriginY));
            }

            // Normalization snaps ends within tolerance, inserts lines across larger gaps and
            // closes the chain, which CurveLoop.Create needs because it rejects gaps.
            familyCurves = NormalizeCurveChainPreservingCurves(familyCurves);

            // A closed planar loop needs at least three segments; for example, two arcs forming a
            // circle would fail here.
            if (familyCurves.Count < 3)
            {
                throw new InvalidOperationException("Контур окна после нормализации содержит меньше трех сегментов.");
            }

            EnsureClosed(familyCurves);

            // Revit rejects self-intersecting or disconnected chains; its message is wrapped so
            // the user sees why the contour failed.
            try
            {
                return CurveLoop.Create(familyCurves);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Не удалось создать замкнутый контур окна из выбранных кривых: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Keeps lines and arcs as real curves while making each curve start exactly where the
        /// previous one ends, and the last end exactly at the first start.
        /// </summary>
        private List<Curve> NormalizeCurveChainPreservingCurves(IEnumerable<Curve> sourceCurves)
        {
            // Short pieces are removed first so their endpoints do not count as joints.
            List<Curve> normalized = sourceCurves
                .Where(curve => curve != null && curve.Length > PointToleranceFeet)
                .ToList();

            if (normalized.Count == 0)
            {
                return normalized;
            }

            // Each step compares the end of curve i-1 with the start of curve i; a close pair is
            // snapped by rebuilding curve i, a distant pair gets a bridging line.
            for (int i = 1; i < normalized.Count; i++)
            {
                XYZ previousEnd = normalized[i - 1].GetEndPoint(1);
                XYZ currentStart = normalized[i].GetEndPoint(0);
                // Rebuilding the current curve with the previous end point makes the joint
                // bit-identical, which is stricter than within tolerance.
                if (previousEnd.DistanceTo(currentStart) <= PointToleranceFeet)
                {
                    normalized[i] = RecreateCurveWithEndpoints(
                        normalized[i],
                        previousEnd,
                        normalized[i].GetEndPoint(1));
                }
                else
                {
                    // The bridge goes in at i and the original curve moves to i+1; the extra
                    // increment skips past it because the bridge already ends exactly at that
                    // curve's start.
                    normalized.Insert(i, Line.CreateBound(previousEnd, currentStart));
                    i++;
                }
            }

            XYZ first = normalized.First().GetEndPoint(0);
            XYZ last = normalized.Last().GetEndPoint(1);
            // A near-closed chain is closed by moving the last curve's end onto the first start;
            // an open chain gets a closing line instead.
            if (first.DistanceTo(last) <= PointToleranceFeet)
            {
                normalized[normalized.Count - 1] = RecreateCurveWithEndpoints(
                    normalized.Last(),
                    normalized.Last().GetEndPoint(0),
                    first);
            }
            else
            {
                normalized.Add(Line.CreateBound(last, first));
            }

            // Rebuilt curves can be null or shorter than the tolerance after snapping, so the list
            // is filtered again before returning.
            return normalized
                .Where(curve => curve != null && curve.Length > PointToleranceFeet)
                .ToList();
        }

        /// <summary>
        /// Rebuilds a line or an arc between new endpoints; arcs keep passing through their old
        /// parameter midpoint, and every other curve type is replaced by a straight line.
        /// </summary>
        private static Curve RecreateCurveWithEndpoints(Curve curve, XYZ start, XYZ end)
        {
            // Returns null when the new endpoints coincide; callers filter nulls out.
            if (start.DistanceTo(end) <= PointToleranceFeet)
            {
                return null;
            }

            if (curve is Line)
            {
                return Line.CreateBound(start, end);
            }

            if (curve is Arc arc)
            {
                // Evaluate with normalized parameter 0.5 takes the midpoint of the arc's parameter
                // range as the third point for the new arc.
                XYZ middle = arc.Evaluate(0.5, true);
                if (!AreCollinear(start, middle, end))
                {
                    try
                    {
                        return Arc.Create(start, end, middle);
                    }
                    catch
                    {
                        // Если дуга стала слишком маленькой после стыковки endpoint-ов,
                        // соединяющий отрезок сохраняет контур замкнутым.
                    }
                }
            }

            // Reached for a non-line, non-arc curve, for an arc whose three points are collinear,
            // or when Arc.Create throws.
            return Line.CreateBound(start, end);
        }

        /// <summary>
        /// Polygonal form of the chain: all curves are tessellated into one point list, straight
        /// runs are merged and the result is rebuilt as lines and closed.
        /// </summary>
        private List<Curve> NormalizeCurveChain(IEnumerable<Curve> sourceCurves)
        {
            List<XYZ> points = new List<XYZ>();

            foreach (Curve curve in sourceCurves)
            {
                IList<XYZ> tessellated = SafeTessellate(curve);
                foreach (XYZ point in tessellated)
                {
                    AddPointIfDifferent(points, point, PointToleranceFeet);
                }
            }

            // The closing point is dropped so the collinear pass, which wraps around cyclically,
            // does not see a zero-length edge at the seam.
            RemoveClosingDuplicate(points);
            points = RemoveRedundantCollinearPoints(points);
            List<Curve> segments = BuildLineSegments(points);
            if (segments.Count > 0)
            {
                XYZ first = segments.First().GetEndPoint(0);
                XYZ last = segments.Last().GetEndPoint(1);
                // Closes the polyline with a line from the last point back to the first when they
                // are farther apart than the tolerance.
                if (first.DistanceTo(last) > PointToleranceFeet)
                {
                    segments.Add(Line.CreateBound(last, first));
                }
            }

            return segments;
        }

        /// <summary>
        /// Treats the points as a closed ring and removes points that lie on zero-length edges or
        /// on a straight continuation; returns the input list itself when it has fewer than three
        /// points.
        /// </summary>
        private static List<XYZ> RemoveRedundantCollinearPoints(List<XYZ> sourcePoints)
        {
            if (sourcePoints.Count < 3)
            {
                return sourcePoints;
            }

            List<XYZ> points = new List<XYZ>(sourcePoints);
            bool removedPoint;

            // After each removal the scan restarts from index 0, because removing a point changes
            // the neighbours of the points around it.
            do
            {
                removedPoint = false;

                for (int i = 0; i < points.Count; i++)
                {
                    // Indexes wrap around, so the first point's previous neighbour is the last
                    // point and the last point's next neighbour is the first.
                    XYZ previous = points[(i - 1 + points.Count) % points.Count];
                    XYZ current = points[i];
                    XYZ next = points[(i + 1) % points.Count];

                    XYZ firstDirection = current - previous;
                    XYZ secondDirection = next - current;

                    // Удаляем только точки, лежащие строго на одной прямой.
                    // Точки перегиба маленькой дуги/полилинии не трогаем.
                    if (firstDirection.GetLength() <= PointToleranceFeet ||
                        secondDirection.GetLength() <= PointToleranceFeet)
                    {
                        points.RemoveAt(i);
                        removedPoint = true;
                        break;
                    }

                    // Both tests are needed: a collinear point where the path turns back
                    // (directions opposite) is a real corner and is kept.
                    if (AreCollinear(previous, current, next) && AreSameDirection(firstDirection, secondDirection))
                    {
                        points.RemoveAt(i);
                        removedPoint = true;
                        break;
                    }
                }
            }
            while (removedPoint && points.Count >= 3);

            return points;
        }

        /// <summary>
        /// Tests whether middle lies on the line through first and last: zero-length legs count as
        /// collinear, otherwise the cross product of the legs is compared with the tolerance scaled
        /// by the longer leg.
        /// </summary>
        private static bool AreCollinear(XYZ first, XYZ middle, XYZ last)
        {
            XYZ firstDirection = middle - first;
            XYZ secondDirection = last - middle;

            if (firstDirection.GetLength() <= PointToleranceFeet ||
                secondDirection.GetLength() <= PointToleranceFeet)
            {
                return true;
            }

            // |a x b| = |a||b|sin(angle), so the test roughly bounds the shorter leg times
            // sin(angle) by the tolerance; with legs of 1 ft and a cross product of 0.005 the
            // points count as collinear.
            return firstDirection
                .CrossProduct(secondDirection)
                .GetLength() <= PointToleranceFeet * Math.Max(firstDirection.GetLength(), secondDirection.GetLength());
        }

        /// <summary>
        /// Both vectors are normalized, so a dot product above 0.999 means they differ by less than
        /// about 2.56 degrees; callers never pass zero-length vectors because they test lengths
        /// first.
        /// </summary>
        private static bool AreSameDirection(XYZ firstDirection, XYZ secondDirection)
        {
            return firstDirection.Normalize().DotProduct(secondDirection.Normalize()) > 0.999;
        }

        /// <summary>
        /// Makes lines between consecutive points and skips pairs closer than the tolerance; it
        /// does not add a segment from the last point back to the first.
        /// </summary>
        private static List<Curve> BuildLineSegments(IReadOnlyList<XYZ> points)
        {
            List<Curve> curves = new List<Curve>();

            for (int i = 0; i < points.Count - 1; i++)
            {
                XYZ start = points[i];
                XYZ end = points[i + 1];
                if (start.DistanceTo(end) > PointToleranceFeet)
                {
                    curves.Add(Line.CreateBound(start, end));
                }
            }

            return curves;
        }

        /// <summary>
        /// Appends a closing line when the first start and last end are farther apart than the
        /// tolerance; an empty list is left empty.
        /// </summary>
        private static void EnsureClosed(List<Curve> curves)
        {
            if (curves.Count == 0)
            {
                return;
            }

            XYZ start = curves.First().GetEndPoint(0);
            XYZ end = curves.Last().GetEndPoint(1);
            if (start.DistanceTo(end) <= PointToleranceFeet)
            {
                return;
            }

            curves.Add(Line.CreateBound(end, start));
        }

        /// <summary>
        /// Maps one host curve into the family XZ plane: lines stay lines, arcs are rebuilt through
        /// three projected points, and any other curve type becomes a chain of lines from its
        /// tessellation.
        /// </summary>
        private IEnumerable<Curve> CreateFamilyCurves(
            Curve sourceCurve,
            bool reversed,
            double familyOriginX,
            double familyOriginY)
        {
            // A line whose projected ends coincide, for example one seen end-on, yields an empty
            // list rather than a zero-length curve.
            if (sourceCurve is Line line)
            {
                XYZ start = ProjectToFamily(line.GetEndPoint(reversed ? 1 : 0), familyOriginX, familyOriginY);
                XYZ end = ProjectToFamily(line.GetEndPoint(reversed ? 0 : 1), familyOriginX, familyOriginY);
                if (start.DistanceTo(end) <= PointToleranceFeet)
                {
                    return new List<Curve>();
                }

                return new List<Curve> { Line.CreateBound(start, end) };
            }

            // Arcs go through CreateProjectedArc; a null result, as for a full circle, falls
            // through to tessellation.
            if (sourceCurve is Arc arc)
            {
                Curve projectedArc = CreateProjectedArc(arc, reversed, familyOriginX, familyOriginY);
                if (projectedArc != null)
                {
                    return new List<Curve> { projectedArc };
                }
            }

            return CreateTessellatedFamilyCurves(sourceCurve, reversed, familyOriginX, familyOriginY);
        }

        /// <summary>
        /// Projects an arc's start, end and parameter midpoint into family space and fits an arc
        /// through them; returns null when the ends coincide.
        /// </summary>
        private Curve CreateProjectedArc(Arc arc, bool reversed, double familyOriginX, double familyOriginY)
        {
            XYZ start = ProjectToFamily(arc.GetEndPoint(reversed ? 1 : 0), familyOriginX, familyOriginY);
            XYZ end = ProjectToFamily(arc.GetEndPoint(reversed ? 0 : 1), familyOriginX, familyOriginY);
            XYZ middle = ProjectToFamily(arc.Evaluate(0.5, true), familyOriginX, familyOriginY);

            // A full circle has identical ends, so a three-point arc is undefined; null sends the
            // caller to tessellation.
            if (start.DistanceTo(end) <= PointToleranceFeet)
            {
                return null;
            }

            // An arc whose plane is seen edge-on in the view projects to a straight line, so a
            // line is returned.
            if (AreCollinear(start, middle, end))
            {
                return Line.CreateBound(start, end);
            }

            try
            {
                return Arc.Create(start, end, middle);
            }
            catch
            {
                return Line.CreateBound(start, end);
            }
        }

        /// <summary>
        /// Tessellates the host curve, projects every point to family space, orders it in the
        /// walking direction and joins the points with lines.
        /// </summary>
        private List<Curve> CreateTessellatedFamilyCurves(
            Curve sourceCurve,
            bool reversed,
            double familyOriginX,
            double familyOriginY)
        {
            List<XYZ> points = SafeTessellate(sourceCurve)
                .Select(point => ProjectToFamily(point, familyOriginX, familyOriginY))
                .ToList();

            // Reversal is applied after projection, so the polyline runs from the curve's end to
            // its start.
            if (reversed)
            {
                points.Reverse();
            }

            // Consecutive duplicates are removed and a closing duplicate dropped, so a closed
            // curve yields an open polyline; in a contour the chain normalization later adds the
            // line back to the start.
            points = RemoveNearDuplicatePoints(points, PointToleranceFeet);
            return BuildLineSegments(points);
        }

        /// <summary>
        /// Offsets the outer loop both ways and keeps the largest result whose area is below the
        /// outer area, which gives the inward offset without needing the loop's winding.
        /// </summary>
        private CurveLoop CreateInnerLoop(CurveLoop outerLoop, double offset, double outerArea)
        {
            if (offset <= PointToleranceFeet)
            {
                throw new InvalidOperationException("Смещение внутреннего контура рамы слишком мало.");
            }

            // The side CreateViaOffset moves toward for a positive distance depends on loop
            // direction relative to the normal, so both signs are tried; a failed offset, for
            // example a frame too wide for a narrow contour, becomes null.
            CurveLoop first = TryOffsetCurveLoop(outerLoop, offset);
            CurveLoop second = TryOffsetCurveLoop(outerLoop, -offset);
            List<CurveLoop> loops = new List<CurveLoop>();
            if (first != null)
            {
                loops.Add(first);
            }

            if (second != null)
            {
                loops.Add(second);
            }

            // The outward offset is larger than the outer loop and is filtered out; among the
            // remaining loops the largest is chosen.
            CurveLoop loop = loops
                .Where(candidate => Math.Abs(CurveLoopArea(candidate)) < outerArea)
                .OrderByDescending(candidate => Math.Abs(CurveLoopArea(candidate)))
                .FirstOrDefault();

            if (loop == null)
            {
                throw new InvalidOperationException(
                    "Не удалось построить внутренний контур рамы. Проверьте ширину рамы и внешний контур окна.");
            }

            return loop;
        }

        /// <summary>
        /// Offsets within the family XZ plane using +Y as the normal; any Revit exception becomes
        /// null so the caller can try the other sign.
        /// </summary>
        private static CurveLoop TryOffsetCurveLoop(CurveLoop loop, double offset)
        {
            try
            {
                return CurveLoop.CreateViaOffset(loop, offset, XYZ.BasisY);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds extrusion profiles for one muntin axis: one offset outline when possible,
        /// otherwise one rectangle per tessellated segment.
        /// </summary>
        private List<CurveArrArray> CreateMuntinProfiles(Curve familyCurve, double width)
        {
            List<CurveArrArray> profiles = new List<CurveArrArray>();

            if (TryCreateOffsetMuntinProfile(familyCurve, width, out CurveArrArray offsetProfile))
            {
                // Ось импоста смещается в обе стороны в плоскости XZ и
                // замыкается торцами, поэтому профиль повторяет и прямой,
                // и кривой сегмент одним контуром.
                profiles.Add(offsetProfile);
                return profiles;
            }

            // Fallback for curves that CreateOffset cannot handle; a curved axis becomes straight
            // rectangles that overlap or leave gaps at the bends.
            IList<XYZ> tessellated = SafeTessellate(familyCurve);
            for (int i = 0; i < tessellated.Count - 1; i++)
            {
                XYZ start = tessellated[i];
                XYZ end = tessellated[i + 1];
                if (start.DistanceTo(end) <= PointToleranceFeet)
                {
                    continue;
                }

                profiles.Add(CreateStraightMuntinProfile(start, end, width));
            }

            return profiles;
        }

        /// <summary>
        /// Offsets the axis by half the width to each side and closes the two offsets with straight
        /// end caps into one outline; returns false on any exception or when either offset
        /// collapses.
        /// </summary>
        private static bool TryCreateOffsetMuntinProfile(
            Curve familyCurve,
            double width,
            out CurveArrArray profile)
        {
            profile = null;

            try
            {
                double halfWidth = width * 0.5;
                // With normal BasisY the offsets stay in the XZ plane, matching the family sketch
                // plane built in CreateWindowSolids.
                Curve outer = familyCurve.CreateOffset(halfWidth, XYZ.BasisY);
                Curve inner = familyCurve.CreateOffset(-halfWidth, XYZ.BasisY);
                XYZ outerStart = outer.GetEndPoint(0);
                XYZ outerEnd = outer.GetEndPoint(1);
                XYZ innerStart = inner.GetEndPoint(0);
                XYZ innerEnd = inner.GetEndPoint(1);

                // An offset curve whose endpoints coincide cannot form a side of the band.
                if (outerStart.DistanceTo(outerEnd) <= PointToleranceFeet ||
                    innerStart.DistanceTo(innerEnd) <= PointToleranceFeet)
                {
                    return false;
                }

                // Order outer, end cap, reversed inner, start cap gives one continuous closed
                // outline: outer start to outer end, across to inner end, back along inner to
                // inner start, and across to outer start.
                CurveArray outline = new CurveArray();
                outline.Append(outer);
                outline.Append(Line.CreateBound(outerEnd, innerEnd));
                outline.Append(inner.CreateReversed());
                outline.Append(Line.CreateBound(innerStart, outerStart));
                profile = new CurveArrArray();
                profile.Append(outline);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a rectangle of the given width centred on the straight segment from start to end
        /// in the XZ plane.
        /// </summary>
        private static CurveArrArray CreateStraightMuntinProfile(XYZ start, XYZ end, double width)
        {
            XYZ direction = (end - start).Normalize();
            // Direction x BasisY is perpendicular to the segment inside the XZ plane; for a
            // segment along +X, (1,0,0) x (0,1,0) = (0,0,1), so the rectangle sides are offset up
            // and down in Z.
            XYZ normal = direction.CrossProduct(XYZ.BasisY).Normalize();
            XYZ offset = normal * (width * 0.5);

            CurveArray curveArray = new CurveArray();
            curveArray.Append(Line.CreateBound(start + offset, end + offset));
            curveArray.Append(Line.CreateBound(end + offset, end - offset));
            curveArray.Append(Line.CreateBound(end - offset, start - offset));
            curveArray.Append(Line.CreateBound(start - offset, start + offset));

            CurveArrArray result = new CurveArrArray();
            result.Append(curveArray);
            return result;
        }

        /// <summary>
        /// Runs inside the caller's open transaction: it replaces the template's openings with one
        /// cut to the contour, then adds the frame, glass and muntin extrusions with their
        /// materials and subcategories.
        /// </summary>
        private void CreateWindowSolids(Document familyDocument, WindowGeometry geometry, StringBuilder log)
        {
            Autodesk.Revit.Creation.FamilyItemFactory factory = familyDocument.FamilyCreate;
            // Requires the template to contain a level; the one with elevation nearest zero is
            // selected, and its absence stops the run.
            Level level = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(item => Math.Abs(item.Elevation))
                .FirstOrDefault();

            if (level == null)
            {
                throw new InvalidOperationException("В шаблоне семейства не найден уровень.");
            }

            // Existing Opening and GenericForm elements are deleted first, so the new opening and
            // extrusions do not mix with geometry from the template.
            DeleteExistingOpeningGeometry(familyDocument);
            LogFamilyState(familyDocument, log, "После удаления старых Opening/GenericForm");

            // Three attempts in order: the exact contour with arcs, its tessellated polyline, then
            // the bounding rectangle; each later attempt runs only when the earlier one produced
            // no new Opening.
            CurveArray openingProfile = ToCurveArray(geometry.OuterLoop);
            LogCurveArray(log, "Opening exact profile", openingProfile);
            bool profileOpeningCreated = TryCreateProfileOpening(familyDocument, factory, openingProfile, log);
            if (!profileOpeningCreated)
            {
                log.AppendLine("Профильный Opening по исходным кривым не создан. Пробую проверенную ломаную аппроксимацию.");
                CurveArray linearOpeningProfile = ToLinearCurveArray(geometry.OuterLoop);
                LogCurveArray(log, "Opening linear fallback profile", linearOpeningProfile);
                if (!TryCreateProfileOpening(familyDocument, factory, linearOpeningProfile, log))
                {
                    log.AppendLine("Ломаный профиль Opening не создан. Пробую резервный прямоугольный Opening по габаритам контура.");
                    TryCreateRectangularWallOpening(familyDocument, factory, geometry.OuterLoop, log);
                }
            }

            LogFamilyState(familyDocument, log, "После попыток создания Opening");

            // The sketch plane is the family XZ plane through the origin, the plane in which all
            // loops and muntin profiles were built.
            SketchPlane sketchPlane = SketchPlane.Create(
                familyDocument,
                Plane.CreateByNormalAndOrigin(XYZ.BasisY, XYZ.Zero));

            // Frame and muntins share the frame material, and glass gets its own; both are created
            // in the family when no material of that name exists.
            ElementId frameMaterialId = GetOrCreateMaterialId(familyDocument, geometry.FrameMaterialName, true, log);
            ElementId glassMaterialId = GetOrCreateMaterialId(familyDocument, geometry.GlassMaterialName, false, log);

            // Two loops in one profile make a solid with a hole: the outer contour minus the inner
            // frame edge is the frame ring.
            CurveArrArray frameProfile = new CurveArrArray();
            frameProfile.Append(ToCurveArray(geometry.OuterLoop));
            frameProfile.Append(ToCurveArray(geometry.InnerLoop));

            // The first argument makes a solid rather than a void; the given depth is reset to a
            // symmetric range by CenterExtrusion next.
            Extrusion frameExtrusion = factory.NewExtrusion(true, frameProfile, sketchPlane, geometry.FrameDepth);
            // For a 70 mm frame the extrusion then runs from -35 to +35 mm in Y, so frame, glass
            // and muntins are all centred on the plane Y=0.
            CenterExtrusion(frameExtrusion, geometry.FrameDepth);
            Category frameCategory = GetOrCreateSubcategory(familyDocument, "Рама");
            frameExtrusion.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY)?.Set(frameCategory.Id);
            AssignMaterial(frameExtrusion, frameMaterialId, "рама", log);

            CurveArrArray glassProfile = new CurveArrArray();
            glassProfile.Append(ToCurveArray(geometry.GlassLoop));

            Extrusion glassExtrusion = factory.NewExtrusion(true, glassProfile, sketchPlane, geometry.GlassDepth);
            CenterExtrusion(glassExtrusion, geometry.GlassDepth);
            Category glassCategory = GetOrCreateSubcategory(familyDocument, "Стекло");
            glassExtrusion.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY)?.Set(glassCategory.Id);
            AssignMaterial(glassExtrusion, glassMaterialId, "стекло", log);

            // Each muntin profile becomes its own extrusion with the muntin depth; the subcategory
            // is looked up per profile and is created only on the first pass.
            foreach (CurveArrArray muntinProfile in geometry.MuntinProfiles)
            {
                Extrusion muntinExtrusion = factory.NewExtrusion(true, muntinProfile, sketchPlane, geometry.MuntinDepth);
                CenterExtrusion(muntinExtrusion, geometry.MuntinDepth);
                Category muntinCategory = GetOrCreateSubcategory(familyDocument, "Импосты");
                muntinExtrusion.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY)?.Set(muntinCategory.Id);
                AssignMaterial(muntinExtrusion, frameMaterialId, "импост", log);
            }
        }

        /// <summary>
        /// Tries NewOpening with the given profile on each wall in the family until one call adds
        /// at least one Opening element; exceptions are logged and the next wall is tried.
        /// </summary>
        private static bool TryCreateProfileOpening(
            Document familyDocument,
            Autodesk.Revit.Creation.FamilyItemFactory factory,
            CurveArray openingProfile,
            StringBuilder log)
        {
            LogReferencePlanes(familyDocument, log);
            List<Wall> walls = GetOpeningWallCandidates(familyDocument, log);
            if (walls.Count == 0)
            {
                log.AppendLine("Wall-хосты для NewOpening не найдены.");
                return false;
            }

            // A snapshot before all attempts gives the final total, which also counts openings
            // left by a call that was not judged successful within the loop.
            HashSet<ElementId> openingIdsBeforeAllAttempts = GetElementIds(familyDocument, typeof(Opening));
            foreach (Wall wall in walls)
            {
                // Success is measured by comparing Opening ids before and after the call, not by
                // the call completing without an exception.
                HashSet<ElementId> openingIdsBefore = GetElementIds(familyDocument, typeof(Opening));
                log.AppendLine("Пробую NewOpening на Wall-хосте: " + DescribeWall(wall));
                try
                {
                    factory.NewOpening(wall, openingProfile);
                    // The document is regenerated before Opening ids are collected again.
                    familyDocument.Regenerate();

                    HashSet<ElementId> openingIdsAfter = GetElementIds(familyDocument, typeof(Opening));
                    List<ElementId> newOpeningIds = openingIdsAfter
                        .Where(id => !openingIdsBefore.Contains(id))
                        .ToList();

                    log.AppendLine("NewOpening завершен без исключения. Новых Opening: " + newOpeningIds.Count);
                    foreach (ElementId openingId in newOpeningIds)
                    {
                        log.AppendLine("  Новый Opening Id=" + ToIdString(openingId));
                    }

                    // Returns on the first wall with a new Opening, so at most one profile opening
                    // is requested after a success.
                    if (newOpeningIds.Count > 0)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log.AppendLine("NewOpening выбросил исключение:");
                    log.AppendLine(ex.ToString());
                }
            }

            // Reached when no wall produced a new Opening inside the loop; returns true if any
            // Opening was added across all attempts.
            HashSet<ElementId> openingIdsAfterAllAttempts = GetElementIds(familyDocument, typeof(Opening));
            int totalNewOpeningCount = openingIdsAfterAllAttempts.Count(id => !openingIdsBeforeAllAttempts.Contains(id));
            log.AppendLine("Итог профильных попыток NewOpening. Всего новых Opening: " + totalNewOpeningCount);
            return totalNewOpeningCount > 0;
        }

        private static void LogReferencePlanes(Document familyDocument, StringBuilder log)
        {
            List<ReferencePlane> referencePlanes = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(ReferencePlane))
                .Cast<ReferencePlane>()
                .ToList();

            log.AppendLine("ReferencePlane в семействе: " + referencePlanes.Count);
            foreach (ReferencePlane referencePlane in referencePlanes)
            {
                log.AppendLine("  " + DescribeReferencePlane(referencePlane));
            }
        }

        /// <summary>
        /// Returns every wall in the family document and logs a description of each; the opening
        /// attempts use these walls as hosts.
        /// </summary>
        private static List<Wall> GetOpeningWallCandidates(Document familyDocument, StringBuilder log)
        {
            List<Wall> walls = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .ToList();

            log.AppendLine("Wall-хосты в семействе: " + walls.Count);
            foreach (Wall wall in walls)
            {
                log.AppendLine("  " + DescribeWall(wall));
            }

            return walls;
        }

        /// <summary>
        /// Builds an axis-aligned rectangle in the XZ plane from the minimum and maximum X and Z of
        /// the tessellated outer loop; returns null when fewer than two points are found.
        /// </summary>
        private static CurveArray BuildRectangularOpeningProfile(CurveLoop outerLoop, StringBuilder log)
        {
            List<XYZ> points = GetCurveLoopPoints(outerLoop);
            if (points.Count < 2)
            {
                log.AppendLine("Резервный прямоугольный профиль не создан: не удалось получить точки контура.");
                return null;
            }

            double minX = points.Min(point => point.X);
            double maxX = points.Max(point => point.X);
            double minZ = points.Min(point => point.Z);
            double maxZ = points.Max(point => point.Z);

            // Y is set to 0 so the rectangle lies in the same XZ plane as the outer contour.
            XYZ bottomLeft = new XYZ(minX, 0, minZ);
            XYZ bottomRight = new XYZ(maxX, 0, minZ);
            XYZ topRight = new XYZ(maxX, 0, maxZ);
            XYZ topLeft = new XYZ(minX, 0, maxZ);

            CurveArray profile = new CurveArray();
            profile.Append(Line.CreateBound(bottomLeft, bottomRight));
            profile.Append(Line.CreateBound(bottomRight, topRight));
            profile.Append(Line.CreateBound(topRight, topLeft));
            profile.Append(Line.CreateBound(topLeft, bottomLeft));

            LogCurveArray(log, "Fallback rectangular Opening profile", profile);
            return profile;
        }

        /// <summary>
        /// Last opening attempt: cuts the contour's bounding rectangle into each wall until one
        /// call adds an Opening; returns false when no wall or no rectangle is available.
        /// </summary>
        private static bool TryCreateRectangularWallOpening(
            Document familyDocument,
            Autodesk.Revit.Creation.FamilyItemFactory factory,
            CurveLoop outerLoop,
            StringBuilder log)
        {
            List<Wall> walls = GetOpeningWallCandidates(familyDocument, log);
            if (walls.Count == 0)
            {
                log.AppendLine("Резервный прямоугольный Opening не создан: в семействе нет Wall.");
                return false;
            }

            CurveArray rectangularProfile = BuildRectangularOpeningProfile(outerLoop, log);
            if (rectangularProfile == null)
            {
                return false;
            }

            foreach (Wall wall in walls)
            {
                HashSet<ElementId> openingIdsBefore = GetElementIds(familyDocument, typeof(Opening));
                log.AppendLine("Пробую резервный прямоугольный NewOpening на Wall-хосте: " + DescribeWall(wall));
                try
                {
                    factory.NewOpening(wall, rectangularProfile);
                    familyDocument.Regenerate();

                    HashSet<ElementId> openingIdsAfter = GetElementIds(familyDocument, typeof(Opening));
                    int newOpeningCount = openingIdsAfter.Count(id => !openingIdsBefore.Contains(id));
                    log.AppendLine("Резервный прямоугольный NewOpening завершен без исключения. Новых Opening: " + newOpeningCount);

                    if (newOpeningCount > 0)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log.AppendLine("Резервный прямоугольный NewOpening выбросил исключение:");
                    log.AppendLine(ex.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every Opening and every GenericForm in the family; the delete is skipped when a
        /// collector finds nothing.
        /// </summary>
        private static void DeleteExistingOpeningGeometry(Document familyDocument)
        {
            List<ElementId> openings = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(Opening))
                .ToElementIds()
                .ToList();

            if (openings.Count > 0)
            {
                familyDocument.Delete(openings);
            }

            List<ElementId> genericForms = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(GenericForm))
                .ToElementIds()
                .ToList();

            if (genericForms.Count > 0)
            {
                familyDocument.Delete(genericForms);
            }
        }

        /// <summary>
        /// Sets the extrusion's start and end parameters to minus and plus half the depth, so the
        /// solid is symmetric about its sketch plane; a missing or read-only parameter is left as
        /// it is.
        /// </summary>
        private static void CenterExtrusion(Extrusion extrusion, double depth)
        {
            Parameter start = extrusion.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM);
            Parameter end = extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM);

            if (start != null && !start.IsReadOnly)
            {
                start.Set(-depth * 0.5);
            }

            if (end != null && !end.IsReadOnly)
            {
                end.Set(depth * 0.5);
            }
        }

        /// <summary>
        /// Writes the header of the run log: local time, requested and actual output paths, and
        /// every option value.
        /// </summary>
        private static void AppendLogHeader(StringBuilder log, WindowMakerOptions options, string outputPath)
        {
            log.AppendLine("Оконщик. Диагностический лог");
            log.AppendLine("Дата/время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.AppendLine("TemplatePath: " + options.TemplatePath);
            log.AppendLine("Requested OutputPath: " + options.OutputPath);
            log.AppendLine("Actual OutputPath: " + outputPath);
            log.AppendLine("FrameWidthMm: " + options.FrameWidthMm);
            log.AppendLine("FrameDepthMm: " + options.FrameDepthMm);
            log.AppendLine("GlassDepthMm: " + options.GlassDepthMm);
            log.AppendLine("MuntinWidthMm: " + options.MuntinWidthMm);
            log.AppendLine("MuntinDepthMm: " + options.MuntinDepthMm);
            log.AppendLine("FrameMaterialName: " + options.FrameMaterialName);
            log.AppendLine("GlassMaterialName: " + options.GlassMaterialName);
            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// The whole log is built in memory and handed to PluginLog in one write.
        /// </summary>
        private static void WriteDebugLog(string logPath, StringBuilder log)
        {
            PluginLog.WriteToPath(logPath, log.ToString());
        }

        /// <summary>
        /// Logs each accepted curve with its dense index, element id, curve type, closure flag,
        /// view-space ends rounded to six decimals and deduplicated point count.
        /// </summary>
        private static void LogSelectedCurves(StringBuilder log, IReadOnlyList<ViewCurve> selectedCurves)
        {
            log.AppendLine("Выбранные CurveElement: " + selectedCurves.Count);
            foreach (ViewCurve curve in selectedCurves)
            {
                log.AppendLine(
                    "  [" + curve.Index + "] ElementId=" + ToIdString(curve.ElementId) +
                    ", CurveType=" + curve.SourceCurve.GetType().Name +
                    ", IsClosed=" + curve.IsClosed +
                    ", Start=(" + curve.Start.X.ToString("0.######") + "; " + curve.Start.Y.ToString("0.######") + ")" +
                    ", End=(" + curve.End.X.ToString("0.######") + "; " + curve.End.Y.ToString("0.######") + ")" +
                    ", TessellatedPoints=" + curve.ViewPoints.Count);
            }

            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// Lists a loop's curves in order and its approximate area from CurveLoopArea, in square
        /// feet.
        /// </summary>
        private static void LogCurveLoop(StringBuilder log, string title, CurveLoop loop)
        {
            log.AppendLine(title + ":");
            int index = 0;
            foreach (Curve curve in loop)
            {
                log.AppendLine("  [" + index + "] " + DescribeCurve(curve));
                index++;
            }

            log.AppendLine("  AreaApprox=" + Math.Abs(CurveLoopArea(loop)).ToString("0.######"));
            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// Logs the view-space origin chosen for the family and the outer width, which tie the
        /// family coordinates back to the drawing.
        /// </summary>
        private static void LogFamilyCoordinateAnchor(StringBuilder log, WindowGeometry geometry)
        {
            log.AppendLine("Family coordinate anchor:");
            log.AppendLine("  SourceCenterX=" + geometry.FamilyOriginX.ToString("0.######"));
            log.AppendLine("  SourceBottomY=" + geometry.FamilyOriginY.ToString("0.######"));
            log.AppendLine("  OuterWidth=" + geometry.OuterWidth.ToString("0.######"));
            log.AppendLine("  Expected insertion point: bottom center of the outer contour, family XYZ=(0; 0; 0).");
            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// Lists the curves of an opening profile in order with a final count, so the log shows
        /// exactly what each NewOpening call received.
        /// </summary>
        private static void LogCurveArray(StringBuilder log, string title, CurveArray curveArray)
        {
            log.AppendLine(title + ":");
            int index = 0;
            foreach (Curve curve in curveArray)
            {
                log.AppendLine("  [" + index + "] " + DescribeCurve(curve));
                index++;
            }

            log.AppendLine("  CurveCount=" + index);
            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// Logs walls, reference planes, openings and generic forms of the family document; called
        /// before and after each major step to show what changed.
        /// </summary>
        private static void LogFamilyState(Document familyDocument, StringBuilder log, string title)
        {
            log.AppendLine(title + ":");

            List<Wall> walls = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .ToList();

            List<ReferencePlane> referencePlanes = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(ReferencePlane))
                .Cast<ReferencePlane>()
                .ToList();

            List<ElementId> openings = GetElementIds(familyDocument, typeof(Opening))
                .ToList();

            List<GenericForm> genericForms = new FilteredElementCollector(familyDocument)
                .OfClass(typeof(GenericForm))
                .Cast<GenericForm>()
                .ToList();

            log.AppendLine("  Walls: " + walls.Count);
            foreach (Wall wall in walls)
            {
                log.AppendLine("    " + DescribeWall(wall));
            }

            log.AppendLine("  ReferencePlanes: " + referencePlanes.Count);
            foreach (ReferencePlane referencePlane in referencePlanes)
            {
                log.AppendLine("    " + DescribeReferencePlane(referencePlane));
            }

            log.AppendLine("  Openings: " + openings.Count);
            foreach (ElementId openingId in openings)
            {
                log.AppendLine("    Opening Id=" + ToIdString(openingId));
            }

            log.AppendLine("  GenericForms: " + genericForms.Count);
            foreach (GenericForm genericForm in genericForms)
            {
                log.AppendLine(
                    "    GenericForm Id=" + ToIdString(genericForm.Id) +
                    ", Type=" + genericForm.GetType().Name +
                    ", Name=" + SafeName(genericForm));
            }

            log.AppendLine(new string('-', 80));
        }

        /// <summary>
        /// Collects the ids of all elements of one class as a set, the form used for
        /// before-and-after comparisons of openings.
        /// </summary>
        private static HashSet<ElementId> GetElementIds(Document document, Type elementType)
        {
            return new HashSet<ElementId>(new FilteredElementCollector(document)
                .OfClass(elementType)
                .ToElementIds());
        }

        private static string DescribeReferencePlane(ReferencePlane referencePlane)
        {
            return "ReferencePlane Id=" + ToIdString(referencePlane.Id) +
                   ", Name=" + (referencePlane.Name ?? string.Empty) +
                   ", BubbleEnd=" + FormatXyz(referencePlane.BubbleEnd) +
                   ", FreeEnd=" + FormatXyz(referencePlane.FreeEnd) +
                   ", Normal=" + FormatXyz(referencePlane.Normal);
        }

        /// <summary>
        /// Describes a wall by id, name, location curve when it has one and model bounding box; a
        /// null view argument asks for the model extents.
        /// </summary>
        private static string DescribeWall(Wall wall)
        {
            string locationCurve = string.Empty;
            if (wall.Location is LocationCurve wallLocationCurve && wallLocationCurve.Curve != null)
            {
                locationCurve = ", LocationCurve=[" + DescribeCurve(wallLocationCurve.Curve) + "]";
            }

            BoundingBoxXYZ box = wall.get_BoundingBox(null);
            string bounds = box == null
                ? ", BoundingBox=<null>"
                : ", BoundingBox.Min=" + FormatXyz(box.Min) + ", BoundingBox.Max=" + FormatXyz(box.Max);

            return "Wall Id=" + ToIdString(wall.Id) + ", Name=" + SafeName(wall) + locationCurve + bounds;
        }

        /// <summary>
        /// One-line curve description with type, length, endpoints and tessellated point count;
        /// tessellation falls back to the two endpoints on failure.
        /// </summary>
        private static string DescribeCurve(Curve curve)
        {
            return curve.GetType().Name +
                   ", Length=" + curve.Length.ToString("0.######") +
                   ", Start=" + FormatXyz(curve.GetEndPoint(0)) +
                   ", End=" + FormatXyz(curve.GetEndPoint(1)) +
                   ", TessellatedPoints=" + SafeTessellate(curve).Count;
        }

        /// <summary>
        /// Tessellates each curve of the loop into one point list, skipping a point that repeats
        /// the previous one within tolerance; a closed loop still ends with a point equal to its
        /// first.
        /// </summary>
        private static List<XYZ> GetCurveLoopPoints(CurveLoop loop)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                foreach (XYZ point in SafeTessellate(curve))
                {
                    AddPointIfDifferent(points, point, PointToleranceFeet);
                }
            }

            return points;
        }

        /// <summary>
        /// Reading Name can throw for some elements; the log then shows an empty name instead of
        /// failing the run.
        /// </summary>
        private static string SafeName(Element element)
        {
            try
            {
                return element.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats a point to six decimals and writes &lt;null&gt; for a missing point.
        /// </summary>
        private static string FormatXyz(XYZ point)
        {
            if (point == null)
            {
                return "<null>";
            }

            return "(" + point.X.ToString("0.######") + "; " + point.Y.ToString("0.######") + "; " + point.Z.ToString("0.######") + ")";
        }

        private static string ToIdString(ElementId id)
        {
            return id == null ? "<null>" : id.ToString();
        }

        /// <summary>
        /// Finds a material by trimmed name ignoring case; otherwise creates one with a fixed frame
        /// or glass appearance and returns its id.
        /// </summary>
        private static ElementId GetOrCreateMaterialId(
            Document document,
            string materialName,
            bool isFrameMaterial,
            StringBuilder log)
        {
            string normalizedName = (materialName ?? string.Empty).Trim();
            Material existingMaterial = new FilteredElementCollector(document)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(material => string.Equals(material.Name, normalizedName, StringComparison.OrdinalIgnoreCase));

            if (existingMaterial != null)
            {
                log.AppendLine("Материал найден: " + normalizedName + ", Id=" + ToIdString(existingMaterial.Id));
                return existingMaterial.Id;
            }

            // A new material takes the trimmed name; the frame material gets a gray colour and the
            // glass material another colour with transparency 65.
            ElementId createdMaterialId = Material.Create(document, normalizedName);
            if (document.GetElement(createdMaterialId) is Material createdMaterial)
            {
                if (isFrameMaterial)
                {
                    createdMaterial.Color = new Autodesk.Revit.DB.Color(80, 80, 80);
                }
                else
                {
                    createdMaterial.Color = new Autodesk.Revit.DB.Color(130, 190, 230);
                    createdMaterial.Transparency = 65;
                }
            }

            log.AppendLine("Материал создан: " + normalizedName + ", Id=" + ToIdString(createdMaterialId));
            return createdMaterialId;
        }

        /// <summary>
        /// Sets an element's material parameter when it exists and is writable; otherwise it only
        /// logs the reason and leaves the element unchanged.
        /// </summary>
        private static void AssignMaterial(Element element, ElementId materialId, string elementRole, StringBuilder log)
        {
            Parameter materialParameter = element?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (materialParameter == null)
            {
                log.AppendLine("Материал не назначен: у элемента '" + elementRole + "' нет параметра MATERIAL_ID_PARAM.");
                return;
            }

            if (materialParameter.IsReadOnly)
            {
                log.AppendLine("Материал не назначен: параметр материала у элемента '" + elementRole + "' доступен только для чтения.");
                return;
            }

            materialParameter.Set(materialId);
            log.AppendLine("Материал назначен элементу '" + elementRole + "': ElementId=" + ToIdString(element.Id) + ", MaterialId=" + ToIdString(materialId));
        }

        /// <summary>
        /// Returns the subcategory of the Windows category with this name, ignoring case, and
        /// creates it when it is missing.
        /// </summary>
        private static Category GetOrCreateSubcategory(Document document, string name)
        {
            Categories categories = document.Settings.Categories;
            Category windows = categories.get_Item(BuiltInCategory.OST_Windows);
            foreach (Category subcategory in windows.SubCategories)
            {
                if (string.Equals(subcategory.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return subcategory;
                }
            }

            return document.Settings.Categories.NewSubcategory(windows, name);
        }

        /// <summary>
        /// Copies the loop's curves in order into a CurveArray, the collection type NewOpening and
        /// NewExtrusion take.
        /// </summary>
        private static CurveArray ToCurveArray(CurveLoop loop)
        {
            CurveArray curveArray = new CurveArray();
            foreach (Curve curve in loop)
            {
                curveArray.Append(curve);
            }

            return curveArray;
        }

        /// <summary>
        /// Builds a closed polyline from the tessellated loop, the polygonal fallback used for the
        /// second opening attempt.
        /// </summary>
        private static CurveArray ToLinearCurveArray(CurveLoop loop)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tessellated = SafeTessellate(curve);
                foreach (XYZ point in tessellated)
                {
                    AddPointIfDifferent(points, point, PointToleranceFeet);
                }
            }

            // A near-closed list gets its last point replaced by the first, so the closing segment
            // ends exactly at the start; an open list gets the first point appended.
            if (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) <= PointToleranceFeet)
            {
                points[points.Count - 1] = points[0];
            }
            else if (points.Count > 1)
            {
                points.Add(points[0]);
            }

            CurveArray curveArray = new CurveArray();
            for (int i = 0; i < points.Count - 1; i++)
            {
                XYZ start = points[i];
                XYZ end = points[i + 1];
                if (start.DistanceTo(end) > PointToleranceFeet)
                {
                    curveArray.Append(Line.CreateBound(start, end));
                }
            }

            return curveArray;
        }

        /// <summary>
        /// Projects a model point onto the active view plane: x along RightDirection and y along
        /// UpDirection, measured from the view origin; the depth along the view direction is
        /// dropped.
        /// </summary>
        private ViewPoint ProjectToView(XYZ modelPoint)
        {
            XYZ delta = modelPoint - _view.Origin;
            double x = delta.DotProduct(_view.RightDirection);
            double y = delta.DotProduct(_view.UpDirection);
            return new ViewPoint(x, y);
        }

        /// <summary>
        /// Maps view x to family X and view y to family Z with Y fixed at 0, shifted so the chosen
        /// origin goes to the family origin; a view point (3.5, 2.0) with origin (3, 2) becomes
        /// (0.5, 0, 0).
        /// </summary>
        private XYZ ProjectToFamily(XYZ modelPoint, double familyOriginX, double familyOriginY)
        {
            ViewPoint point = ProjectToView(modelPoint);
            return new XYZ(point.X - familyOriginX, 0, point.Y - familyOriginY);
        }

        /// <summary>
        /// Returns Revit's tessellation when it has at least two points; otherwise, or if
        /// tessellation throws, falls back to the curve's two endpoints.
        /// </summary>
        private static IList<XYZ> SafeTessellate(Curve curve)
        {
            try
            {
                IList<XYZ> tessellated = curve.Tessellate();
                if (tessellated != null && tessellated.Count >= 2)
                {
                    return tessellated;
                }
            }
            catch
            {
                // Обычная линия или произвольная кривая без tessellation fallback.
            }

            return new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) };
        }

        /// <summary>
        /// Signed shoelace area in view coordinates of a chain of oriented curves; the sign follows
        /// the walking direction.
        /// </summary>
        private static double GetLoopArea(IEnumerable<OrientedViewCurve> loop)
        {
            List<ViewPoint> points = loop.SelectMany(GetOrientedViewPoints).ToList();
            return PolygonArea(points);
        }

        /// <summary>
        /// Yields the curve's view points in walking order without the last one, so the chained
        /// points of a loop list each joint once.
        /// </summary>
        private static IEnumerable<ViewPoint> GetOrientedViewPoints(OrientedViewCurve curve)
        {
            List<ViewPoint> points = curve.Curve.ViewPoints.ToList();
            if (curve.Reversed)
            {
                points.Reverse();
            }

            // Drop the segment end: it coincides with the start of the next curve.
            for (int index = 0; index < points.Count - 1; index++)
            {
                yield return points[index];
            }
        }

        /// <summary>
        /// Signed shoelace area of a family loop, read in the XZ plane; the last tessellated point
        /// of each curve is skipped because it repeats the next curve's start.
        /// </summary>
        private static double CurveLoopArea(CurveLoop loop)
        {
            List<ViewPoint> points = new List<ViewPoint>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tessellated = SafeTessellate(curve);
                for (int i = 0; i < tessellated.Count - 1; i++)
                {
                    XYZ point = tessellated[i];
                    // Контур семейства лежит в плоскости XZ.
                    AddViewPointIfDifferent(points, new ViewPoint(point.X, point.Z), PointToleranceFeet);
                }
            }

            return PolygonArea(points);
        }

        /// <summary>
        /// Midpoint between the smallest and largest X of the loop's tessellated points; an empty
        /// loop gives 0.
        /// </summary>
        private static double GetCurveLoopCenterX(CurveLoop loop)
        {
            List<XYZ> points = GetCurveLoopPoints(loop);
            if (points.Count == 0)
            {
                return 0;
            }

            return (points.Min(point => point.X) + points.Max(point => point.X)) * 0.5;
        }

        /// <summary>
        /// Shoelace formula over a closed ring of points, positive for counter-clockwise order; for
        /// the square (0,0),(1,0),(1,1),(0,1) the sum is 2 and the area is 1; fewer than three
        /// points give 0.
        /// </summary>
        private static double PolygonArea(IReadOnlyList<ViewPoint> points)
        {
            if (points.Count < 3)
            {
                return 0;
            }

            double sum = 0;
            for (int i = 0; i < points.Count; i++)
            {
                ViewPoint current = points[i];
                ViewPoint next = points[(i + 1) % points.Count];
                sum += current.X * next.Y - next.X * current.Y;
            }

            return sum * 0.5;
        }

        /// <summary>
        /// Copies the points without consecutive near-duplicates and then drops a last point that
        /// returns to the first.
        /// </summary>
        private static List<XYZ> RemoveNearDuplicatePoints(List<XYZ> points, double tolerance)
        {
            List<XYZ> result = new List<XYZ>();
            foreach (XYZ point in points)
            {
                AddPointIfDifferent(result, point, tolerance);
            }

            RemoveClosingDuplicate(result);
            return result;
        }

        /// <summary>
        /// Drops consecutive near-duplicates and, unlike RemoveNearDuplicatePoints, keeps the
        /// closing point but snaps it exactly onto the first.
        /// </summary>
        private static List<ViewPoint> RemoveNearDuplicateViewPoints(List<ViewPoint> points, double tolerance)
        {
            List<ViewPoint> result = new List<ViewPoint>();
            foreach (ViewPoint point in points)
            {
                AddViewPointIfDifferent(result, point, tolerance);
            }

            if (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= tolerance)
            {
                result[result.Count - 1] = result[0];
            }

            return result;
        }

        /// <summary>
        /// Removes only the last point, and only when it lies within tolerance of the first.
        /// </summary>
        private static void RemoveClosingDuplicate(List<XYZ> points)
        {
            if (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) <= PointToleranceFeet)
            {
                points.RemoveAt(points.Count - 1);
            }
        }

        /// <summary>
        /// Compares only with the last kept point, so a point that returns close to an earlier
        /// non-adjacent point is still kept.
        /// </summary>
        private static void AddPointIfDifferent(List<XYZ> points, XYZ point, double tolerance)
        {
            if (points.Count == 0 || points[points.Count - 1].DistanceTo(point) > tolerance)
            {
                points.Add(point);
            }
        }

        private static void AddViewPointIfDifferent(List<ViewPoint> points, ViewPoint point, double tolerance)
        {
            if (points.Count == 0 || points[points.Count - 1].DistanceTo(point) > tolerance)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Puts the family file in a new subfolder named after the file and the current minute; the
        /// file itself keeps the requested name.
        /// </summary>
        private static string BuildUniqueOutputPath(string requestedPath)
        {
            string directory = Path.GetDirectoryName(requestedPath);
            string filename = Path.GetFileNameWithoutExtension(requestedPath);
            string extension = Path.GetExtension(requestedPath);

            // Missing parts are filled in: Documents for the folder, window for the name and .rfa
            // for the extension.
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = "window";
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".rfa";
            }

            string timestamp = DateTime.Now.ToString("ddMMyyyy_HHmm");
            string baseName = filename + "_" + timestamp;
            string rootDirectory = Path.Combine(directory, baseName);
            int suffix = 2;

            // Folder name collisions within the same minute get suffixes _02, _03 and so on; for
            // folder\window.rfa a second run in one minute yields
            // folder\window_<timestamp>_02\window.rfa.
            while (Directory.Exists(rootDirectory))
            {
                rootDirectory = Path.Combine(directory, baseName + "_" + suffix.ToString("00"));
                suffix++;
            }

            return Path.Combine(rootDirectory, filename + extension);
        }

        /// <summary>
        /// Revit's internal length unit is the foot, and one foot is 304.8 mm.
        /// </summary>
        private static double MmToFeet(double valueMm)
        {
            return valueMm / 304.8;
        }

        /// <summary>
        /// Immutable result of BuildWindowGeometry; all lengths are in feet and all loops lie in
        /// the family XZ plane.
        /// </summary>
        private sealed class WindowGeometry
        {
            public WindowGeometry(
                CurveLoop outerLoop,
                CurveLoop innerLoop,
                CurveLoop glassLoop,
                IReadOnlyList<CurveArrArray> muntinProfiles,
                double familyOriginX,
                double familyOriginY,
                double outerWidth,
                double frameDepth,
                double glassDepth,
                double muntinDepth,
                string frameMaterialName,
                string glassMaterialName)
            {
                OuterLoop = outerLoop;
                InnerLoop = innerLoop;
                GlassLoop = glassLoop;
                MuntinProfiles = muntinProfiles;
                FamilyOriginX = familyOriginX;
                FamilyOriginY = familyOriginY;
                OuterWidth = outerWidth;
                FrameDepth = frameDepth;
                GlassDepth = glassDepth;
                MuntinDepth = muntinDepth;
                FrameMaterialName = frameMaterialName;
                GlassMaterialName = glassMaterialName;
                // Three times the largest profile depth; with a 70 mm frame, 24 mm glass and 50 mm
                // muntins it is 210 mm expressed in feet.
                OpeningDepth = Math.Max(frameDepth, Math.Max(glassDepth, muntinDepth)) * 3.0;
            }

            public CurveLoop OuterLoop { get; }
            public CurveLoop InnerLoop { get; }
            public CurveLoop GlassLoop { get; }
            public IReadOnlyList<CurveArrArray> MuntinProfiles { get; }
            public double FamilyOriginX { get; }
            public double FamilyOriginY { get; }
            public double OuterWidth { get; }
            public double FrameDepth { get; }
            public double GlassDepth { get; }
            public double MuntinDepth { get; }
            public string FrameMaterialName { get; }
            public string GlassMaterialName { get; }
            public double OpeningDepth { get; }
        }

        /// <summary>
        /// A selected host curve with its dense selection index, deduplicated view-space points and
        /// first and last points; IsClosed marks curves that form a loop by themselves.
        /// </summary>
        private sealed class ViewCurve
        {
            public ViewCurve(
                int index,
                ElementId elementId,
                Curve sourceCurve,
                IReadOnlyList<ViewPoint> viewPoints,
                ViewPoint start,
                ViewPoint end,
                bool isClosed)
            {
                Index = index;
                ElementId = elementId;
                SourceCurve = sourceCurve;
                ViewPoints = viewPoints;
                Start = start;
                End = end;
                IsClosed = isClosed;
            }

            public int Index { get; }
            public ElementId ElementId { get; }
            public Curve SourceCurve { get; }
            public IReadOnlyList<ViewPoint> ViewPoints { get; }
            public ViewPoint Start { get; }
            public ViewPoint End { get; }
            public bool IsClosed { get; }
        }

        /// <summary>
        /// A view curve plus the direction in which a loop walks it; the start and end keys swap
        /// when Reversed is true.
        /// </summary>
        private sealed class OrientedViewCurve
        {
            public OrientedViewCurve(ViewCurve curve, bool reversed)
            {
                Curve = curve;
                Reversed = reversed;
            }

            public ViewCurve Curve { get; }
            public bool Reversed { get; }
            public PointKey StartKey => PointKey.From(Reversed ? Curve.End : Curve.Start);
            public PointKey EndKey => PointKey.From(Reversed ? Curve.Start : Curve.End);
        }

        /// <summary>
        /// One curve entry at a node of the endpoint graph; the curve is stored once, and the side
        /// is worked out when the search leaves the node.
        /// </summary>
        private sealed class EdgeEnd
        {
            public EdgeEnd(ViewCurve curve)
            {
                Curve = curve;
            }

            public ViewCurve Curve { get; }

            /// <summary>
            /// The curve is walked forward when currentKey is its start key and reversed otherwise,
            /// so the walk always leaves the current node.
            /// </summary>
            public OrientedViewCurve ToOrientedCurve(PointKey currentKey)
            {
                PointKey curveStartKey = PointKey.From(Curve.Start);
                bool reversed = !currentKey.Equals(curveStartKey);
                return new OrientedViewCurve(Curve, reversed);
            }
        }

        /// <summary>
        /// A 2D point in view coordinates (or family X and Z when built from family points),
        /// measured in feet.
        /// </summary>
        private readonly struct ViewPoint
        {
            public ViewPoint(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X { get; }
            public double Y { get; }

            public double DistanceTo(ViewPoint other)
            {
                double dx = X - other.X;
                double dy = Y - other.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        /// <summary>
        /// Snaps a view point onto a grid with the point tolerance as cell size, so nearby
        /// endpoints compare equal and can be used as dictionary keys.
        /// </summary>
        private readonly struct PointKey : IEquatable<PointKey>
        {
            private PointKey(long x, long y)
            {
                X = x;
                Y = y;
            }

            private long X { get; }
            private long Y { get; }

            /// <summary>
            /// Each coordinate is divided by the tolerance and rounded to the nearest integer; x =
            /// 0.01 ft gives 0.01 / 0.00656 = 1.52, which rounds to cell 2.
            /// </summary>
            public static PointKey From(ViewPoint point)
            {
                return new PointKey(
                    (long)Math.Round(point.X / PointToleranceFeet),
                    (long)Math.Round(point.Y / PointToleranceFeet));
            }

            public bool Equals(PointKey other)
            {
                return X == other.X && Y == other.Y;
            }

            public override bool Equals(object obj)
            {
                return obj is PointKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the two cell numbers with a multiply and XOR; unchecked lets the
                    // multiplication wrap instead of throwing.
                    return (X.GetHashCode() * 397) ^ Y.GetHashCode();
                }
            }
        }
    }
}
