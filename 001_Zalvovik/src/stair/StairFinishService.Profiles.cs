/*
 * Turns the planar faces of a stair run into closed wall, floor and ceiling profiles and creates
 * the matching Revit elements. In one route, face edges are flattened into along/elevation
 * coordinates of a RunFrame, edges shared by two faces cancel out, the remaining segments are
 * chained into loops, and the largest loop is lifted back to 3D at a fixed across offset. In a
 * second route, face vertices are grouped into stations along the run, each holding a Z span, and
 * turned into stepped or sloped point paths. Both routes and the point cleanup use the document's
 * ShortCurveTolerance as their length threshold, and finished points go through
 * WallProfileValidator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace stair
{
    public partial class StairFinishService
    {
        /// <summary>
        /// Builds a side-wall outline from the outer boundary of the given faces as seen in the
        /// run's along/elevation plane, placed at the given across offset, or returns null when
        /// there are no faces or no closed loop can be formed.
        /// </summary>
        private CurveLoop CreateRunSideBoundaryProfile(
            IReadOnlyCollection<PlanarFace> faces,
            RunFrame frame,
            double across,
            XYZ expectedNormal)
        {
            if (faces.Count == 0)
                return null;

            // The snapping tolerance is eight short-curve tolerances but never less than 1 mm, so
            // endpoints of adjoining faces that differ slightly still get the same 2D key.
            double gridTol = Math.Max(_doc.Application.ShortCurveTolerance * 8, MmToFeet(1));
            var segments = new Dictionary<string, ProfileBoundarySegment>();

            foreach (PlanarFace face in faces)
            {
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                {
                    foreach (Curve curve in loop)
                    {
                        ProfilePoint2D start = ProfilePoint2D.FromPoint(
                            curve.GetEndPoint(0),
                            frame,
                            gridTol);
                        ProfilePoint2D end = ProfilePoint2D.FromPoint(
                            curve.GetEndPoint(1),
                            frame,
                            gridTol);

                        // Edges that collapse in the flattened view, such as edges running purely
                        // across the run, are dropped here so they cannot become zero-length
                        // segments.
                        if (start.DistanceTo(end) <= _doc.Application.ShortCurveTolerance)
                            continue;

                        var segment = new ProfileBoundarySegment(start, end);
                        string key = segment.UndirectedKey;

                        // Keeping segments by undirected key with toggle semantics cancels any
                        // edge that two faces share, leaving only the outer silhouette; an edge
                        // seen three times would survive once.
                        if (segments.ContainsKey(key))
                            segments.Remove(key);
                        else
                            segments.Add(key, segment);
                    }
                }
            }

            // Several loops can come back when the faces form separate islands; only the one with
            // the largest absolute shoelace area is used, and its sign from winding is ignored.
            List<List<ProfilePoint2D>> loops = BuildBoundaryLoops(segments.Values.ToList());
            List<ProfilePoint2D> chosenLoop = loops
                .Where(loop => loop.Count >= 3)
                .OrderByDescending(loop => Math.Abs(ProfileLoopArea(loop)))
                .FirstOrDefault();

            if (chosenLoop == null)
                return null;

            // Each chosen loop repeats its first point at the end, so the 3D list handed to the
            // validator is closed as well.
            List<XYZ> points = chosenLoop
                .Select(point => frame.PointAt(point.Along, across, point.Elevation))
                .ToList();

            return CreateValidatedProfileLoop(points, expectedNormal);
        }

        /// <summary>
        /// Works on a copy and removes the last point only when its key matches the first, so open
        /// lists, single points and empty input come back unchanged.
        /// </summary>
        private static List<ProfilePoint2D> RemoveClosingProfilePoint(
            IList<ProfilePoint2D> points)
        {
            List<ProfilePoint2D> result = points.ToList();

            if (result.Count > 1 && result[0].Key == result[result.Count - 1].Key)
                result.RemoveAt(result.Count - 1);

            return result;
        }

        /// <summary>
        /// Picks the highest or lowest point whose along coordinate lies within tolerance of the
        /// station; First throws InvalidOperationException when no point is that close.
        /// </summary>
        private static ProfilePoint2D FindExtremeProfilePoint(
            IEnumerable<ProfilePoint2D> points,
            double along,
            double tolerance,
            bool upper)
        {
            IEnumerable<ProfilePoint2D> sameStation = points
                .Where(point => Math.Abs(point.Along - along) <= tolerance);

            return upper
                ? sameStation.OrderByDescending(point => point.Elevation).First()
                : sameStation.OrderBy(point => point.Elevation).First();
        }

        /// <summary>
        /// Of the two ways around the loop from start to end, returns the one with the lower mean
        /// elevation, with forward winning ties. If either point is missing from the loop both
        /// paths are empty, AverageElevation yields NaN, the comparison is false, and the empty
        /// backward path is returned.
        /// </summary>
        private static List<ProfilePoint2D> ChooseLowerProfilePath(
            IList<ProfilePoint2D> loop,
            ProfilePoint2D start,
            ProfilePoint2D end)
        {
            List<ProfilePoint2D> forward = GetProfilePath(loop, start, end, true);
            List<ProfilePoint2D> backward = GetProfilePath(loop, start, end, false);

            return AverageElevation(forward) <= AverageElevation(backward)
                ? forward
                : backward;
        }

        /// <summary>
        /// Mirror of ChooseLowerProfilePath that keeps the higher path; ties also go to forward,
        /// and missing points likewise produce an empty result.
        /// </summary>
        private static List<ProfilePoint2D> ChooseUpperProfilePath(
            IList<ProfilePoint2D> loop,
            ProfilePoint2D start,
            ProfilePoint2D end)
        {
            List<ProfilePoint2D> forward = GetProfilePath(loop, start, end, true);
            List<ProfilePoint2D> backward = GetProfilePath(loop, start, end, false);

            return AverageElevation(forward) >= AverageElevation(backward)
                ? forward
                : backward;
        }

        /// <summary>
        /// Walks the cyclic loop from start to end inclusive. With five points, start at index 3
        /// and end at index 1, forward gives 3,4,0,1 and backward gives 3,2,1.
        /// </summary>
        private static List<ProfilePoint2D> GetProfilePath(
            IList<ProfilePoint2D> loop,
            ProfilePoint2D start,
            ProfilePoint2D end,
            bool forward)
        {
            int startIndex = FindProfilePointIndex(loop, start);
            int endIndex = FindProfilePointIndex(loop, end);

            if (startIndex < 0 || endIndex < 0)
                return new List<ProfilePoint2D>();

            var result = new List<ProfilePoint2D>();
            int index = startIndex;

            // The bound of Count plus one steps is enough to reach any index from any other in
            // either direction, so the break always fires before the bound is hit.
            for (int step = 0; step <= loop.Count; step++)
            {
                result.Add(loop[index]);

                if (index == endIndex)
                    break;

                index = forward
                    ? (index + 1) % loop.Count
                    : (index - 1 + loop.Count) % loop.Count;
            }

            return result;
        }

        /// <summary>
        /// Compares by Key rather than by coordinates, so a point that snapped to the same grid key
        /// matches, and the first matching index wins when a key occurs twice.
        /// </summary>
        private static int FindProfilePointIndex(
            IList<ProfilePoint2D> points,
            ProfilePoint2D target)
        {
            for (int index = 0; index < points.Count; index++)
            {
                if (points[index].Key == target.Key)
                    return index;
            }

            return -1;
        }

        private static double AverageElevation(IList<ProfilePoint2D> path)
        {
            // NaN for an empty path makes every comparison in the path choosers false instead of
            // treating the empty path as elevation zero.
            return path.Count == 0
                ? double.NaN
                : path.Average(point => point.Elevation);
        }

        private static void AddProfilePoints2D(
            IList<ProfilePoint2D> target,
            IEnumerable<ProfilePoint2D> points,
            double tolerance)
        {
            foreach (ProfilePoint2D point in points)
                AddProfilePoint2D(target, point, tolerance);
        }

        /// <summary>
        /// Only the last point in the target is checked, so a point close to an earlier
        /// non-adjacent point is still appended.
        /// </summary>
        private static void AddProfilePoint2D(
            IList<ProfilePoint2D> target,
            ProfilePoint2D point,
            double tolerance)
        {
            if (target.Count == 0
                || target[target.Count - 1].DistanceTo(point) > tolerance)
            {
                target.Add(point);
            }
        }

        /// <summary>
        /// Chains undirected segments into closed point loops; each returned loop lists its start
        /// point again at the end.
        /// </summary>
        private static List<List<ProfilePoint2D>> BuildBoundaryLoops(
            IList<ProfileBoundarySegment> segments)
        {
            var loops = new List<List<ProfilePoint2D>>();
            Dictionary<string, List<ProfileBoundarySegment>> adjacency =
                new Dictionary<string, List<ProfileBoundarySegment>>();

            // Every segment is registered under both endpoint keys so the walk can leave a point
            // through a segment in either direction.
            foreach (ProfileBoundarySegment segment in segments)
            {
                AddBoundaryAdjacency(adjacency, segment.Start.Key, segment);
                AddBoundaryAdjacency(adjacency, segment.End.Key, segment);
            }

            HashSet<string> usedSegments = new HashSet<string>();
            foreach (ProfileBoundarySegment startSegment in segments)
            {
                if (usedSegments.Contains(startSegment.UndirectedKey))
                    continue;

                var loop = new List<ProfilePoint2D>
                {
                    startSegment.Start,
                    startSegment.End
                };

                usedSegments.Add(startSegment.UndirectedKey);
                ProfilePoint2D previous = startSegment.Start;
                ProfilePoint2D current = startSegment.End;

                // At a junction where more than two unused segments meet, the straightest
                // continuation is taken, which keeps touching outlines from being merged through
                // their contact point.
                while (current.Key != loop[0].Key)
                {
                    // Indexing the adjacency directly is safe because current is always an
                    // endpoint of some segment and therefore has an entry.
                    ProfileBoundarySegment next =
                        adjacency[current.Key]
                            .Where(candidate => !usedSegments.Contains(candidate.UndirectedKey))
                            .OrderBy(candidate => TurnPenalty(
                                previous,
                                current,
                                candidate.Other(current)))
                            .FirstOrDefault();

                    // A dead end leaves the loop open; the closure test below then discards it
                    // while its segments stay marked as used.
                    if (next == null)
                        break;

                    usedSegments.Add(next.UndirectedKey);
                    ProfilePoint2D nextPoint = next.Other(current);
                    loop.Add(nextPoint);
                    previous = current;
                    current = nextPoint;
                }

                // More than three entries with matching first and last keys means at least three
                // distinct points, so degenerate back-and-forth pairs are rejected.
                if (loop.Count > 3 && loop[0].Key == loop[loop.Count - 1].Key)
                    loops.Add(loop);
            }

            return loops;
        }

        private static void AddBoundaryAdjacency(
            Dictionary<string, List<ProfileBoundarySegment>> adjacency,
            string key,
            ProfileBoundarySegment segment)
        {
            if (!adjacency.TryGetValue(key, out List<ProfileBoundarySegment> values))
            {
                values = new List<ProfileBoundarySegment>();
                adjacency.Add(key, values);
            }

            values.Add(segment);
        }

        /// <summary>
        /// Shoelace sum without a wrap-around term, which is correct only because loops from
        /// BuildBoundaryLoops end with their first point. A unit square listed counter-clockwise
        /// gives +1, clockwise gives -1.
        /// </summary>
        private static double ProfileLoopArea(IList<ProfilePoint2D> points)
        {
            double twiceArea = 0.0;

            for (int index = 0; index < points.Count - 1; index++)
            {
                twiceArea += points[index].Along * points[index + 1].Elevation
                    - points[index + 1].Along * points[index].Elevation;
            }

            return twiceArea / 2.0;
        }

        /// <summary>
        /// Returns the negated cosine of the turn angle: going straight scores -1, a right-angle
        /// turn 0 and a full reversal +1, so ascending order prefers the straightest candidate.
        /// </summary>
        private static double TurnPenalty(
            ProfilePoint2D previous,
            ProfilePoint2D current,
            ProfilePoint2D next)
        {
            ProfilePoint2D incoming = current - previous;
            ProfilePoint2D outgoing = next - current;
            double denominator = incoming.Length * outgoing.Length;

            // A zero-length incoming or outgoing vector has no direction, so that candidate is
            // ranked last instead of dividing by zero.
            if (denominator < 0.0000001)
                return double.MaxValue;

            // Prefer the straightest continuation around the boundary loop.
            return -((incoming.Along * outgoing.Along
                + incoming.Elevation * outgoing.Elevation) / denominator);
        }

        /// <summary>
        /// Groups all face vertices into stations along the run, each recording the minimum and
        /// maximum Z seen near that along value, ordered from start to end.
        /// </summary>
        private List<ProfileStation> BuildProfileStations(
            IEnumerable<PlanarFace> faces,
            RunFrame frame)
        {
            double tolerance = Math.Max(_doc.Application.ShortCurveTolerance * 4, MmToFeet(1));
            var stations = new List<ProfileStation>();

            // Only the start point of each edge is read, which covers every vertex of a closed
            // loop once.
            foreach (XYZ point in faces.SelectMany(GetFacePoints))
            {
                double along = frame.AlongCoordinate(point);
                // A vertex joins the first station within tolerance, not necessarily the nearest,
                // so station order of creation can affect grouping when stations lie close
                // together.
                ProfileStation station = stations.FirstOrDefault(candidate =>
                    Math.Abs(candidate.Along - along) <= tolerance);

                if (station == null)
                    stations.Add(new ProfileStation(along, point.Z));
                else
                    station.Include(point.Z);
            }

            // Stations whose Z span is within ShortCurveTolerance are removed before merging, so
            // single-height points never form a station.
            IEnumerable<ProfileStation> cleaned = stations
                .OrderBy(station => station.Along)
                .Where(station => station.MaxZ - station.MinZ > _doc.Application.ShortCurveTolerance)
                .Aggregate(new List<ProfileStation>(), (result, station) =>
                {
                    if (result.Count == 0)
                    {
                        result.Add(station);
                        return result;
                    }

                    ProfileStation previous = result[result.Count - 1];
                    // Neighbouring stations with the same Z span are folded into the earlier one
                    // via MoveAlong with the later along value. For example, spans 0..1 at along 0
                    // and 0..1 at along 0.9 merge, while 0.5..1.5 at along 1.0 starts a new
                    // station.
                    if (Math.Abs(previous.MinZ - station.MinZ) <= tolerance
                        && Math.Abs(previous.MaxZ - station.MaxZ) <= tolerance)
                    {
                        previous.MoveAlong(station.Along);
                    }
                    else
                    {
                        result.Add(station);
                    }

                    return result;
                });

            return cleaned.ToList();
        }

        /// <summary>
        /// Appends one point per station at the selected elevation; with keepVerticalSteps an extra
        /// corner at the previous elevation is inserted first whenever the height changes.
        /// </summary>
        private void AddSteppedPath(
            IList<XYZ> profilePoints,
            IEnumerable<ProfileStation> stations,
            Func<ProfileStation, double> elevationSelector,
            RunFrame frame,
            double across,
            bool keepVerticalSteps)
        {
            ProfileStation previousStation = null;
            double previousElevation = 0;

            foreach (ProfileStation station in stations)
            {
                double elevation = elevationSelector(station);

                // For stations A at along 0, elevation 0 and B at along 1, elevation 0.5, this
                // produces (0,0), (1,0), (1,0.5), a tread then a riser; without the flag the path
                // would run diagonally from (0,0) to (1,0.5).
                if (previousStation != null
                    && keepVerticalSteps
                    && Math.Abs(elevation - previousElevation)
                    > _doc.Application.ShortCurveTolerance)
                {
                    AddProfilePoint(
                        profilePoints,
                        frame.PointAt(station.Along, across, previousElevation));
                }

                AddProfilePoint(profilePoints, frame.PointAt(station.Along, across, elevation));
                previousStation = station;
                previousElevation = elevation;
            }
        }

        /// <summary>
        /// Replaces the stepped underside with a single straight line from the first station's
        /// lowest point to the last station's lowest point; fewer than two stations add nothing.
        /// </summary>
        private void AddSlopedBottomPath(
            IList<XYZ> profilePoints,
            IList<ProfileStation> stations,
            RunFrame frame,
            double across)
        {
            if (stations.Count < 2)
                return;

            ProfileStation first = stations[0];
            ProfileStation last = stations[stations.Count - 1];
            AddProfilePoint(
                profilePoints,
                frame.PointAt(first.Along, across, first.MinZ));
            AddProfilePoint(
                profilePoints,
                frame.PointAt(last.Along, across, last.MinZ));
        }

        /// <summary>
        /// Creates lines only between consecutive points and adds no closing line back to the first
        /// point; segments within ShortCurveTolerance are skipped.
        /// </summary>
        private List<Curve> CreateProfileLines(IList<XYZ> points)
        {
            var lines = new List<Curve>();

            for (int index = 0; index < points.Count - 1; index++)
            {
                if (points[index].DistanceTo(points[index + 1])
                    > _doc.Application.ShortCurveTolerance)
                {
                    lines.Add(Line.CreateBound(points[index], points[index + 1]));
                }
            }

            // Fewer than three usable lines cannot form a closed wall profile, so the exception
            // stops the caller before element creation.
            if (lines.Count < 3)
                throw new InvalidOperationException("профиль стены получился слишком коротким.");

            return lines;
        }

        /// <summary>
        /// Debug drawing is switched off and the class's Trace is passed along, so validation
        /// messages go to the same log as the rest of the service.
        /// </summary>
        private CurveLoop CreateValidatedProfileLoop(
            IList<XYZ> rawPoints,
            XYZ expectedNormal)
        {
            WallProfileValidator.ValidatedProfile validation =
                WallProfileValidator.ValidatePoints(
                    _doc,
                    rawPoints,
                    expectedNormal,
                    drawDebugProfile: false,
                    trace: Trace);

            return validation.CurveLoop;
        }

        private List<XYZ> CleanProfilePoints(IList<XYZ> rawPoints)
        {
            // Collapse only true duplicate/collinear points.
            var result = new List<XYZ>();

            // First pass drops points within ShortCurveTolerance of the previously kept point; the
            // first point is always kept.
            foreach (XYZ point in rawPoints)
            {
                if (result.Count == 0
                    || point.DistanceTo(result[result.Count - 1])
                    > _doc.Application.ShortCurveTolerance)
                {
                    result.Add(point);
                }
            }

            bool changed = true;
            // The list is treated as cyclic, so a trailing copy of the first point is removed as a
            // zero-length segment against its wrap-around neighbour.
            while (changed && result.Count > 3)
            {
                changed = false;

                // After each removal the scan restarts, because dropping a point changes the
                // neighbours of the points around it.
                for (int index = 0; index < result.Count; index++)
                {
                    XYZ previous = result[(index - 1 + result.Count) % result.Count];
                    XYZ current = result[index];
                    XYZ next = result[(index + 1) % result.Count];

                    XYZ incoming = current - previous;
                    XYZ outgoing = next - current;

                    bool zeroSegment =
                        incoming.GetLength() <= _doc.Application.ShortCurveTolerance
                        || outgoing.GetLength() <= _doc.Application.ShortCurveTolerance;
                    // The cross product of two unit vectors is the sine of the angle between them,
                    // so this catches both straight continuations and full reversals that would
                    // form spikes.
                    bool collinear =
                        !zeroSegment
                        && incoming.Normalize()
                            .CrossProduct(outgoing.Normalize())
                            .GetLength() < 0.0001;

                    if (zeroSegment || collinear)
                    {
                        result.RemoveAt(index);
                        changed = true;
                        break;
                    }
                }
            }

            if (result.Count < 3)
            {
                throw new InvalidOperationException(
                    "после очистки в контуре осталось меньше трех точек.");
            }

            return result;
        }

        /// <summary>
        /// Sums cross products of consecutive position vectors; for a closed list that repeats its
        /// first point, the result is twice the area vector, with direction set by winding. There
        /// is no wrap-around term, so the closing edge is included only when the list repeats its
        /// first point.
        /// </summary>
        private static XYZ CalculateProfileNormal(IList<XYZ> points)
        {
            XYZ normal = XYZ.Zero;

            for (int index = 0; index < points.Count - 1; index++)
                normal = normal + points[index].CrossProduct(points[index + 1]);

            return normal;
        }

        /// <summary>
        /// IsAlmostEqualTo uses Revit's default comparison tolerance, so near-identical consecutive
        /// points from stepped paths collapse into one.
        /// </summary>
        private static void AddProfilePoint(IList<XYZ> points, XYZ point)
        {
            if (points.Count == 0 || !points[points.Count - 1].IsAlmostEqualTo(point))
                points.Add(point);
        }

        /// <summary>
        /// First throws if the face has no edge loops; for faces with openings, the outer boundary
        /// is normally the loop with the largest area.
        /// </summary>
        private static CurveLoop GetLargestLoop(PlanarFace face)
        {
            return face.GetEdgesAsCurveLoops()
                .OrderByDescending(loop => Math.Abs(CurveLoopArea(loop)))
                .First();
        }

        /// <summary>
        /// Each curve is transformed separately and rebuilt into a new loop, so the input loop is
        /// left untouched.
        /// </summary>
        private static CurveLoop TransformLoop(
            CurveLoop loop,
            Transform transform)
        {
            var curves = new List<Curve>();

            foreach (Curve curve in loop)
                curves.Add(curve.CreateTransformed(transform));

            return CurveLoop.Create(curves);
        }

        private CurveLoop ProjectProfileToWallPlane(
            CurveLoop loop,
            RunFrame frame,
            double targetAcross,
            XYZ expectedNormal)
        {
            // The loop's final end point is appended, so the list repeats its start point when the
            // loop is closed.
            List<XYZ> rawPoints = GetLoopPoints(loop);

            if (loop.Any())
                rawPoints.Add(loop.Last().GetEndPoint(1));

            var projected = new List<XYZ>();
            double maxMovedRun = 0.0;

            // Along and Z of each point are kept, and only the across coordinate is replaced by
            // the target, which flattens the outline onto the wall plane.
            foreach (XYZ point in rawPoints)
            {
                double currentAcross = frame.AcrossCoordinate(point);
                double along = frame.AlongCoordinate(point);
                double acrossDelta = Math.Abs(currentAcross - targetAcross);
                // The largest across shift is tracked only for the trace line, as a measure of how
                // far the source profile was from the wall plane.
                maxMovedRun = Math.Max(maxMovedRun, acrossDelta);
                projected.Add(frame.PointAt(along, targetAcross, point.Z));
            }

            Trace(
                "Projected side wall profile to explicit wall plane. "
                + "Points=" + projected.Count
                + ", TargetAcross=" + targetAcross.ToString("R", CultureInfo.InvariantCulture)
                + ", MaxAcrossDeltaBeforeProjection="
                + maxMovedRun.ToString("R", CultureInfo.InvariantCulture)
                + ", ExpectedNormal=" + FormatPoint(expectedNormal));

            return CreateValidatedProfileLoop(projected, expectedNormal);
        }

        /// <summary>
        /// Uses only the start point of each curve, so arcs count as chords. The unit square (0,0),
        /// (1,0), (1,1), (0,1) gives two fan triangles of cross-product length 1 each, for an area
        /// of 1; loops with fewer than three curves give 0.
        /// </summary>
        private static double CurveLoopArea(CurveLoop loop)
        {
            List<XYZ> points = loop.Select(curve => curve.GetEndPoint(0)).ToList();
            if (points.Count < 3)
                return 0.0;

            XYZ origin = points[0];
            XYZ normal = XYZ.Zero;

            for (int index = 1; index < points.Count - 1; index++)
            {
                normal += (points[index] - origin)
                    .CrossProduct(points[index + 1] - origin);
            }

            return normal.GetLength() / 2.0;
        }

        private static XYZ GetFaceCenter(PlanarFace face)
        {
            List<XYZ> points = GetFacePoints(face);
            return GetCenter(points);
        }

        /// <summary>
        /// Without a bounding box, the fallback is the location curve's midpoint by normalized
        /// parameter, and XYZ.Zero when the wall has no location curve.
        /// </summary>
        private static XYZ GetWallCenter(Wall wall)
        {
            var box = wall.get_BoundingBox(null);

            if (box == null)
            {
                LocationCurve location = wall.Location as LocationCurve;
                return location?.Curve.Evaluate(0.5, true) ?? XYZ.Zero;
            }

            return GetCenter(new List<XYZ> { box.Min, box.Max });
        }

        private static List<XYZ> GetFacePoints(PlanarFace face)
        {
            return face.GetEdgesAsCurveLoops()
                .SelectMany(loop => loop.Select(curve => curve.GetEndPoint(0)))
                .ToList();
        }

        /// <summary>
        /// The baseline runs along the whole run at the given across offset and at the level's
        /// elevation; height is held to at least 0.3 feet, with zero base offset and the wall
        /// neither flipped nor structural.
        /// </summary>
        private Wall CreateSideWall(
            RunFrame frame,
            double across,
            WallType wallType,
            Level level,
            double height)
        {
            XYZ start = frame.PointAt(frame.StartAlong, across, level.Elevation);
            XYZ end = frame.PointAt(frame.EndAlong, across, level.Elevation);
            var line = Line.CreateBound(start, end);

            return Wall.Create(
                _doc,
                line,
                wallType.Id,
                level.Id,
                Math.Max(height, 0.3),
                0,
                false,
                false);
        }

        /// <summary>
        /// Passes a single boundary loop, so the floor gets no openings.
        /// </summary>
        private Floor CreateFloor(CurveLoop loop, FloorType floorType, Level level)
        {
            return Floor.Create(
                _doc,
                new List<CurveLoop> { loop },
                floorType.Id,
                level.Id);
        }

        private Ceiling CreateCeiling(
            CurveLoop loop,
            CeilingType ceilingType,
            Level level)
        {
            return Ceiling.Create(
                _doc,
                new List<CurveLoop> { loop },
                ceilingType.Id,
                level.Id);
        }

        /// <summary>
        /// Tries to build a slope arrow from the face; when that fails, a flat ceiling is created
        /// instead and the reported base elevation is the Z of the face center.
        /// </summary>
        private Ceiling CreateSlopedCeiling(
            CurveLoop loop,
            CeilingType ceilingType,
            Level level,
            PlanarFace face,
            out double slopeBaseElevation)
        {
            if (!TryCreateSlopeArrow(
                    face,
                    level.Elevation,
                    out Line slopeArrow,
                    out double slopeAngle,
                    out slopeBaseElevation))
            {
                // This overwrites whatever TryCreateSlopeArrow wrote to the out value, so callers
                // always get an elevation that matches the ceiling that was actually created.
                slopeBaseElevation = GetFaceCenter(face).Z;
                return CreateCeiling(loop, ceilingType, level);
            }

            return Ceiling.Create(
                _doc,
                new List<CurveLoop> { loop },
                ceilingType.Id,
                level.Id,
                slopeArrow,
                slopeAngle);
        }
    }
}
