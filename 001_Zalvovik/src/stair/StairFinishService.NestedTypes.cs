/*
 * Helper types for StairFinishService that turn 3D stair and wall geometry into 2D along/elevation
 * coordinates, either by projecting onto a horizontal axis perpendicular to a profile normal or
 * through a RunFrame built for a stair run. ProfilePoint2D snaps coordinates to a tolerance grid
 * and derives a string key, so points and ProfileBoundarySegment instances can be matched by key
 * equality rather than by raw doubles. The validator checks a projected point loop for crossing
 * segments and can draw the profile as model curves for inspection. A failure preprocessor logs
 * Revit failure messages during transactions and removes warnings, and GetPlanarFaces lazily
 * yields the usable planar faces of an element's solids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace stair
{
    public partial class StairFinishService
    {
        private static partial class WallProfileValidator
        {
            /// <summary>
            /// Bundles a profile's loop, its curve list and its normal; the constructor only stores
            /// the references it receives, so the list is shared with the caller, not copied.
            /// </summary>
            public sealed class ValidatedProfile
            {
                public ValidatedProfile(CurveLoop curveLoop, IList<Curve> curves, XYZ normal)
                {
                    CurveLoop = curveLoop;
                    Curves = curves;
                    Normal = normal;
                }

                public CurveLoop CurveLoop { get; }
                public IList<Curve> Curves { get; }
                public XYZ Normal { get; }
            }

            /// <summary>
            /// Projects the point list onto a vertical plane and adds one error per pair of
            /// non-adjacent segments that properly cross; the caller's error list and log are
            /// appended to, never cleared.
            /// </summary>
            private static void CheckSelfIntersections2D(
                IList<XYZ> points,
                XYZ normal,
                double tolerance,
                IList<string> errors,
                StringBuilder log)
            {
                // Fewer than four points cannot hold two non-adjacent segments, and a near-zero
                // normal gives no projection direction, so both cases pass silently.
                if (points.Count < 4 || normal.GetLength() <= 1e-7)
                    return;

                // The horizontal axis is perpendicular to both the normal and Z; a vertical normal
                // (a horizontal profile) gives a zero cross product, which is reported as an error
                // instead of projecting.
                XYZ projectionAxis = normal.Normalize().CrossProduct(XYZ.BasisZ);
                if (projectionAxis.GetLength() <= 1e-7)
                {
                    errors.Add("Не удалось построить горизонтальную ось 2D-проекции профиля.");
                    return;
                }
                projectionAxis = projectionAxis.Normalize();
                XYZ origin = points[0];

                // Each point becomes (distance along the axis from the first point, absolute Z);
                // the empty key means these points are never matched by key.
                List<ProfilePoint2D> points2D = points.Select(point => new ProfilePoint2D(
                    (point - origin).DotProduct(projectionAxis),
                    point.Z,
                    string.Empty)).ToList();

                // Segment k runs from point k to point k+1, so both loops stop one short of the
                // end; with five points (closed square, last equal to first) the segments are 0..3
                // and only pairs (0,2) and (1,3) are tested.
                for (int i = 0; i < points2D.Count - 1; i++)
                {
                    for (int j = i + 1; j < points2D.Count - 1; j++)
                    {
                        if (Math.Abs(i - j) <= 1)
                            continue;
                        // The first and last segments are also treated as neighbours, as they are
                        // when the list repeats its first point at the end, so their shared point
                        // is not reported as a crossing.
                        if (i == 0 && j == points2D.Count - 2)
                            continue;

                        // The message reports the original 3D points, not the projected ones, so
                        // the segments can be located in the model.
                        if (SegmentsIntersect(points2D[i], points2D[i + 1], points2D[j], points2D[j + 1], tolerance))
                        {
                            errors.Add(
                                "Самопересечение 2D-проекции профиля между сегментами " + i + " и " + j +
                                ". Segment " + i + ": " + FormatPoint(points[i]) + " -> " + FormatPoint(points[i + 1]) +
                                ". Segment " + j + ": " + FormatPoint(points[j]) + " -> " + FormatPoint(points[j + 1]));
                        }
                    }
                }

                log.AppendLine("  CheckSelfIntersections2D completed.");
            }

            /// <summary>
            /// Counts only proper crossings: each segment's endpoints must lie strictly on opposite
            /// sides of the other's line, so touching endpoints, T-junctions and collinear overlaps
            /// within the tolerance return false.
            /// </summary>
            private static bool SegmentsIntersect(ProfilePoint2D a1, ProfilePoint2D a2, ProfilePoint2D b1, ProfilePoint2D b2, double tolerance)
            {
                double d1 = Direction(a1, a2, b1);
                double d2 = Direction(a1, a2, b2);
                double d3 = Direction(b1, b2, a1);
                double d4 = Direction(b1, b2, a2);

                // The tolerance is compared with cross-product values, which are twice a triangle
                // area, so it acts in squared-length units rather than as a distance.
                return ((d1 > tolerance && d2 < -tolerance) || (d1 < -tolerance && d2 > tolerance))
                    && ((d3 > tolerance && d4 < -tolerance) || (d3 < -tolerance && d4 > tolerance));
            }

            /// <summary>
            /// Returns the 2D cross product of (c - a) and (b - a); its sign says which side of
            /// line a→b point c lies on and zero means collinear, e.g. a=(0,0), b=(1,0), c=(0,1)
            /// gives 0·0 - 1·1 = -1.
            /// </summary>
            private static double Direction(ProfilePoint2D a, ProfilePoint2D b, ProfilePoint2D c)
            {
                return (c.Along - a.Along) * (b.Elevation - a.Elevation)
                    - (b.Along - a.Along) * (c.Elevation - a.Elevation);
            }

            /// <summary>
            /// Sums cross products of consecutive position vectors without adding a closing term,
            /// so the result is the area vector only when the last point repeats the first; for the
            /// unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0),(0,0,0) it is (0,0,2), twice the area,
            /// and it is not normalized.
            /// </summary>
            private static XYZ CalculateProfileNormal(IList<XYZ> points)
            {
                XYZ normal = XYZ.Zero;
                for (int i = 0; i < points.Count - 1; i++)
                {
                    normal += points[i].CrossProduct(points[i + 1]);
                }
                return normal;
            }

            /// <summary>
            /// Any exception is passed to trace and swallowed, so a failed drawing never stops the
            /// caller; curves created before the failure stay in the document.
            /// </summary>
            private static void DrawDebugProfile(Document document, IList<Curve> curves, XYZ normal, Action<string> trace)
            {
                try
                {
                    if (curves.Count == 0)
                        return;

                    // The sketch plane passes through the first curve's start point with the given
                    // normal; every curve must lie in that plane for NewModelCurve to accept it,
                    // and a zero normal makes plane creation throw into the catch.
                    Plane plane = Plane.CreateByNormalAndOrigin(normal, curves[0].GetEndPoint(0));
                    SketchPlane sketchPlane = SketchPlane.Create(document, plane);
                    foreach (Curve curve in curves)
                    {
                        document.Create.NewModelCurve(curve, sketchPlane);
                    }
                    trace("Debug wall profile was drawn as ModelCurve. Curves=" + curves.Count);
                }
                catch (Exception ex)
                {
                    trace("Debug wall profile drawing failed." + Environment.NewLine + ex);
                }
            }
        }
        /// <summary>
        /// A local frame for a run: positions are measured along and across from Origin, while
        /// elevation is kept as absolute Z; Length and Width are plain differences, so they go
        /// negative if the bounds are reversed.
        /// </summary>
        private sealed class RunFrame
        {
            public RunFrame(
                XYZ origin,
                XYZ along,
                XYZ across,
                double startAlong,
                double endAlong,
                double minAcross,
                double maxAcross,
                double baseElevation)
            {
                Origin = origin;
                Along = along;
                Across = across;
                StartAlong = startAlong;
                EndAlong = endAlong;
                MinAcross = minAcross;
                MaxAcross = maxAcross;
                BaseElevation = baseElevation;
            }

            public XYZ Origin { get; }
            public XYZ Along { get; }
            public XYZ Across { get; }
            public double StartAlong { get; }
            public double EndAlong { get; }
            public double MinAcross { get; }
            public double MaxAcross { get; }
            public double BaseElevation { get; }
            public double Length { get { return EndAlong - StartAlong; } }
            public double Width { get { return MaxAcross - MinAcross; } }
            public XYZ Center { get { return PointAt((StartAlong + EndAlong) / 2.0, (MinAcross + MaxAcross) / 2.0, BaseElevation); } }

            /// <summary>
            /// Projects onto the Along vector, so the result is a true distance only when Along has
            /// unit length.
            /// </summary>
            public double AlongCoordinate(XYZ point)
            {
                return (point - Origin).DotProduct(Along);
            }

            public double AcrossCoordinate(XYZ point)
            {
                return (point - Origin).DotProduct(Across);
            }

            /// <summary>
            /// Only the horizontal part of the combined vector is kept; the Z of Origin and of the
            /// axes is replaced by the given elevation, so callers pass absolute elevations.
            /// </summary>
            public XYZ PointAt(double along, double across, double elevation)
            {
                XYZ local = Origin + Along.Multiply(along) + Across.Multiply(across);
                return new XYZ(local.X, local.Y, elevation);
            }
        }

        /// <summary>
        /// A point in the run's along/elevation plane; also used as a 2D vector, for which Length
        /// is the distance from (0,0).
        /// </summary>
        private sealed class ProfilePoint2D
        {
            public ProfilePoint2D(double along, double elevation, string key)
            {
                Along = along;
                Elevation = elevation;
                Key = key;
            }

            public double Along { get; }
            public double Elevation { get; }
            public string Key { get; }
            public double Length { get { return Math.Sqrt(Along * Along + Elevation * Elevation); } }

            /// <summary>
            /// Both coordinates are snapped before the key is built, so points within half a
            /// tolerance of the same grid value share one key.
            /// </summary>
            public static ProfilePoint2D FromPoint(XYZ point, RunFrame frame, double tolerance)
            {
                double along = Snap(frame.AlongCoordinate(point), tolerance);
                double elevation = Snap(point.Z, tolerance);
                return new ProfilePoint2D(along, elevation, FormatKey(along, elevation));
            }

            public double DistanceTo(ProfilePoint2D other)
            {
                double da = Along - other.Along;
                double dz = Elevation - other.Elevation;
                return Math.Sqrt(da * da + dz * dz);
            }

            public static ProfilePoint2D operator -(ProfilePoint2D left, ProfilePoint2D right)
            {
                return new ProfilePoint2D(left.Along - right.Along, left.Elevation - right.Elevation, string.Empty);
            }

            /// <summary>
            /// Rounds to the nearest multiple of the tolerance, e.g. 1.234 with 0.01 gives
            /// Math.Round(123.4) = 123, so 1.23; exact halves go to the even multiple, as
            /// Math.Round does by default.
            /// </summary>
            private static double Snap(double value, double tolerance)
            {
                return Math.Round(value / tolerance) * tolerance;
            }

            private static string FormatKey(double along, double elevation)
            {
                // Uses the current culture, unlike ProfileOpening.ToString, so keys are only
                // comparable when built under the same culture.
                return along.ToString("R") + ";" + elevation.ToString("R");
            }
        }

        /// <summary>
        /// An edge between two keyed points that can be looked up regardless of direction.
        /// </summary>
        private sealed class ProfileBoundarySegment
        {
            public ProfileBoundarySegment(ProfilePoint2D start, ProfilePoint2D end)
            {
                Start = start;
                End = end;
                // Ordering the two keys ordinally makes A→B and B→A produce the same key, so a
                // reversed duplicate edge collides with the original in a key lookup.
                UndirectedKey = string.CompareOrdinal(start.Key, end.Key) <= 0
                    ? start.Key + "|" + end.Key
                    : end.Key + "|" + start.Key;
            }

            public ProfilePoint2D Start { get; }
            public ProfilePoint2D End { get; }
            public string UndirectedKey { get; }

            /// <summary>
            /// Compares keys, not references; a point whose key matches neither end still gets
            /// Start back.
            /// </summary>
            public ProfilePoint2D Other(ProfilePoint2D point)
            {
                return point.Key == Start.Key ? End : Start;
            }
        }

        /// <summary>
        /// Axis-aligned rectangle in along/elevation coordinates; ToString uses invariant culture
        /// so log text does not depend on the machine's locale.
        /// </summary>
        private sealed class ProfileOpening
        {
            public ProfileOpening(
                double minAlong,
                double maxAlong,
                double minElevation,
                double maxElevation)
            {
                MinAlong = minAlong;
                MaxAlong = maxAlong;
                MinElevation = minElevation;
                MaxElevation = maxElevation;
            }

            public double MinAlong { get; }
            public double MaxAlong { get; }
            public double MinElevation { get; }
            public double MaxElevation { get; }

            public override string ToString()
            {
                return "Opening[Along " + MinAlong.ToString("R", CultureInfo.InvariantCulture) +
                    ".." + MaxAlong.ToString("R", CultureInfo.InvariantCulture) +
                    ", Elevation " + MinElevation.ToString("R", CultureInfo.InvariantCulture) +
                    ".." + MaxElevation.ToString("R", CultureInfo.InvariantCulture) + "]";
            }
        }

        /// <summary>
        /// Logs every failure message with its severity, definition id, failing element ids and
        /// description, then removes only warnings; errors are left for Revit's normal handling.
        /// </summary>
        private sealed class StairFinishFailurePreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                IList<FailureMessageAccessor> messages = failuresAccessor.GetFailureMessages();
                foreach (FailureMessageAccessor message in messages)
                {
                    FailureSeverity severity = message.GetSeverity();
                    string ids = string.Join(",", message.GetFailingElementIds().Select(FormatElementId));
                    Trace("Revit failure: severity=" + severity +
                        ", id=" + message.GetFailureDefinitionId().Guid +
                        ", failingElementIds=" + ids +
                        ", description=" + message.GetDescriptionText());
                    if (severity == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(message);
                }
                // Continue lets the transaction go on with warnings removed.
                return FailureProcessingResult.Continue;
            }

            private static string FormatElementId(ElementId id)
            {
                return id.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// One position along a run with the lowest and highest elevation seen there; the range
        /// starts as the single elevation passed to the constructor.
        /// </summary>
        private sealed class ProfileStation
        {
            public ProfileStation(double along, double elevation)
            {
                Along = along;
                MinZ = elevation;
                MaxZ = elevation;
            }

            public double Along { get; private set; }
            public double MinZ { get; private set; }
            public double MaxZ { get; private set; }

            public void Include(double elevation)
            {
                MinZ = Math.Min(MinZ, elevation);
                MaxZ = Math.Max(MaxZ, elevation);
            }

            /// <summary>
            /// Changes only the position; the collected Z range is kept, so a moved station keeps
            /// all elevations recorded before the move.
            /// </summary>
            public void MoveAlong(double along)
            {
                Along = along;
            }
        }
        /// <summary>
        /// Возвращает все плоские грани элемента площадью больше 0.01.
        /// </summary>
        private IEnumerable<PlanarFace> GetPlanarFaces(Element element)
        {
            // Fine detail, hidden objects and computed references ensure the faces are complete
            // and can serve as references for elements hosted on them.
            Options options = new Options();
            options.DetailLevel = ViewDetailLevel.Fine;
            options.IncludeNonVisibleObjects = true;
            options.ComputeReferences = true;
            // Geometry is fetched only when enumeration starts, because the method is an iterator.
            GeometryElement geometry = element.get_Geometry(options);

            if (geometry == null)
                yield break;

            foreach (Solid solid in GetSolids(geometry))
            {
                foreach (Face rawFace in solid.Faces)
                {
                    PlanarFace face = rawFace as PlanarFace;
                    // The area threshold is in Revit's internal square feet; non-planar faces are
                    // skipped rather than approximated.
                    if (face == null || face.Area <= 0.01)
                        continue;

                    yield return face;
                }
            }
        }
    }
}
