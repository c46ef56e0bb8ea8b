/*
 * Builds one finish solid over all riser faces of a stair and stores it as a single DirectShape in
 * the floors category, tagged with the stair id so it can be found and replaced later. For each
 * run it derives a plan frame from the footprint and stairs path. It keeps vertical faces that
 * face along the run and span most of its width, extrudes each by the finish thickness and finds
 * its room by probing points on both sides. Pieces are gathered first; inside the transaction the
 * stair's existing riser finishes are deleted before the new shape is created and its parameters
 * set. Problems become messages on the result instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace stair
{
    public partial class StairFinishService
    {
        // Создает отделку подступенков одним элементом по всей отделке
        private void CreateStairRiserFinish(Stairs stair, BoundingBoxXYZ stairBounds, StairFinishOptions options, StairFinishResult result)
        {
            // Both option checks return before any geometry or document change, so an incomplete
            // option set only adds a message and leaves the existing finish in place.
            if (string.IsNullOrWhiteSpace(options.RiserFinishTypeName))
            {
                result.Messages.Add("Отделка подступенков пропущена: не задано имя типа.");
                return;
            }

            if (options.RiserFinishThicknessMm <= 0)
            {
                result.Messages.Add("Отделка подступенков пропущена: толщина должна быть больше нуля.");
                return;
            }

            // Revit lengths are in feet and a foot is 304.8 mm, so a 20 mm finish becomes about
            // 0.0656 ft.
            double thickness = options.RiserFinishThicknessMm / 304.8;
            var pieces = new List<RiserFinishPiece>();
            // Rooms are collected once and materialized so that every face reuses the same list
            // instead of rerunning the collector.
            List<Room> rooms = GetCandidateRooms().ToList();
            int skippedFaces = 0;

            foreach (ElementId runId in stair.GetStairsRuns())
            {
                if (_doc.GetElement(runId) is not StairsRun run)
                    continue;

                // A run is skipped silently when no frame can be built, for example with fewer
                // than four straight footprint edges or a degenerate length or width.
                if (!TryGetRunFrame(run, out RunFrame frame))
                    continue;

                // Sorting by the average along-run coordinate keeps pieces in step order within a
                // run; runs follow the order the stair returns them.
                List<PlanarFace> faces = GetPlanarFaces(run)
                    .Where(face => IsFaceInsideBounds(face, stairBounds))
                    .Where(face => IsRunRiserFace(face, frame))
                    .OrderBy(face => GetRiserAlongCoordinate(face, frame))
                    .ToList();

                foreach (PlanarFace face in faces)
                {
                    // A failing face is counted and traced but does not stop the remaining faces
                    // or runs.
                    try
                    {
                        Solid solid = CreateRiserSolid(face, thickness);
                        // Null or zero-volume solids are dropped without being counted as skipped
                        // faces.
                        if (solid is null || solid.Volume <= 0)
                            continue;

                        Room room = FindRoomForRiserFace(face, rooms);
                        pieces.Add(new RiserFinishPiece
                        {
                            Solid = solid,
                            Area = face.Area,
                            Room = room,
                            Center = GetFaceCenter(face),
                            Normal = face.FaceNormal
                        });
                    }
                    catch (Exception ex)
                    {
                        skippedFaces++;
                        TraceException("Riser face skipped during DirectShape solid creation.", ex);
                    }
                }
            }

            // Returning before the transaction means an old finish for this stair is kept when no
            // new riser faces qualify.
            if (pieces.Count == 0)
            {
                result.Messages.Add($"Отделка подступенков лестницы Id {FormatElementIdValue(stair.Id)} не создана: подходящие подступенки не найдены.");
                return;
            }

            try
            {
                ExecuteInTransaction("Создание отделки подступенков лестницы", () =>
                {
                    string floorScheduleNumber = GetRiserScheduleNumberForComposition(options.RiserFloorComposition);
                    // Deleting inside the same delegate, just before creation, makes a rerun
                    // replace the stair's finish instead of adding a second one.
                    DeleteExistingRiserFinishes(stair.Id);

                    string stairIdValue = FormatElementIdValue(stair.Id);
                    var directShape = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_Floors));
                    // ApplicationId and ApplicationDataId are exactly what
                    // DeleteExistingRiserFinishes matches on; changing either value stops later
                    // runs from finding and replacing this element.
                    directShape.ApplicationId = RiserFinishApplicationId;
                    directShape.ApplicationDataId = stairIdValue;
                    directShape.Name = options.RiserFinishTypeName.Trim();
                    // All pieces from all runs go into one shape, so the stair gets a single
                    // finish element.
                    directShape.SetShape(pieces.Select(piece => (GeometryObject)piece.Solid).ToList());

                    // Rooms are taken from the per-face detection done earlier, deduplicated and
                    // ordered by level and number.
                    List<Room> detectedRooms = FindRoomsForRiserPieces(pieces);
                    FillRoomListParameter(directShape, detectedRooms);
                    SetStringParameter(directShape, FinishElementParameterName, YesValue);
                    // The area is the sum of the original riser face areas in square feet, not the
                    // surface area of the extruded solids.
                    SetDoubleParameter(directShape, FinishAreaParameterName, pieces.Sum(piece => piece.Area));
                    SetStringParameter(directShape, FloorScheduleNumberParameterName, floorScheduleNumber);
                    SetStringParameter(directShape, FloorScheduleCompositionParameterName, options.RiserFloorComposition);
                    SetStringParameter(directShape, StairFinishFlagParameterName, YesValue);
                    SetFloorCompositionForRiserFinish(directShape, options.RiserFloorComposition);
                    result.CreatedRiserFinishes++;

                    Trace("Riser DirectShape created as single stair element. StairId=" + stairIdValue +
                          ", DetectedRooms=" + string.Join("; ", detectedRooms.Select(room => room.Number)) +
                          ", PieceCount=" + pieces.Count +
                          ", Area=" + pieces.Sum(piece => piece.Area).ToString("R", CultureInfo.InvariantCulture));
                });
            }
            catch (Exception ex)
            {
                // The catch returns, so the success trace below only runs after the transaction
                // delegate finished without throwing.
                TraceException("Riser DirectShape creation failed. StairId=" + FormatElementIdValue(stair.Id), ex);
                result.Messages.Add($"Отделка подступенков лестницы Id {FormatElementIdValue(stair.Id)} не создана: {ex.Message}");
                return;
            }

            Trace("Riser DirectShape created. StairId=" + FormatElementIdValue(stair.Id) +
                  ", PieceCount=" + pieces.Count +
                  ", SkippedFaces=" + skippedFaces +
                  ", Thickness=" + thickness.ToString("R", CultureInfo.InvariantCulture) +
                  ", Name=" + options.RiserFinishTypeName);
        }

        /// <summary>
        /// Extrudes the face's largest loop along its own normal by the thickness, so the solid
        /// starts on the riser surface and grows toward the side the normal points to.
        /// </summary>
        private Solid CreateRiserSolid(PlanarFace face, double thickness)
        {
            CurveLoop loop = GetLargestLoop(face);
            XYZ normal = face.FaceNormal;
            // Throwing here is caught by the per-face handler in CreateStairRiserFinish, which
            // counts the face as skipped.
            if (normal.GetLength() <= 0.0001)
                throw new InvalidOperationException("у грани подступенка не удалось определить нормаль.");

            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, normal.Normalize(), thickness);
        }

        /// <summary>
        /// Only placed rooms count: positive area, a location, and the working phase; the
        /// enumerable is lazy and is materialized by the caller.
        /// </summary>
        private IEnumerable<Room> GetCandidateRooms()
        {
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(room => room != null)
                .Where(room => room.Area > 0)
                .Where(room => room.Location != null)
                .Where(IsRoomFinishSpace);
        }

        /// <summary>Rooms of the working phase, compared by its display name as the add-in's other room collectors do.</summary>
        private static bool IsRoomFinishSpace(Room room)
            => room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsValueString() == Zalvovik.Settings.Default.phasename;

        private static double MmToFeet(double millimetres) => millimetres / 304.8;

        /// <summary>
        /// Picks a room by voting: each base point is moved 50, 100 and 200 mm to both sides of the
        /// face, and each probe adds a vote to every room containing it. With four base points that
        /// is 24 probes; a room in front hit by all 12 front probes beats one behind hit by 8.
        /// </summary>
        private Room FindRoomForRiserFace(PlanarFace face, IReadOnlyCollection<Room> rooms)
        {
            if (face is null || rooms is null || rooms.Count == 0)
                return null;

            // The normal is flattened to plan so probes move horizontally and keep each base
            // point's height.
            var faceNormal = new XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0);
            if (faceNormal.GetLength() <= 0.0001)
                return null;

            faceNormal = faceNormal.Normalize();

            var scores = new Dictionary<ElementId, int>();
            var scoreRooms = new Dictionary<ElementId, Room>();
            List<XYZ> basePoints = GetRiserRoomProbeBasePoints(face);
            double[] offsets =
            {
                50 / 304.8,
                100 / 304.8,
                200 / 304.8
            };

            foreach (XYZ basePoint in basePoints)
            {
                foreach (double offset in offsets)
                {
                    ScoreRiserRoomProbe(basePoint + faceNormal.Multiply(offset), rooms, scores, scoreRooms);
                    ScoreRiserRoomProbe(basePoint - faceNormal.Multiply(offset), rooms, scores, scoreRooms);
                }
            }

            if (scores.Count == 0)
            {
                Trace("Room for riser face was not found. Center=" + FormatPoint(GetFaceCenter(face)) +
                      ", Normal=" + FormatPoint(face.FaceNormal) +
                      ", Area=" + face.Area.ToString("R", CultureInfo.InvariantCulture));
                return null;
            }

            // When several rooms share the top score one of them is returned and the ambiguity is
            // only traced, with no further tie-breaking.
            KeyValuePair<ElementId, int> best = scores
                .OrderByDescending(pair => pair.Value)
                .First();
            int bestScoreCount = scores.Count(pair => pair.Value == best.Value);
            if (bestScoreCount > 1)
            {
                Trace("Riser face room detection is ambiguous. Center=" + FormatPoint(GetFaceCenter(face)) +
                      ", BestScore=" + best.Value +
                      ", CandidateCount=" + bestScoreCount);
            }

            Room room = scoreRooms[best.Key];
            Trace("Room for riser face found. Room=" + room.Number +
                  ", Score=" + best.Value +
                  ", Center=" + FormatPoint(GetFaceCenter(face)) +
                  ", Area=" + face.Area.ToString("R", CultureInfo.InvariantCulture));
            return room;
        }

        /// <summary>
        /// Rooms are keyed by formatted id, so a room hit by many pieces appears once; rooms
        /// without a level sort as elevation 0.
        /// </summary>
        private List<Room> FindRoomsForRiserPieces(IReadOnlyCollection<RiserFinishPiece> pieces)
        {
            var roomsById = new Dictionary<string, Room>();
            foreach (Room room in pieces.Select(piece => piece.Room).Where(room => room != null))
            {
                roomsById[FormatElementIdValue(room.Id)] = room;
            }

            return roomsById.Values
                .OrderBy(room => room.Level?.Elevation ?? 0)
                .ThenBy(room => room.Number)
                .ToList();
        }

        /// <summary>
        /// Puts the probe height half the room's unbounded height above its location point, clamped
        /// to 300–1500 mm: 2700 mm gives 1350, 400 gives 300, 4000 gives 1500.
        /// </summary>
        private static bool TryGetRoomProbeZ(Room room, out double probeZ)
        {
            probeZ = 0;
            if (!(room?.Location is LocationPoint point))
                return false;

            double probeOffset = Math.Min(Math.Max(room.UnboundedHeight / 2.0, 300 / 304.8), 1500 / 304.8);
            probeZ = point.Point.Z + probeOffset;
            return true;
        }

        /// <summary>
        /// Base points are the face center plus three points at a quarter, half and three quarters
        /// of the face's U range, all at mid V; null evaluations are removed.
        /// </summary>
        private static List<XYZ> GetRiserRoomProbeBasePoints(PlanarFace face)
        {
            BoundingBoxUV bounds = face.GetBoundingBox();
            double centerU = (bounds.Min.U + bounds.Max.U) / 2.0;
            double centerV = (bounds.Min.V + bounds.Max.V) / 2.0;
            double quarterU = bounds.Min.U + (bounds.Max.U - bounds.Min.U) * 0.25;
            double threeQuarterU = bounds.Min.U + (bounds.Max.U - bounds.Min.U) * 0.75;

            var points = new List<XYZ>
            {
                GetFaceCenter(face),
                face.Evaluate(new UV(quarterU, centerV)),
                face.Evaluate(new UV(centerU, centerV)),
                face.Evaluate(new UV(threeQuarterU, centerV))
            };

            return points.Where(point => point != null).ToList();
        }

        /// <summary>
        /// Every room containing the point gets one vote, so overlapping rooms can score together;
        /// scoreRooms keeps the Room object for each scored id.
        /// </summary>
        private static void ScoreRiserRoomProbe(XYZ point, IEnumerable<Room> rooms, IDictionary<ElementId, int> scores, IDictionary<ElementId, Room> scoreRooms)
        {
            foreach (Room room in rooms)
            {
                if (!IsActualPointInRoom(room, point))
                    continue;

                if (!scores.ContainsKey(room.Id))
                {
                    scores[room.Id] = 0;
                    scoreRooms[room.Id] = room;
                }

                scores[room.Id]++;
            }
        }

        /// <summary>
        /// An exception from IsPointInRoom is treated as the point being outside the room.
        /// </summary>
        private static bool IsActualPointInRoom(Room room, XYZ point)
        {
            try
            {
                return room != null && point != null && room.IsPointInRoom(point);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives a grouping key per piece, with pieces lacking a room sharing one fixed key.
        /// </summary>
        private static string GetRiserRoomKey(RiserFinishPiece piece)
        {
            if (piece?.Room is null)
                return "no-room";

            return FormatElementIdValue(piece.Room.Id);
        }

        /// <summary>
        /// Removes this stair's riser finishes: shapes with the riser application id whose data id
        /// is the stair id itself or starts with the stair id followed by a colon.
        /// </summary>
        private void DeleteExistingRiserFinishes(ElementId stairId)
        {
            string stairIdValue = FormatElementIdValue(stairId);
            List<ElementId> toDelete = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .OfType<DirectShape>()
                .Where(shape => shape.ApplicationId == RiserFinishApplicationId)
                .Where(shape =>
                {
                    string applicationDataId = shape.ApplicationDataId ?? string.Empty;
                    return applicationDataId == stairIdValue ||
                           applicationDataId.StartsWith(stairIdValue + ":", StringComparison.Ordinal);
                })
                .Select(shape => shape.Id)
                .ToList();

            if (toDelete.Count == 0)
                return;

            _doc.Delete(toDelete);
            Trace("Old riser DirectShapes deleted. StairId=" + stairIdValue + ", Count=" + toDelete.Count);
        }

        /// <summary>
        /// A riser face must be vertical and face along the run, |cos| ≥ 0.7, about 45.6°. It must
        /// also span most of the run width and be centered in it. For a 1200 mm run the tolerance
        /// is 300 mm, so the span must be at least 900 mm and the center within 180 mm of the run's
        /// center.
        /// </summary>
        private static bool IsRunRiserFace(PlanarFace face, RunFrame frame)
        {
            if (!IsVerticalFace(face))
                return false;

            var normal = new XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0);
            if (normal.GetLength() <= 0.0001)
                return false;

            normal = normal.Normalize();
            if (Math.Abs(normal.DotProduct(frame.Along)) < 0.7)
                return false;

            List<XYZ> points = GetFacePoints(face);
            if (points.Count == 0)
                return false;

            double minAcross = points.Min(point => frame.AcrossCoordinate(point));
            double maxAcross = points.Max(point => frame.AcrossCoordinate(point));
            double acrossSpan = maxAcross - minAcross;
            double minWidthTolerance = Math.Max(frame.Width * 0.25, 50 / 304.8);
            if (acrossSpan < frame.Width - minWidthTolerance)
                return false;

            double faceCenterAcross = (minAcross + maxAcross) / 2.0;
            double runCenterAcross = (frame.MinAcross + frame.MaxAcross) / 2.0;
            return Math.Abs(faceCenterAcross - runCenterAcross) <= Math.Max(frame.Width * 0.15, 50 / 304.8);
        }

        /// <summary>
        /// Averages the along-run coordinates of the face points; a face with no points gets 0.
        /// </summary>
        private static double GetRiserAlongCoordinate(PlanarFace face, RunFrame frame)
        {
            return GetFacePoints(face)
                .Select(point => frame.AlongCoordinate(point))
                .DefaultIfEmpty(0)
                .Average();
        }

        private bool TryGetRunFrame(StairsRun run, out RunFrame frame)
        {
            // Each footprint curve adds both end points, so shared corners appear twice; only
            // min/max extents are taken from this list.
            List<XYZ> footprintPoints = run.GetFootprintBoundary()
                .SelectMany(curve => new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                .ToList();

            frame = null;
            if (footprintPoints.Count < 4)
                return false;

            List<Line> footprintLines = run.GetFootprintBoundary().OfType<Line>().ToList();
            if (footprintLines.Count < 4)
                return false;

            // The run direction is taken from the first curve of the run's stairs path, or from the
            // longest straight footprint edge when no usable path exists, flattened to plan. The
            // across axis is Z × along, perpendicular to it in plan.
            Line longestLine = footprintLines.OrderByDescending(line => line.Length).First();
            XYZ runDirection = new XYZ(longestLine.Direction.X, longestLine.Direction.Y, 0);
            Curve pathCurve = run.GetStairsPath()?.FirstOrDefault();
            if (pathCurve != null)
            {
                // Only the chord between the path curve's end points is used, so a curved first
                // path segment contributes its overall direction.
                XYZ pathVector = pathCurve.GetEndPoint(1) - pathCurve.GetEndPoint(0);
                var pathDirection = new XYZ(pathVector.X, pathVector.Y, 0);
                if (pathDirection.GetLength() > 0.0001)
                    runDirection = pathDirection;
            }

            var along = runDirection.Normalize();
            // Z × along rotates along 90° counterclockwise in plan: along (1,0,0) gives across
            // (0,1,0).
            var across = XYZ.BasisZ.CrossProduct(along).Normalize();
            XYZ origin = footprintPoints[0];

            List<double> alongValues = footprintPoints.Select(point => (point - origin).DotProduct(along)).ToList();
            List<double> acrossValues = footprintPoints.Select(point => (point - origin).DotProduct(across)).ToList();
            double minAlong = alongValues.Min();
            double maxAlong = alongValues.Max();
            double minAcross = acrossValues.Min();
            double maxAcross = acrossValues.Max();
            double minZ = footprintPoints.Min(point => point.Z);

            frame = new RunFrame(origin, along, across, minAlong, maxAlong, minAcross, maxAcross, minZ);
            // frame is assigned even when false is returned, and both extents must exceed the
            // application's short curve tolerance.
            return frame.Length > _doc.Application.ShortCurveTolerance && frame.Width > _doc.Application.ShortCurveTolerance;
        }

        // Создает прямоугольный контур
        private CurveLoop CreateRectangleLoop(RunFrame frame, double startAlong, double endAlong, double minAcross, double maxAcross, double elevation)
        {
            // Corners go start/min, end/min, end/max, start/max, and each line ends where the next
            // begins, which closes the loop CurveLoop.Create needs.
            XYZ p1 = frame.PointAt(startAlong, minAcross, elevation);
            XYZ p2 = frame.PointAt(endAlong, minAcross, elevation);
            XYZ p3 = frame.PointAt(endAlong, maxAcross, elevation);
            XYZ p4 = frame.PointAt(startAlong, maxAcross, elevation);

            return CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p4),
                Line.CreateBound(p4, p1)
            });
        }

        /// <summary>
        /// Walks geometry recursively into instance geometry and yields only solids with positive
        /// volume.
        /// </summary>
        private IEnumerable<Solid> GetSolids(GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid && solid.Volume > 0)
                    yield return solid;

                if (geometryObject is GeometryInstance geometryInstance)
                {
                    foreach (Solid nestedSolid in GetSolids(geometryInstance.GetInstanceGeometry()))
                        yield return nestedSolid;
                }
            }
        }

        /// <summary>
        /// Top means a normal within about 25.8° of up; the 0.02 sq ft (about 18.6 cm²) area limit
        /// in these three checks drops slivers.
        /// </summary>
        private static bool IsTopFace(PlanarFace face)
        {
            return face.FaceNormal.Z > 0.9 && face.Area > 0.02;
        }

        private static bool IsBottomFace(PlanarFace face)
        {
            // Bottom accepts any face whose normal points downward past Z = -0.2, which includes
            // sloped soffits.
            return face.FaceNormal.Z < -0.2 && face.Area > 0.02;
        }

        private static bool IsVerticalFace(PlanarFace face)
        {
            // Vertical allows a normal Z up to 0.1 in magnitude, about 5.7° of tilt.
            return Math.Abs(face.FaceNormal.Z) < 0.1 && face.Area > 0.02;
        }
    }
}
