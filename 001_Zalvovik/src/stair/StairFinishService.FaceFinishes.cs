/*
 * Turns faces of a stair solid into finish elements: floors from horizontal faces, ceilings from
 * underside faces, and profile walls along the run sides. Side faces are picked by their
 * horizontal normal and their position across the run frame. They are then probed for an existing
 * wall in front of them with a short extruded solid, and only walls in
 * _wallIdsExistingBeforeFinish can block a face. Floors and ceilings are sketched at a level's
 * elevation and then raised by a height offset that accounts for their thickness. Profile walls
 * take three transactions: a plain rectangular wall, then an empty profile sketch, then the
 * validated profile projected onto that sketch's plane.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using System.Linq;

namespace stair
{
    public partial class StairFinishService
    {

        /// <summary>
        /// True for a vertical face that faces across the run. After Z is dropped, its normal must
        /// be within about 45 degrees of frame.Across in either direction (|cos| &gt; 0.7), so
        /// faces whose normal points along the run are rejected.
        /// </summary>
        private static bool IsRunSideFace(PlanarFace face, RunFrame frame)
        {
            if (!IsVerticalFace(face)) return false;

            var normal = new XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0).Normalize();
            return Math.Abs(normal.DotProduct(frame.Across)) > 0.7;
        }

        /// <summary>
        /// Picks a side face on one edge of the run. With maxSide its normal must point toward
        /// +Across and its average across coordinate must lie near frame.MaxAcross; without it, the
        /// face must point toward −Across and lie near MinAcross.
        /// </summary>
        private static bool IsRunOuterSideFace(PlanarFace face, RunFrame frame, bool maxSide)
        {
            if (!IsRunSideFace(face, frame))
            {
                return false;
            }

            var normal = new XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0).Normalize();
            var normalAcross = normal.DotProduct(frame.Across);
            // IsRunSideFace already required |dot| > 0.7, so these two checks in effect only test
            // the sign of the normal against the requested side.
            if (maxSide && normalAcross < 0.6)
            {
                return false;
            }

            if (!maxSide && normalAcross > -0.6)
            {
                return false;
            }

            var targetAcross = maxSide ? frame.MaxAcross : frame.MinAcross;
            // Tolerance is 8% of the run width, but never under 50 mm (50/304.8 ft). Example: a
            // 3.937 ft (1.2 m) run gives 0.315 ft, about 96 mm. A 1.64 ft run would give 0.131 ft,
            // so the 0.164 ft minimum applies instead.
            var tolerance = Math.Max(frame.Width * 0.08, 50.0 / 304.8);
            // The across coordinates of the face's points are averaged, so the face is placed by
            // its middle across the run rather than by its nearest or farthest point.
            var faceAcross = GetFacePoints(face).Average(point => frame.AcrossCoordinate(point));
            return Math.Abs(faceAcross - targetAcross) <= tolerance;
        }

        /// <summary>
        /// Probes with the face's own normal. A check that fails with an exception reports not
        /// blocked, so such a face counts as open.
        /// </summary>
        private bool IsSideFaceOpenForFinish(PlanarFace face)
        {
            return !IsSideFaceAdjacentToExistingWall(face, face.FaceNormal);
        }

        /// <summary>
        /// Judges a run side made of several faces by area: it is open only if faces next to an
        /// existing wall cover less than half of the total. Example: faces of 3 and 1 ft² with only
        /// the 3 ft² face blocked give a ratio of 0.75, so the side is closed. An empty collection
        /// or zero total area returns false before the division.
        /// </summary>
        private bool IsRunSideOpenForFinish(IReadOnlyCollection<PlanarFace> faces, XYZ outwardNormal)
        {
            var totalArea = faces.Sum(face => face.Area);
            if (totalArea <= 0) return false;

            // Every face is probed with the side's shared outwardNormal, not with its own normal.
            var blockedArea = faces
                .Where(face => IsSideFaceAdjacentToExistingWall(face, outwardNormal))
                .Sum(face => face.Area);
            var blockedRatio = blockedArea / totalArea;

            Trace($"Run side wall openness check. FaceCount={faces.Count}, TotalArea={totalArea.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, BlockedArea={blockedArea.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, BlockedRatio={blockedRatio.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            return blockedRatio < 0.5;
        }

        /// <summary>
        /// Extrudes the face's largest loop outward by WallAdjacencyProbeDepth and looks for a wall
        /// instance that intersects this probe solid. Only ids in _wallIdsExistingBeforeFinish
        /// count, so other walls that touch the probe do not block the face.
        /// </summary>
        private bool IsSideFaceAdjacentToExistingWall(PlanarFace face, XYZ outwardNormal)
        {
            try
            {
                var direction = new XYZ(outwardNormal.X, outwardNormal.Y, 0);
                // Only the horizontal part of outwardNormal is used. If that part is nearly zero
                // (length ≤ 0.0001), the face normal is used as it is, even when it is not
                // horizontal.
                if (direction.GetLength() <= 0.0001)
                {
                    direction = face.FaceNormal;
                }

                direction = direction.Normalize();
                var probeSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { GetLargestLoop(face) },
                    direction,
                    WallAdjacencyProbeDepth);
                var filter = new ElementIntersectsSolidFilter(probeSolid);

                var blockingWallId = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .WherePasses(filter)
                    .Select(element => element.Id)
                    .FirstOrDefault(id => _wallIdsExistingBeforeFinish.Contains(id));
                // FirstOrDefault returns null when no listed wall intersects the probe, so in
                // practice the null test decides the result.
                var isBlocked = blockingWallId != null && blockingWallId != ElementId.InvalidElementId;

                if (isBlocked)
                {
                    Trace($"Side face is adjacent to existing wall. FaceCenter={FormatPoint(GetFaceCenter(face))}, FaceNormal={FormatPoint(face.FaceNormal)}, ProbeDirection={FormatPoint(direction)}, BlockingWallId={blockingWallId}");
                }

                return isBlocked;
            }
            catch (Exception ex)
            {
                // A failure while building the probe or collecting walls is logged and reported as
                // not blocked.
                TraceException($"Side face adjacency check failed. FaceCenter={FormatPoint(GetFaceCenter(face))}", ex);
                return false;
            }
        }

        /// <summary>
        /// Every face point must lie inside the axis-aligned box widened by 1 mm (1/304.8 ft) on
        /// each side; one point outside rejects the face. A null box sets no limit.
        /// </summary>
        private static bool IsFaceInsideBounds(PlanarFace face, BoundingBoxXYZ bounds)
        {
            if (bounds == null)
            {
                return true;
            }

            var tolerance = 1.0 / 304.8;
            foreach (var point in GetFacePoints(face))
            {
                if (point.X < bounds.Min.X - tolerance ||
                    point.X > bounds.Max.X + tolerance ||
                    point.Y < bounds.Min.Y - tolerance ||
                    point.Y > bounds.Max.Y + tolerance ||
                    point.Z < bounds.Min.Z - tolerance ||
                    point.Z > bounds.Max.Z + tolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sketches the largest loop flattened to the level at or below the face centre. The height
        /// offset is then set so the floor's target elevation is the face elevation plus the floor
        /// type's thickness. Example: a face at 10 ft, a level at 8 ft and a thickness of 0.1 ft
        /// give an offset of 2.1 ft.
        /// </summary>
        private Floor CreateFloorFromHorizontalFace(PlanarFace face, FloorType floorType)
        {
            var faceElevation = GetFaceCenter(face).Z;
            var level = FindLevelAtOrBelow(faceElevation);
            var floor = CreateFloor(ProjectLoopToElevation(GetLargestLoop(face), level.Elevation), floorType, level);
            var floorThickness = GetHostTypeThickness(floorType);
            var targetElevation = faceElevation + floorThickness;
            SetHeightOffset(floor, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, targetElevation - level.Elevation);
            Trace($"Floor finish elevation adjusted. FaceElevation={faceElevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, LevelId={FormatElementIdValue(level.Id)}, LevelElevation={level.Elevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, FloorThickness={floorThickness.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, TargetElevation={targetElevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            return floor;
        }

        /// <summary>
        /// Uses the level nearest the face centre, which may lie above or below it. A face whose
        /// normal is within about 2.6 degrees of vertical (|Z| &gt; 0.999) gets a flat ceiling. Any
        /// other face gets a sloped ceiling, and the sketch plane elevation reported by
        /// CreateSlopedCeiling replaces the face centre as the reference. The offset places the
        /// target one thickness below the reference: a reference of 12 ft, a thickness of 0.05 ft
        /// and a level at 10 ft give 1.95 ft.
        /// </summary>
        private Ceiling CreateCeilingFromBottomFace(PlanarFace face, CeilingType ceilingType)
        {
            var faceElevation = GetFaceCenter(face).Z;
            var level = FindNearestLevel(faceElevation);
            var sketchPlaneElevation = faceElevation;
            var ceiling = Math.Abs(face.FaceNormal.Z) > 0.999
                ? CreateCeiling(ProjectLoopToElevation(GetLargestLoop(face), level.Elevation), ceilingType, level)
                : CreateSlopedCeiling(ProjectLoopToElevation(GetLargestLoop(face), level.Elevation), ceilingType, level, face, out sketchPlaneElevation);
            var ceilingThickness = GetHostTypeThickness(ceilingType);
            var referenceElevation = Math.Abs(face.FaceNormal.Z) > 0.999 ? faceElevation : sketchPlaneElevation;
            var targetElevation = referenceElevation - ceilingThickness;
            SetHeightOffset(ceiling, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, targetElevation - level.Elevation);
            Trace($"Ceiling finish elevation adjusted. FaceElevation={faceElevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, CeilingThickness={ceilingThickness.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, ReferenceElevation={referenceElevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, TargetElevation={targetElevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            return ceiling;
        }

        /// <summary>
        /// Moves the largest loop outward along the face normal by half the wall type's width, so
        /// the profile lies half a wall width in front of the face. The wall is hosted on the level
        /// nearest the loop's lowest point, and the loop is validated against the face normal
        /// before the wall is built.
        /// </summary>
        private Wall CreateProfileWallFromFace(PlanarFace face, WallType wallType)
        {
            var loop = GetLargestLoop(face);
            var wallCenterOffset = face.FaceNormal.Multiply(wallType.Width / 2.0);
            var transform = Transform.CreateTranslation(wallCenterOffset);
            loop = TransformLoop(loop, transform);

            var minZ = GetLoopPoints(loop).Min(point => point.Z);
            var level = FindNearestLevel(minZ);
            var validatedProfile = WallProfileValidator.ValidateLoop(_doc, loop, face.FaceNormal, false, Trace);
            return CreateWallByProfile(level, wallType, validatedProfile.Curves, validatedProfile.Normal);
        }

        /// <summary>
        /// Builds the side outline of a run. The boundary envelope outline is tried first. If it
        /// returns null or throws, the exception is logged and the outline is rebuilt from profile
        /// stations.
        /// </summary>
        private CurveLoop CreateRunSideProfile(IEnumerable<PlanarFace> faces, RunFrame frame, double across, XYZ expectedNormal)
        {
            var faceList = faces.ToList();
            try
            {
                var boundaryEnvelopeProfile = CreateRunSideBoundaryEnvelopeProfile(faceList, frame, across, expectedNormal);
                if (boundaryEnvelopeProfile != null)
                {
                    return boundaryEnvelopeProfile;
                }
            }
            catch (Exception ex)
            {
                TraceException("Boundary envelope profile failed. Falling back to station profile.", ex);
            }

            // The station fallback needs at least two stations; with fewer it throws
            // InvalidOperationException.
            var stations = BuildProfileStations(faceList, frame);
            if (stations.Count < 2)
            {
                throw new InvalidOperationException("недостаточно точек для ступенчатого профиля.");
            }

            var points = new List<XYZ>();
            // Points run forward along the sloped bottom, then back over the stations in reverse,
            // stepping along each station's MaxZ, so the two paths form one outline.
            AddSlopedBottomPath(points, stations, frame, across);
            AddSteppedPath(points, stations.AsEnumerable().Reverse(), s => s.MaxZ, frame, across, true);
            var loop = CreateValidatedProfileLoop(points, expectedNormal);
            Trace($"Run side profile source=sloped bottom and stepped top. StationCount={stations.Count}, PointCount={points.Count}");
            return loop;
        }

        /// <summary>
        /// Like CreateProfileWallFromFace, but for an outline that is already built: the loop is
        /// not shifted by half the wall width, and expectedNormal takes the place of a face normal.
        /// </summary>
        private Wall CreateProfileWallFromLoop(CurveLoop loop, WallType wallType, XYZ expectedNormal)
        {
            var minZ = GetLoopPoints(loop).Min(point => point.Z);
            var level = FindNearestLevel(minZ);
            var validatedProfile = WallProfileValidator.ValidateLoop(_doc, loop, expectedNormal, false, Trace);
            return CreateWallByProfile(level, wallType, validatedProfile.Curves, validatedProfile.Normal);
        }

        /// <summary>
        /// Every wall this file creates goes through this method and on to the sketch path below.
        /// </summary>
        private Wall CreateWallByProfile(Level level, WallType wallType, IList<Curve> profile, XYZ normal)
        {
            Trace($"Wall.Create profile call. Curves={profile.Count}, LevelId={level.Id?.ToString()}, WallTypeId={wallType.Id?.ToString()}, Normal={FormatPoint(normal)}");
            return CreateWallByProfileSketch(level, wallType, profile, normal);
        }

        /// <summary>
        /// Builds the wall in three transactions, in an order that matters. First a rectangular
        /// wall is created, so that a profile sketch can exist. Next the sketch is created and
        /// regenerated, so that its sketch plane can be read. Last the profile is projected onto
        /// that plane, its curves replace the sketch's curves, and the model is regenerated. A
        /// missing wall, SketchId or sketch throws InvalidOperationException.
        /// </summary>
        private Wall CreateWallByProfileSketch(Level level, WallType wallType, IList<Curve> profile, XYZ normal)
        {
            // The curves are validated again here, because callers hand this method a plain curve
            // list.
            var validatedProfile = WallProfileValidator.ValidateLoop(_doc, CurveLoop.Create(profile), normal, false, Trace);
            var wallLine = CreateProfileWallBaseLine(level, validatedProfile.Curves, normal, out var initialHeight);
            // The base offset is the profile's lowest Z above the level, so the rectangle starts
            // at the bottom of the profile.
            var baseElevation = validatedProfile.Curves.SelectMany(curve => new[] { curve.GetEndPoint(0).Z, curve.GetEndPoint(1).Z }).Min();
            var baseOffset = baseElevation - level.Elevation;
            Trace($"Sketch profile wall base prepared. WallTypeId={wallType.Id?.ToString()}, LevelId={level.Id?.ToString()}, LevelElevation={level.Elevation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, StartPoint={FormatPoint(wallLine.GetEndPoint(0))}, EndPoint={FormatPoint(wallLine.GetEndPoint(1))}, InitialHeight={initialHeight.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, BaseOffset={baseOffset.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, ShortCurveTolerance={_doc.Application.ShortCurveTolerance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");

            var wall = ExecuteInTransaction("Создание прямоугольной стены для профиля лестницы", () =>
            {
                var createdWall = Wall.Create(_doc, wallLine, wallType.Id, level.Id, initialHeight, baseOffset, false, false);
                DisableWallEndJoins(createdWall);
                return createdWall;
            });

            ExecuteInTransaction("Создание sketch профиля стены лестницы", () =>
            {
                Trace($"CreateProfileSketch transaction start. WallId={wall.Id?.ToString()}, CurrentSketchId={wall.SketchId?.ToString()}");
                if (!wall.CanHaveProfileSketch())
                {
                    throw new InvalidOperationException("Created wall cannot have profile sketch.");
                }

                if (wall.SketchId != ElementId.InvalidElementId)
                {
                    wall.RemoveProfileSketch();
                }

                wall.CreateProfileSketch();
                Trace($"CreateProfileSketch called. WallId={wall.Id?.ToString()}, NewSketchId={wall.SketchId?.ToString()}");
                _doc.Regenerate();
                Trace($"CreateProfileSketch regeneration completed. WallId={wall.Id?.ToString()}, SketchId={wall.SketchId?.ToString()}");
            });

            // The wall is fetched again by id after the transaction, so SketchId is read from the
            // regenerated element.
            wall = _doc.GetElement(wall.Id) as Wall;
            if (wall == null)
            {
                throw new InvalidOperationException("Wall was not found after CreateProfileSketch.");
            }

            Trace($"Wall reloaded after CreateProfileSketch. WallId={wall.Id?.ToString()}, SketchId={wall.SketchId?.ToString()}");
            if (wall.SketchId == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("После CreateProfileSketch стена не получила корректный SketchId.");
            }

            var profileSketch = TryGetElement(wall.SketchId, "wall profile sketch") as Sketch;
            if (profileSketch == null)
            {
                throw new InvalidOperationException("Failed to create or get wall profile sketch.");
            }

            // The profile is projected onto the plane the sketch actually received. That plane
            // follows the wall's base line and can differ slightly from the profile's own plane.
            var projectedProfile = ProjectProfileCurvesToSketchPlane(validatedProfile.Curves, profileSketch.SketchPlane, normal);
            ReplaceWallProfileSketchCurves(wall, profileSketch, projectedProfile);
            ExecuteInTransaction("Регенерация профильной стены лестницы", () => _doc.Regenerate());
            return wall;
        }

        /// <summary>
        /// Derives the base line and height from a vertical profile. The horizontal axis is normal
        /// × Z, each endpoint is measured along it from the first endpoint, and the line spans the
        /// smallest to the largest value at the level's elevation. Example: normal (0,1,0) gives
        /// axis (1,0,0), and endpoints from X 2 to X 10 give a line from X 2 to X 10. A normal with
        /// no horizontal part, or a span no longer than ShortCurveTolerance, throws.
        /// </summary>
        private Line CreateProfileWallBaseLine(Level level, IList<Curve> profile, XYZ normal, out double initialHeight)
        {
            var points = profile
                .SelectMany(curve => new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                .ToList();
            var horizontalAxis = normal.Normalize().CrossProduct(XYZ.BasisZ);
            if (horizontalAxis.GetLength() <= 0.0000001)
            {
                throw new InvalidOperationException("Не удалось определить горизонтальную ось стены по normal профиля.");
            }

            horizontalAxis = horizontalAxis.Normalize();
            var origin = points[0];
            var minAxis = points.Min(point => (point - origin).DotProduct(horizontalAxis));
            var maxAxis = points.Max(point => (point - origin).DotProduct(horizontalAxis));
            var minZ = points.Min(point => point.Z);
            var maxZ = points.Max(point => point.Z);

            if (maxAxis - minAxis <= _doc.Application.ShortCurveTolerance)
            {
                throw new InvalidOperationException("Базовая линия стены по профилю выродилась.");
            }

            // The height is the profile's Z range, but at least 100 times ShortCurveTolerance, so
            // a flat profile never gives a wall of zero height.
            initialHeight = Math.Max(maxZ - minZ, _doc.Application.ShortCurveTolerance * 100);
            var startPoint = origin + horizontalAxis.Multiply(minAxis);
            var endPoint = origin + horizontalAxis.Multiply(maxAxis);
            return Line.CreateBound(
                new XYZ(startPoint.X, startPoint.Y, level.Elevation),
                new XYZ(endPoint.X, endPoint.Y, level.Elevation));
        }

        /// <summary>
        /// Keeps only each curve's start point plus the last curve's end point, so for a closed
        /// loop the first point appears again at the end, and any shape between the endpoints is
        /// lost. Each point is moved along the plane normal by its signed distance to the plane,
        /// and the largest distance is logged. The points are then rebuilt into curves, and those
        /// curves are checked to lie on the plane.
        /// </summary>
        private IList<Curve> ProjectProfileCurvesToSketchPlane(IList<Curve> profile, SketchPlane sketchPlane, XYZ expectedNormal)
        {
            var plane = sketchPlane.GetPlane();
            var points = profile.Select(curve => curve.GetEndPoint(0)).ToList();
            if (profile.Count > 0)
            {
                points.Add(profile[profile.Count - 1].GetEndPoint(1));
            }

            var projectedPoints = new List<XYZ>();
            var maxDistanceBefore = 0.0;
            var planeNormal = plane.Normal.Normalize();
            foreach (var point in points)
            {
                var distanceToPlane = (point - plane.Origin).DotProduct(planeNormal);
                maxDistanceBefore = Math.Max(maxDistanceBefore, Math.Abs(distanceToPlane));
                projectedPoints.Add(point - planeNormal.Multiply(distanceToPlane));
            }

            Trace($"Project profile curves to wall sketch plane. SketchPlaneOrigin={FormatPoint(plane.Origin)}, SketchPlaneNormal={FormatPoint(plane.Normal)}, ExpectedNormal={FormatPoint(expectedNormal)}, MaxDistanceBeforeProjection={maxDistanceBefore.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            var validatedProfile = WallProfileValidator.ValidatePoints(_doc, projectedPoints, plane.Normal, false, Trace);
            CheckProfileCurvesOnSketchPlane(validatedProfile.Curves, plane);
            return validatedProfile.Curves;
        }

        /// <summary>
        /// Throws at the first curve endpoint whose distance from the plane is more than
        /// ShortCurveTolerance (at least 0.00001 ft); the message names the curve index, the
        /// endpoint and the distance.
        /// </summary>
        private void CheckProfileCurvesOnSketchPlane(IList<Curve> curves, Plane plane)
        {
            var tolerance = Math.Max(_doc.Application.ShortCurveTolerance, 0.00001);
            for (var i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                for (var endpointIndex = 0; endpointIndex < 2; endpointIndex++)
                {
                    var endpoint = curve.GetEndPoint(endpointIndex);
                    var distance = Math.Abs((endpoint - plane.Origin).DotProduct(plane.Normal.Normalize()));
                    if (distance > tolerance)
                    {
                        throw new InvalidOperationException($"Кривая профиля не лежит в плоскости sketch. Curve={i}, endpoint={endpointIndex}, distance={distance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}, point={FormatPoint(endpoint)}");
                    }
                }
            }
        }
    }
}
