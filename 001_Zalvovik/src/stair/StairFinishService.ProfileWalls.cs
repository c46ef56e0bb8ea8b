/*
 * Builds and edits the profile shapes of the finishing walls placed along a stair run. One path
 * rewrites an existing wall's profile sketch inside a SketchEditScope, replacing its curve
 * elements with the given curves. A fallback path creates a straight wall that spans the profile's
 * bounding box and cuts rectangular openings so that the remaining wall follows the profile's
 * outline. A profile can also be derived from a run's side faces: their edges are merged into one
 * outer boundary, which is then reduced to a lower path and an upper path between the two along
 * ends. Debug helpers draw a profile and its normal as model lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace stair
{
    /// <summary>
    /// Сервис добавления материалов на конструкции лестницы:
    /// нижнюю поверхность тетивы и пол / промежуточную площадку.
    /// </summary>
    public partial class StairFinishService
    {
        /// <summary>
        /// Меняет пробную стену только по её собственному скетчу профиля.
        /// </summary>
        private void ReplaceWallProfileSketchCurves(Wall wall, Sketch profileSketch, IList<Curve> profileCurves)
        {
            // The plane is read from the sketch before the edit scope starts, and every
            // replacement curve is created on it, so each curve in profileCurves must lie in that
            // plane or NewModelCurve rejects it.
            SketchPlane sketchPlane = profileSketch.SketchPlane;
            Trace("SketchEditScope start. WallId=" + wall.Id + ", SketchId=" + profileSketch.Id + ", Curves=" + profileCurves.Count);

            // The scope is only constructed here, and the sketch enters edit mode at Start. The
            // inner transaction must be committed and closed before the scope's Commit is called.
            SketchEditScope editScope = new SketchEditScope(_doc, "Редактирование профиля отделочной стены лестницы");
            bool editStarted = false;
            bool editCommitted = false;

            try
            {
                editScope.Start(profileSketch.Id);
                editStarted = true;

                using (Transaction tr = new Transaction(_doc, "Замена кривых профиля стены лестницы"))
                {
                    tr.Start();

                    // The preprocessor is attached to this inner transaction and passed again to
                    // the scope's Commit, so failures from the curve swap and from finishing the
                    // sketch both go through it.
                    FailureHandlingOptions options = tr.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new StairFinishFailurePreprocessor());
                    tr.SetFailureHandlingOptions(options);

                    // The ids are copied into a list before any deletion, so deleting elements
                    // does not change the collection being iterated.
                    IList<ElementId> existingSketchElementIds = profileSketch.GetAllElements().ToList();
                    Trace(
                        "Sketch elements before replace. SketchId=" + profileSketch.Id +
                        ", Count=" + existingSketchElementIds.Count);

                    foreach (ElementId id in existingSketchElementIds)
                    {
                        Element sketchElement = TryGetElement(id, "existing profile sketch element");
                        if (sketchElement == null)
                        {
                            Trace(
                                "Skipped missing sketch element before profile replace. SketchId=" + profileSketch.Id +
                                ", ElementId=" + id);
                            continue;
                        }

                        Trace(
                            "Existing sketch element before delete. SketchId=" + profileSketch.Id +
                            ", ElementId=" + id +
                            ", Type=" + sketchElement.GetType().FullName +
                            ", Category=" + (sketchElement.Category != null ? sketchElement.Category.Name : "<null>"));

                        // Only curve elements are removed; any other sketch member is logged and
                        // left in place.
                        if (!(sketchElement is CurveElement))
                        {
                            Trace(
                                "Skipped non-curve sketch element before profile replace. SketchId=" + profileSketch.Id +
                                ", ElementId=" + id +
                                ", Type=" + sketchElement.GetType().FullName);
                            continue;
                        }

                        try
                        {
                            _doc.Delete(id);
                            Trace("Deleted existing sketch element. SketchId=" + profileSketch.Id + ", ElementId=" + id);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                        {
                            // Only Revit argument errors whose message contains "not found" or
                            // "cannot be deleted" are tolerated, and that element is kept. Any
                            // other exception leaves the transaction uncommitted, so disposing it
                            // rolls back the deletions before the scope is cancelled.
                            if (ex.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) < 0 &&
                                ex.Message.IndexOf("cannot be deleted", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                throw;
                            }

                            TraceException(
                                "Skipped sketch element because Revit refused to delete it. SketchId=" + profileSketch.Id +
                                ", ElementId=" + id,
                                ex);
                        }
                    }

                    // The new curves are added in the given order after all deletions, so the
                    // sketch ends with these curves plus any non-curve or undeletable members kept
                    // above.
                    for (int i = 0; i < profileCurves.Count; i++)
                    {
                        Curve profileCurve = profileCurves[i];
                        Trace(
                            "Sketch profile curve " + i +
                            ": length=" + profileCurve.Length.ToString("R", CultureInfo.InvariantCulture) +
                            ", start=" + FormatPoint(profileCurve.GetEndPoint(0)) +
                            ", end=" + FormatPoint(profileCurve.GetEndPoint(1)));
                        _doc.Create.NewModelCurve(profileCurve, sketchPlane);
                    }

                    // Order matters: this transaction commits and is disposed before the scope's
                    // Commit, which finishes the sketch edit.
                    tr.Commit();
                }

                editScope.Commit(new StairFinishFailurePreprocessor());
                editCommitted = true;
                Trace("SketchEditScope committed. WallId=" + wall.Id + ", SketchId=" + profileSketch.Id);
            }
            catch (Exception ex)
            {
                TraceException("SketchEditScope failed. WallId=" + wall.Id + ", SketchId=" + profileSketch.Id, ex);
                // Cancel is attempted only when Start succeeded and Commit did not. A failure
                // inside Start itself, or in logging after Commit, therefore never cancels.
                if (editStarted && !editCommitted)
                {
                    try
                    {
                        editScope.Cancel();
                        Trace("SketchEditScope cancelled after failure. WallId=" + wall.Id + ", SketchId=" + profileSketch.Id);
                    }
                    catch (Exception cancelEx)
                    {
                        TraceException("SketchEditScope cancel failed. WallId=" + wall.Id + ", SketchId=" + profileSketch.Id, cancelEx);
                    }
                }
                // The original exception is rethrown after cleanup, even when Cancel failed; a
                // cancel failure is only logged.
                throw;
            }
        }

        private Element TryGetElement(ElementId id, string context)
        {
            // Returns null instead of throwing for a null or invalid id, or when GetElement
            // throws. GetElement can also return null for an id with no element, so callers check
            // the result.
            if (id == null || id == ElementId.InvalidElementId)
            {
                Trace("Element lookup skipped for invalid id. Context=" + context + ", ElementId=" + id);
                return null;
            }

            try
            {
                return _doc.GetElement(id);
            }
            catch (Exception ex)
            {
                TraceException("Element lookup failed. Context=" + context + ", ElementId=" + id, ex);
                return null;
            }
        }

        private void PrepareProfileWallForCommit(Wall wall)
        {
            // Joins at both ends are disallowed before regeneration, so the ends are not joined to
            // neighbouring walls when Regenerate recalculates the wall.
            DisableWallEndJoins(wall);

            // Важно: вызывать Regenerate только в сессии без активного EditScope.
            try
            {
                _doc.Regenerate();
            }
            catch (Exception ex)
            {
                // If regeneration throws, the wall is deleted and the exception rethrown.
                // TryDeleteElement only logs its own failures, so the caller still sees the
                // regeneration error.
                TraceException("Profile wall failed during immediate regeneration. WallId=" + wall.Id, ex);
                TryDeleteElement(wall.Id);
                throw;
            }
        }

        private static void DisableWallEndJoins(Wall wall)
        {
            try
            {
                // End 0 and end 1 are the two ends of the wall's location curve. Any exception is
                // swallowed, and if the first call throws, the second end is not processed.
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
            }
            catch
            {
            }
        }

        private void TryDeleteElement(ElementId id)
        {
            try
            {
                // Only a valid id that still resolves to an element is deleted, so a null or
                // already deleted id does nothing. Any failure is logged rather than thrown.
                if (id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                {
                    _doc.Delete(id);
                }
            }
            catch (Exception ex)
            {
                TraceException("Failed to delete invalid profile wall. ElementId=" + id, ex);
            }
        }

        private void DrawProfileModelLines(CurveLoop profile, XYZ normal)
        {
            IList<Curve> profileCurves = profile.ToList();
            // An empty loop draws nothing.
            if (profileCurves.Count == 0)
            {
                return;
            }

            // The plane passes through the first curve's start point and uses the given normal, so
            // every curve of the loop must lie in that plane for NewModelCurve to accept it.
            XYZ origin = profileCurves[0].GetEndPoint(0);
            Plane profilePlane = Plane.CreateByNormalAndOrigin(normal.Normalize(), origin);
            SketchPlane sketchPlane = SketchPlane.Create(_doc, profilePlane);

            foreach (Curve curve in profileCurves)
            {
                _doc.Create.NewModelCurve(curve, sketchPlane);
            }

            // The normal line is drawn after the outline and starts from the average of the loop's
            // endpoints.
            DrawProfileNormalModelLine(profileCurves, normal);
        }

        private void DrawProfileNormalModelLine(IList<Curve> profileCurves, XYZ normal)
        {
            XYZ center = GetCurvesCenter(profileCurves);
            XYZ normalUnit = normal.Normalize();
            // This is 1000 mm in Revit's internal feet (304.8 mm per foot), about 3.28 ft, so the
            // drawn normal is one metre long.
            const double lineLength = 1000.0 / 304.8;

            // The line runs from the centre in the normal's direction. Its sketch plane must
            // contain the line, which is why the plane normal below is perpendicular to
            // normalUnit.
            Line normalLine = Line.CreateBound(center, center + normalUnit.Multiply(lineLength));
            // The plane contains the normal line: its normal is the cross product of the normal
            // with Z, unless the normal is within about 18 degrees of vertical (|dot| ≥ 0.95); in
            // that case the cross product with X is used.
            XYZ sketchPlaneNormal = (Math.Abs(normalUnit.DotProduct(XYZ.BasisZ)) < 0.95
                ? normalUnit.CrossProduct(XYZ.BasisZ)
                : normalUnit.CrossProduct(XYZ.BasisX)).Normalize();
            SketchPlane sketchPlane = SketchPlane.Create(
                _doc,
                Plane.CreateByNormalAndOrigin(sketchPlaneNormal, center));

            _doc.Create.NewModelCurve(normalLine, sketchPlane);
            Trace(
                "Profile normal was drawn as model line. Start=" + FormatPoint(center) +
                ", End=" + FormatPoint(normalLine.GetEndPoint(1)));
        }

        private static XYZ GetCurvesCenter(IList<Curve> curves)
        {
            // Both endpoints of every curve are averaged. In a closed loop each vertex is the end
            // of one curve and the start of the next, so every vertex counts twice and the result
            // is the plain vertex average, not the area centroid; arc bulges are ignored. For
            // example, a 4 by 2 rectangle from (0,0) gives (2,1). An empty list would make Average
            // throw, which DrawProfileModelLines prevents by returning early.
            List<XYZ> points = curves
                .SelectMany(curve => new[]
                {
                    curve.GetEndPoint(0),
                    curve.GetEndPoint(1)
                })
                .ToList();

            return new XYZ(
                points.Average(point => point.X),
                points.Average(point => point.Y),
                points.Average(point => point.Z));
        }

        private Wall CreateRectangularWallWithProfileOpenings(CurveLoop profile, RunFrame frame, double across, WallType wallType)
        {
            // Each loop vertex is converted to along and elevation values of the run frame. Fewer
            // than three points cannot enclose an area.
            List<ProfilePoint2D> points = GetLoopPoints(profile).Select(point => ProfilePoint2D.FromPoint(point, frame, _doc.Application.ShortCurveTolerance)).ToList();
            if (points.Count < 3)
            {
                throw new InvalidOperationException("профиль стены слишком короткий для резервного создания через проемы.");
            }

            // The tolerance is the larger of four short-curve tolerances and 1 mm (1/304.8 ft).
            // The bounding box must exceed it in both directions.
            double tolerance = Math.Max(_doc.Application.ShortCurveTolerance * 4.0, 1.0 / 304.8);
            double minAlong = points.Min(point => point.Along);
            double maxAlong = points.Max(point => point.Along);
            double minElevation = points.Min(point => point.Elevation);
            double maxElevation = points.Max(point => point.Elevation);
            if (maxAlong - minAlong <= tolerance || maxElevation - minElevation <= tolerance)
            {
                throw new InvalidOperationException("габарит профиля стены выродился.");
            }

            // The wall is hosted on the level nearest the profile's lowest point. Its location
            // line spans the whole along range at the given across offset and sits at that level's
            // elevation.
            Level level = FindNearestLevel(minElevation);
            Line locationLine = Line.CreateBound(
                frame.PointAt(minAlong, across, level.Elevation),
                frame.PointAt(maxAlong, across, level.Elevation));

            return ExecuteInTransaction("Резервное создание прямоугольной стены лестницы с проемами", () =>
            {
                // The wall height equals the profile's elevation range, and the base offset is set
                // afterwards. For example, minElevation 12 ft, maxElevation 20 ft and a level at
                // 10 ft give height 8 ft and base offset 2 ft, so the wall spans 12 to 20 ft.
                Wall wall = Wall.Create(
                    _doc,
                    locationLine,
                    wallType.Id,
                    level.Id,
                    maxElevation - minElevation,
                    0,
                    false,
                    false);

                // Резервный прямоугольный корпус также не должен склеиваться с соседней тетивой.
                DisableWallEndJoins(wall);

                SetHeightOffset(wall, BuiltInParameter.WALL_BASE_OFFSET, minElevation - level.Elevation);

                // Each opening is a rectangle given by two opposite corners in the wall's plane.
                // Cutting all of them leaves only the part of the rectangle that the profile
                // covers, to the precision of the strips.
                foreach (ProfileOpening opening in BuildProfileOpenings(points, minAlong, maxAlong, minElevation, maxElevation, tolerance))
                {
                    XYZ openingMin = frame.PointAt(opening.MinAlong, across, opening.MinElevation);
                    XYZ openingMax = frame.PointAt(opening.MaxAlong, across, opening.MaxElevation);
                    Trace("NewOpening on rectangular side wall. " + opening);
                    _doc.Create.NewOpening(wall, openingMin, openingMax);
                }

                return wall;
            });
        }

        private static IEnumerable<ProfileOpening> BuildProfileOpenings(
            IList<ProfilePoint2D> rawPoints,
            double minAlong,
            double maxAlong,
            double minElevation,
            double maxElevation,
            double tolerance)
        {
            // This works on a copy. The loop is closed by appending the first point when its Key
            // differs from the last point's Key, so the closing segment back to the start is also
            // intersected.
            List<ProfilePoint2D> points = rawPoints.ToList();
            if (points[0].Key != points[points.Count - 1].Key)
            {
                points.Add(points[0]);
            }

            // The distinct along values of the vertices split the range into vertical strips.
            // Strips no wider than the tolerance are skipped, so two vertices that close in along
            // leave no opening between them.
            List<double> alongValues = points
                .Select(point => point.Along)
                .Distinct()
                .OrderBy(value => value)
                .ToList();

            for (int i = 0; i < alongValues.Count - 1; i++)
            {
                double left = alongValues[i];
                double right = alongValues[i + 1];
                if (right - left <= tolerance)
                {
                    continue;
                }

                // Each strip is probed at its midpoint. Fewer than two crossings leaves the strip
                // solid. Only the lowest and highest crossings are used, so a strip crossed four
                // times gets no opening for the gap between the inner pair.
                double probe = (left + right) / 2.0;
                List<double> intersections = GetProfileElevationsAtAlong(points, probe, tolerance)
                    .OrderBy(value => value)
                    .ToList();
                if (intersections.Count < 2)
                {
                    continue;
                }

                // Space below the bottom crossing and above the top crossing becomes an opening
                // across the whole strip width, so a sloping edge is cut as one step per strip at
                // its midpoint height. For example, a strip from 0 to 2 probed at 1, with
                // crossings 0.5 and 3 and box elevations 0 to 5, gives openings 0–2 by 0–0.5 and
                // 0–2 by 3–5.
                double bottom = intersections.First();
                double top = intersections.Last();

                if (bottom - minElevation > tolerance)
                {
                    yield return new ProfileOpening(left, right, minElevation, bottom);
                }

                if (maxElevation - top > tolerance)
                {
                    yield return new ProfileOpening(left, right, top, maxElevation);
                }
            }
        }

        private static IEnumerable<double> GetProfileElevationsAtAlong(IList<ProfilePoint2D> points, double along, double tolerance)
        {
            // Each segment that spans the probe, with its span widened by the tolerance at both
            // ends, yields one elevation by linear interpolation. Segments whose along span is
            // within the tolerance are skipped, because dividing by a near-zero span would be
            // unstable. For example, segment (0,0)–(4,2) at along 1 gives ratio 0.25 and elevation
            // 0.5.
            for (int i = 0; i < points.Count - 1; i++)
            {
                ProfilePoint2D start = points[i];
                ProfilePoint2D end = points[i + 1];
                double minAlong = Math.Min(start.Along, end.Along);
                double maxAlong = Math.Max(start.Along, end.Along);
                if (along < minAlong - tolerance || along > maxAlong + tolerance || Math.Abs(start.Along - end.Along) <= tolerance)
                {
                    continue;
                }

                double ratio = (along - start.Along) / (end.Along - start.Along);
                yield return start.Elevation + ratio * (end.Elevation - start.Elevation);
            }
        }

        private CurveLoop CreateRunSideBoundaryEnvelopeProfile(
            IReadOnlyCollection<PlanarFace> faces,
            RunFrame frame,
            double across,
            XYZ expectedNormal)
        {
            // Every shortfall returns null rather than throwing.
            List<ProfilePoint2D> boundaryLoop = GetLargestRunSideBoundaryLoop(faces, frame);
            if (boundaryLoop == null)
            {
                return null;
            }

            // The closing duplicate point is removed. At least four corners are required so that
            // each end can have a separate lower and upper point.
            List<ProfilePoint2D> loopPoints = RemoveClosingProfilePoint(boundaryLoop);
            if (loopPoints.Count < 4)
            {
                return null;
            }

            // The tolerance is the larger of eight short-curve tolerances and 1 mm. It is used
            // both to find the points at each along extreme and when adding points below.
            double tolerance = Math.Max(_doc.Application.ShortCurveTolerance * 8.0, 1.0 / 304.8);
            double minAlong = loopPoints.Min(point => point.Along);
            double maxAlong = loopPoints.Max(point => point.Along);

            // A lower and an upper point are taken at each along extreme. The lower path goes from
            // lowerStart to lowerEnd and the upper path from upperEnd back to upperStart, so the
            // two paths run in opposite directions.
            ProfilePoint2D lowerStart = FindExtremeProfilePoint(loopPoints, minAlong, tolerance, false);
            ProfilePoint2D upperStart = FindExtremeProfilePoint(loopPoints, minAlong, tolerance, true);
            ProfilePoint2D lowerEnd = FindExtremeProfilePoint(loopPoints, maxAlong, tolerance, false);
            ProfilePoint2D upperEnd = FindExtremeProfilePoint(loopPoints, maxAlong, tolerance, true);

            List<ProfilePoint2D> lowerPath = ChooseLowerProfilePath(loopPoints, lowerStart, lowerEnd);
            List<ProfilePoint2D> upperPath = ChooseUpperProfilePath(loopPoints, upperEnd, upperStart);
            if (lowerPath.Count < 2 || upperPath.Count < 2)
            {
                return null;
            }

            // The points are assembled as one loop: the lower path forward, up the far end to
            // upperEnd, the upper path back without its first point, then down to lowerStart. The
            // loop closes back to its first point from there.
            List<ProfilePoint2D> orderedPoints = new List<ProfilePoint2D>();
            AddProfilePoints2D(orderedPoints, lowerPath, tolerance);
            AddProfilePoint2D(orderedPoints, upperEnd, tolerance);
            AddProfilePoints2D(orderedPoints, upperPath.Skip(1), tolerance);
            AddProfilePoint2D(orderedPoints, lowerStart, tolerance);

            // The 2D envelope is mapped back to model space at the given across offset, then
            // validated against the expected normal.
            List<XYZ> points = orderedPoints
                .Select(point => frame.PointAt(point.Along, across, point.Elevation))
                .ToList();
            CurveLoop profile = CreateValidatedProfileLoop(points, expectedNormal);
            Trace(
                "Run side profile source=boundary envelope. BoundaryPoints=" + boundaryLoop.Count +
                ", EnvelopePoints=" + orderedPoints.Count +
                ", BottomPathPoints=" + lowerPath.Count +
                ", TopPathPoints=" + upperPath.Count);
            return profile;
        }

        private List<ProfilePoint2D> GetLargestRunSideBoundaryLoop(
            IReadOnlyCollection<PlanarFace> faces,
            RunFrame frame)
        {
            if (faces.Count == 0)
            {
                return null;
            }

            double tolerance = Math.Max(_doc.Application.ShortCurveTolerance * 8.0, 1.0 / 304.8);
            // Segments with equal keys cancel in pairs: the first is added, the second removes it,
            // and a third adds it back. Edges shared by two adjoining faces therefore drop out,
            // leaving the outer outline of the combined faces.
            Dictionary<string, ProfileBoundarySegment> uniqueSegments = new Dictionary<string, ProfileBoundarySegment>();

            foreach (PlanarFace face in faces)
            {
                foreach (CurveLoop faceLoop in face.GetEdgesAsCurveLoops())
                {
                    foreach (Curve curve in faceLoop)
                    {
                        // Endpoints are converted with the coarse tolerance, while edges are
                        // discarded as too short using ShortCurveTolerance.
                        ProfilePoint2D start = ProfilePoint2D.FromPoint(curve.GetEndPoint(0), frame, tolerance);
                        ProfilePoint2D end = ProfilePoint2D.FromPoint(curve.GetEndPoint(1), frame, tolerance);
                        if (start.DistanceTo(end) <= _doc.Application.ShortCurveTolerance)
                        {
                            continue;
                        }

                        ProfileBoundarySegment segment = new ProfileBoundarySegment(start, end);
                        string key = segment.UndirectedKey;
                        if (uniqueSegments.ContainsKey(key))
                        {
                            uniqueSegments.Remove(key);
                        }
                        else
                        {
                            uniqueSegments.Add(key, segment);
                        }
                    }
                }
            }

            // The remaining segments are chained into loops, and loops of fewer than three points
            // are dropped. The loop with the largest absolute area is returned, so loop
            // orientation does not matter; with no loops the result is null.
            return BuildBoundaryLoops(uniqueSegments.Values.ToList())
                .Where(loop => loop.Count >= 3)
                .OrderByDescending(loop => Math.Abs(ProfileLoopArea(loop)))
                .FirstOrDefault();
        }
    }
}
