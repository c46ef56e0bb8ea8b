/*
 * Keeps the Revit-side plumbing of the stair finish service together: it writes a composition
 * string onto a riser finish and its type, finds parameter definitions, creates one schedule per
 * finish kind, pushes progress to a view model and runs work inside transactions or transaction
 * groups. Both transaction wrappers run the action directly when the document is already
 * modifiable, so they nest inside an open transaction without starting another. The nested
 * WallProfileValidator turns a raw point list into a closed, planar, vertical CurveLoop. It
 * removes near duplicates, closes the contour, drops collinear points and orients the winding
 * against an expected normal. It then collects every check failure and throws one exception
 * listing them all.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;

namespace stair
{
    public partial class StairFinishService
    {
        private static readonly bool DrawSideWallProfilesAsModelLines = false;
        private static readonly bool UseRectangularWallOpeningFallback = false;
        private static readonly bool MoveSideWallProfilesForCreationTest = false;
        private static readonly XYZ SideWallProfileTestOffset = XYZ.BasisX.Multiply(65.61679790026247);

        /// <summary>
        /// Fixed shared-parameter GUIDs; FindDefinition compares a GUID of this kind against
        /// SharedParameterElement.GuidValue when no binding matches by name.
        /// </summary>
        private static readonly Guid RoomListParameterGuid = new Guid("fd63062e-b10d-412d-80cc-5549fae11a34");
        private static readonly Guid FloorCompositionParameterGuid = new Guid("5bd2df33-e3ed-48c8-816b-977ef9ee520b");
        private static readonly Guid FinishElementParameterGuid = new Guid("2bb316d7-3914-4b5a-8c43-6d993596cc66");
        private static readonly Guid FinishAreaParameterGuid = new Guid("dbd1a3ff-05cc-4cf9-b683-a513f10b3382");
        private static readonly Guid FloorScheduleNumberParameterGuid = new Guid("e0fb23a1-3b38-49c0-aaf0-4f6dc72ec41e");
        private static readonly Guid FloorScheduleCompositionParameterGuid = new Guid("a723577f-1876-497c-a52a-19c85c4e4131");
        private static readonly Guid StairFinishFlagParameterGuid = new Guid("c9a3df04-4fc9-45a0-9a79-e6b688fab9e7");
        /// <summary>
        /// Four offsets in ascending order, each larger than the one before.
        /// </summary>
        private static readonly double[] RoomProbeOffsets =
        {
            0.16404199475065617,
            0.49212598425196846,
            0.9842519685039369,
            1.9685039370078738
        };

        /// <summary>
        /// Writes the same composition string to the instance and, when its type id resolves to an
        /// element, to that type too. A type id of InvalidElementId makes GetElement return null,
        /// so the second write is skipped.
        /// </summary>
        private void SetFloorCompositionForRiserFinish(Element directShape, string composition)
        {
            SetStringParameter(directShape, FloorCompositionParameterName, composition);

            var directShapeType = _doc.GetElement(directShape.GetTypeId());
            if (directShapeType != null)
                SetStringParameter(directShapeType, FloorCompositionParameterName, composition);
        }

        /// <summary>
        /// Looks up by name first, then by GUID. A binding whose name matches wins even if its GUID
        /// differs, and null comes back when neither search finds anything.
        /// </summary>
        private Definition FindDefinition(string parameterName, Guid guid)
        {
            var iterator = _doc.ParameterBindings.ForwardIterator();
            // Reset places the iterator before the first binding, so MoveNext must run before Key
            // is read.
            iterator.Reset();
            while (iterator.MoveNext())
            {
                if (iterator.Key != null && iterator.Key.Name == parameterName)
                    return iterator.Key;
            }

            // Fallback for parameters that exist as shared parameter elements but are not found
            // among the bindings by name.
            var shared = new FilteredElementCollector(_doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(p => p.GuidValue == guid);
            return shared?.GetDefinition();
        }

        /// <summary>
        /// Each enabled finish kind gets its own schedule, and the floor schedule is created once
        /// when either top floors or riser finishes are requested.
        /// </summary>
        private void CreateSchedules(StairFinishOptions options)
        {
            if (options.CreateTopFloors || options.CreateRiserFinishes)
                CreateSimpleSchedule(BuiltInCategory.OST_Floors, "Th_Ведомость отделки лестниц - перекрытия");
            if (options.CreateSideWalls)
                CreateSimpleSchedule(BuiltInCategory.OST_Walls, "Th_Ведомость отделки лестниц - стены");
            if (options.CreateBottomCeilings)
                CreateSimpleSchedule(BuiltInCategory.OST_Ceilings, "Th_Ведомость отделки лестниц - потолки");
        }

        private void CreateSimpleSchedule(BuiltInCategory category, string name)
        {
            // Passing InvalidElementId as the area scheme makes a plain category schedule that is
            // not tied to any area scheme.
            var schedule = ViewSchedule.CreateSchedule(_doc, new ElementId(category), ElementId.InvalidElementId);
            // View names must be unique in a document, so a time suffix separates schedules made
            // by runs at different times; a run at 14:05:09 gives a name ending in " 140509".
            schedule.Name = name + " " + DateTime.Now.ToString("HHmmss");

            // Fields are added in the order GetSchedulableFields returns them, not in the order of
            // the conditions below; a field matching none of the four tests is not added.
            foreach (var field in schedule.Definition.GetSchedulableFields())
            {
                if (field.ParameterId == new ElementId(BuiltInParameter.ELEM_TYPE_PARAM)
                    || field.GetName(_doc) == FinishAreaParameterName
                    || field.GetName(_doc) == RoomListParameterName
                    || field.GetName(_doc) == "Th_Помещение")
                    schedule.Definition.AddField(field);
            }
        }

        /// <summary>
        /// A null progress model turns the call into a no-op, so callers can pass null when no UI
        /// is shown.
        /// </summary>
        private static void UpdateProgress(Core.Progress.OperationProgressViewModel progress, int value, int max, string stage, string status)
        {
            if (progress == null)
                return;

            progress.IsIndeterminate = false;
            // The maximum is clamped to at least 1 and the value to that maximum; for max 0 and
            // value 3 the model shows "1 / 1" instead of a zero range.
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = $"{progress.Progress} / {progress.ProgressMax}";
            // A synchronous Invoke of an empty action at Render priority lets the dispatcher
            // process queued work at that priority or higher first, so the bound properties set
            // above can repaint while the long operation keeps this thread busy.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }

        /// <summary>
        /// Wraps a multi-transaction action in one group so the action's transactions are merged
        /// into a single undo step. If a transaction is already open, the document is modifiable
        /// and a group cannot be started, so the action simply runs inside the caller's
        /// transaction.
        /// </summary>
        private void ExecuteInTransactionGroup(string name, Action action)
        {
            if (_doc.IsModifiable)
            {
                action();
                return;
            }

            using (var group = new TransactionGroup(_doc, name))
            {
                bool started = false;
                bool assimilated = false;
                try
                {
                    group.Start();
                    started = true;
                    Trace("TransactionGroup started: " + name);
                    action();
                    // Assimilate merges the inner transactions committed by the action into one
                    // entry named after the group.
                    group.Assimilate();
                    assimilated = true;
                    Trace("TransactionGroup assimilated: " + name);
                }
                catch
                {
                    // Rollback is only attempted for a group that started and was not yet
                    // assimilated. A failure in rollback is traced and swallowed so that the
                    // original exception, not the rollback error, reaches the caller.
                    if (started && !assimilated)
                    {
                        try
                        {
                            group.RollBack();
                            Trace("TransactionGroup rolled back: " + name);
                        }
                        catch (Exception rollbackException)
                        {
                            TraceException("TransactionGroup rollback failed: " + name, rollbackException);
                        }
                    }
                    // A bare throw keeps the original stack trace.
                    throw;
                }
            }
        }

        /// <summary>
        /// Non-generic form that forwards to the generic overload with a dummy true result, so both
        /// share one start, commit and rollback path.
        /// </summary>
        private void ExecuteInTransaction(string name, Action action)
        {
            ExecuteInTransaction<bool>(name, () =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Returns the action's result after a successful commit. When the document is already
        /// modifiable the action runs in the caller's transaction and nothing is committed here.
        /// </summary>
        private T ExecuteInTransaction<T>(string name, Func<T> action)
        {
            if (_doc.IsModifiable)
                return action();

            using (var transaction = new Transaction(_doc, name))
            {
                transaction.Start();
                var failureOptions = transaction.GetFailureHandlingOptions();
                // The failure preprocessor is set before the action runs, so warnings and errors
                // raised while the transaction commits go through StairFinishFailurePreprocessor.
                failureOptions.SetFailuresPreprocessor(new StairFinishFailurePreprocessor());
                transaction.SetFailureHandlingOptions(failureOptions);
                try
                {
                    var result = action();
                    // Commit sits inside the try, so an exception thrown by Commit also reaches
                    // the rollback below.
                    transaction.Commit();
                    return result;
                }
                catch
                {
                    // HasStarted guards against calling RollBack on a transaction that already
                    // ended, which would throw and hide the original exception.
                    if (transaction.HasStarted())
                        transaction.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Mutable holder with settable properties and no validation. It keeps together a solid,
        /// its area, the room found for it, and a center point and normal.
        /// </summary>
        private sealed class RiserFinishPiece
        {
            public GeometryObject Solid { get; set; }
            public double Area { get; set; }
            public Room Room { get; set; }
            public XYZ Center { get; set; }
            public XYZ Normal { get; set; }
        }

        private static partial class WallProfileValidator
        {
            /// <summary>
            /// Normalizes the raw points and runs every check before deciding. Errors are collected
            /// in a list rather than thrown one at a time, so a single trace and a single exception
            /// report all problems at once. Tolerance comes from the application's
            /// ShortCurveTolerance, which is also the shortest line Revit accepts.
            /// </summary>
            public static ValidatedProfile ValidatePoints(
                Document document,
                IList<XYZ> rawPoints,
                XYZ expectedNormal,
                bool drawDebugProfile,
                Action<string> trace)
            {
                double tolerance = document.Application.ShortCurveTolerance;
                var log = new System.Text.StringBuilder();
                var errors = new List<string>();

                log.AppendLine("WallProfileValidator.ValidatePoints");
                log.AppendLine("  RawPoints=" + rawPoints.Count.ToString());
                log.AppendLine("  ShortCurveTolerance=" + tolerance.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                log.AppendLine("  ExpectedNormal=" + FormatPoint(expectedNormal));

                // Only consecutive near duplicates are removed here. A last point that lies within
                // tolerance of the first survives and is handled by the closing step below.
                var points = RemoveNearDuplicatePoints(rawPoints, tolerance, log);
                // Fewer than three distinct points cannot enclose an area; the error is recorded
                // and processing continues so that later checks can still log their findings.
                if (points.Count < 3)
                    errors.Add("После удаления соседних дублей осталось меньше трех точек.");

                if (points.Count > 0)
                {
                    double closingDistanceBeforeSnap = points[0].DistanceTo(points[points.Count - 1]);
                    log.AppendLine("  ClosingDistanceBeforeSnap=" + closingDistanceBeforeSnap.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    // With a tolerance of 0.01 and a gap of 0.5 the first point is appended as a
                    // new closing point. With a gap of 0.005 the last point is replaced by the
                    // first, so the loop closes exactly. A gap of 0 leaves the list unchanged.
                    if (closingDistanceBeforeSnap > tolerance)
                    {
                        points.Add(points[0]);
                        log.AppendLine("  Контур был дозамкнут первой точкой.");
                    }
                    else if (closingDistanceBeforeSnap > 0)
                    {
                        points[points.Count - 1] = points[0];
                        log.AppendLine("  Последняя точка притянута к первой.");
                    }
                }

                // Detection only logs reversals and does not change the list, and it runs again
                // after cleanup so the trace shows whether any reversal survived.
                DetectBacktrackingSegments(points, tolerance, log);
                // Collinear removal can bring points that were kept apart next to each other, so
                // near duplicates are removed again and closure is re-established before the final
                // checks.
                points = RemoveRedundantCollinearPoints(points, tolerance, log);
                points = RemoveNearDuplicatePoints(points, tolerance, log);
                EnsureClosed(points, tolerance, "AfterCollinearCleanup", log);
                DetectBacktrackingSegments(points, tolerance, log);

                // The closed list repeats its first point at the end, so four points are the
                // minimum for three segments; a triangle A, B, C is stored as A, B, C, A.
                if (points.Count < 4)
                    errors.Add("После нормализации коллинеарных точек осталось меньше трех сегментов.");

                var normal = CalculateProfileNormal(points);
                if (normal.GetLength() <= 1e-7)
                {
                    errors.Add("Контур выродился: вычисленная нормаль почти нулевая.");
                }
                else if (expectedNormal.GetLength() <= 1e-7)
                {
                    errors.Add("Ожидаемая normal почти нулевая.");
                }
                else if (normal.Normalize().DotProduct(expectedNormal.Normalize()) < 0)
                {
                    points.Reverse();
                    normal = normal.Negate();
                    log.AppendLine("  Порядок точек развернут по ожидаемой normal.");
                }

                // Checks use the expected normal whenever it is non-zero, falling back to the
                // computed normal otherwise.
                var validationNormal = expectedNormal.GetLength() > 1e-7
                    ? expectedNormal.Normalize()
                    : normal.Normalize();

                // Each check appends errors without throwing, and the order only affects how the
                // log and the error text are arranged.
                CheckClosed(points, tolerance, errors, log);
                CheckShortSegments(points, tolerance, errors, log);
                CheckCoplanar(points, validationNormal, tolerance, errors, log);
                CheckVerticalProfile(points, validationNormal, tolerance, errors, log);
                CheckNormal(points, validationNormal, tolerance, errors, log);
                CheckSelfIntersections2D(points, validationNormal, tolerance, errors, log);

                // The log is traced before throwing so the diagnostic trail survives even when the
                // caller catches the exception.
                if (errors.Count > 0)
                {
                    log.AppendLine("  ValidationResult=Invalid");
                    foreach (var error in errors)
                        log.AppendLine("  Error: " + error);
                    trace(log.ToString());
                    throw new InvalidOperationException("Профиль фасадной стены невалиден: " + string.Join(" ", errors));
                }

                // Points are already validated at this point, but BuildCurvesFromPoints still
                // throws on any segment not longer than the tolerance as a last guard before
                // CurveLoop.Create.
                var curves = BuildCurvesFromPoints(points, tolerance);
                var loop = CurveLoop.Create(curves);
                log.AppendLine("  ValidationResult=Valid");
                log.AppendLine("  Curves=" + curves.Count.ToString());
                for (int i = 0; i < curves.Count; i++)
                {
                    var curve = curves[i];
                    log.AppendLine("  Curve " + i.ToString()
                        + ": length=" + curve.Length.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + ", start=" + FormatPoint(curve.GetEndPoint(0))
                        + ", end=" + FormatPoint(curve.GetEndPoint(1)));
                }
                trace(log.ToString());

                // Debug drawing happens only after a successful validation, using the same curves
                // and normal that are returned.
                if (drawDebugProfile)
                    DrawDebugProfile(document, curves, validationNormal, trace);

                return new ValidatedProfile(loop, curves, validationNormal);
            }

            /// <summary>
            /// Collects the start point of every curve plus the end of the last one. For a closed
            /// loop this repeats the first point at the end, which ValidatePoints treats as already
            /// closed. An empty loop yields an empty list and fails the three-point check.
            /// </summary>
            public static ValidatedProfile ValidateLoop(
                Document document,
                CurveLoop loop,
                XYZ expectedNormal,
                bool drawDebugProfile,
                Action<string> trace)
            {
                var points = loop.Select(curve => curve.GetEndPoint(0)).ToList();
                if (loop.Any())
                    points.Add(loop.Last().GetEndPoint(1));
                return ValidatePoints(document, points, expectedNormal, drawDebugProfile, trace);
            }

            /// <summary>
            /// Each point is compared with the last kept point, not the last raw one. With
            /// tolerance 0.01 and points at x = 0, 0.006, 0.012, the middle point is dropped, and
            /// 0.012 is compared with 0, giving 0.012, so it is kept. Duplicates that are not
            /// neighbours stay in the list.
            /// </summary>
            private static List<XYZ> RemoveNearDuplicatePoints(IList<XYZ> rawPoints, double tolerance, System.Text.StringBuilder log)
            {
                var points = new List<XYZ>();
                for (int i = 0; i < rawPoints.Count; i++)
                {
                    var point = rawPoints[i];
                    if (points.Count == 0)
                    {
                        points.Add(point);
                        continue;
                    }

                    var distance = point.DistanceTo(points[points.Count - 1]);
                    if (distance <= tolerance)
                    {
                        log.AppendLine("  RemovedNearDuplicate index=" + i.ToString()
                            + ", distance=" + distance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", point=" + FormatPoint(point));
                        continue;
                    }

                    points.Add(point);
                }
                return points;
            }

            /// <summary>
            /// Mutates the given list in place, so it must be a mutable list. It uses the same
            /// append-or-snap rule as the first closing step in ValidatePoints.
            /// </summary>
            private static void EnsureClosed(IList<XYZ> points, double tolerance, string stage, System.Text.StringBuilder log)
            {
                if (points.Count == 0)
                    return;

                var distance = points[0].DistanceTo(points[points.Count - 1]);
                log.AppendLine("  " + stage + " ClosingDistance=" + distance.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                if (distance > tolerance)
                {
                    points.Add(points[0]);
                    log.AppendLine("  " + stage + " contour was closed by first point.");
                }
                else if (distance > 0)
                {
                    points[points.Count - 1] = points[0];
                    log.AppendLine("  " + stage + " last point was snapped to first point.");
                }
            }

            /// <summary>
            /// Works on the contour as a cycle, so the closing duplicate is removed first and the
            /// wrap-around indexes see the real neighbours. After each removal the scan restarts
            /// from index 0 and repeats until a full pass removes nothing. Lists of fewer than four
            /// points come back as an unchanged copy.
            /// </summary>
            private static List<XYZ> RemoveRedundantCollinearPoints(IList<XYZ> rawPoints, double tolerance, System.Text.StringBuilder log)
            {
                var points = rawPoints.ToList();
                if (points.Count < 4)
                    return points;

                bool wasClosed = points[0].DistanceTo(points[points.Count - 1]) <= tolerance;
                if (wasClosed)
                    points.RemoveAt(points.Count - 1);

                bool removed;
                int pass = 0;
                do
                {
                    removed = false;
                    pass++;

                    for (int i = 0; i < points.Count; i++)
                    {
                        // Stops once only two points remain, since prev and next would then be the
                        // same point.
                        if (points.Count < 3)
                            break;

                        int prevIndex = (i - 1 + points.Count) % points.Count;
                        int nextIndex = (i + 1) % points.Count;
                        var a = points[prevIndex];
                        var b = points[i];
                        var c = points[nextIndex];

                        var firstLength = a.DistanceTo(b);
                        var secondLength = b.DistanceTo(c);

                        if (!AreCollinear(a, b, c, tolerance))
                            continue;

                        // Only a point where the path keeps going forward is removed. A collinear
                        // point where the path reverses is kept and logged, so a spike stays
                        // visible to later checks instead of being silently flattened.
                        if (AreSameDirection(a, b, c, tolerance))
                        {
                            log.AppendLine("  RemovedRedundantCollinearPoint pass=" + pass.ToString()
                                + ", pointIndex=" + i.ToString()
                                + ", prevIndex=" + prevIndex.ToString()
                                + ", nextIndex=" + nextIndex.ToString()
                                + ", firstLength=" + firstLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                                + ", secondLength=" + secondLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                                + ", point=" + FormatPoint(b));
                            points.RemoveAt(i);
                            removed = true;
                            break;
                        }

                        log.AppendLine("  KeptCollinearPoint pass=" + pass.ToString()
                            + ", pointIndex=" + i.ToString()
                            + ", prevIndex=" + prevIndex.ToString()
                            + ", nextIndex=" + nextIndex.ToString()
                            + ", firstLength=" + firstLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", secondLength=" + secondLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", reason=opposite direction or too short segment, point=" + FormatPoint(b));
                    }
                }
                while (removed);

                // The closing point is re-appended from the current first point, so if index 0 was
                // removed the loop now closes on the point that took its place.
                if (wasClosed && points.Count > 0)
                    points.Add(points[0]);
                log.AppendLine("  RemoveRedundantCollinearPoints resultCount=" + points.Count.ToString());
                return points;
            }

            /// <summary>
            /// Measures how far b lies from the line through a and c as the cross product length
            /// divided by the length of ac. For a = (0,0,0), c = (2,0,0) and b = (1,0.00001,0),
            /// this gives 0.00002 / 2 = 0.00001. When a and c nearly coincide the line is
            /// undefined, so the result is false and the point is not treated as collinear.
            /// </summary>
            private static bool AreCollinear(XYZ a, XYZ b, XYZ c, double tolerance)
            {
                var ac = c - a;
                var acLength = ac.GetLength();
                if (acLength <= tolerance)
                    return false;

                var ab = b - a;
                var distance = ab.CrossProduct(ac).GetLength() / acLength;
                // The threshold is twice the tolerance, with a floor of 1e-5 so that a tiny
                // tolerance still allows rounding noise.
                return distance <= Math.Max(tolerance * 2.0, 1e-5);
            }

            /// <summary>
            /// A dot product above 0.999 means the two legs turn by less than about 2.56 degrees.
            /// Either leg being no longer than the tolerance returns false, so the point is kept.
            /// </summary>
            private static bool AreSameDirection(XYZ a, XYZ b, XYZ c, double tolerance)
            {
                var first = b - a;
                var second = c - b;
                if (first.GetLength() <= tolerance
                    || second.GetLength() <= tolerance)
                {
                    return false;
                }

                return first.Normalize().DotProduct(second.Normalize()) > 0.999;
            }

            /// <summary>
            /// Scans without wrap-around, so a reversal at the closing point is not reported. A dot
            /// product below -0.999 means the second segment runs back along the first.
            /// </summary>
            private static void DetectBacktrackingSegments(IList<XYZ> points, double tolerance, System.Text.StringBuilder log)
            {
                for (int i = 1; i < points.Count - 1; i++)
                {
                    var a = points[i - 1];
                    var b = points[i];
                    var c = points[i + 1];
                    var firstLength = a.DistanceTo(b);
                    var secondLength = b.DistanceTo(c);
                    if (firstLength <= tolerance || secondLength <= tolerance)
                        continue;
                    if (!AreCollinear(a, b, c, tolerance))
                        continue;

                    var firstDir = (b - a).Normalize();
                    var secondDir = (c - b).Normalize();
                    var dot = firstDir.DotProduct(secondDir);
                    if (dot < -0.999)
                    {
                        log.AppendLine("  BacktrackingCollinearSegments pointIndex=" + i.ToString()
                            + ", segmentA=" + (i - 1).ToString()
                            + ", segmentB=" + i.ToString()
                            + ", firstLength=" + firstLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", secondLength=" + secondLength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", dot=" + dot.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", point=" + FormatPoint(b));
                    }
                }
            }

            /// <summary>
            /// A closed list of n points yields n - 1 lines joined end to end, which is the
            /// contiguous order CurveLoop.Create expects.
            /// </summary>
            private static IList<Curve> BuildCurvesFromPoints(IList<XYZ> points, double tolerance)
            {
                var curves = new List<Curve>();
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var length = points[i].DistanceTo(points[i + 1]);
                    if (length <= tolerance)
                    {
                        throw new InvalidOperationException("Сегмент профиля короче ShortCurveTolerance. Индекс: " + i.ToString()
                            + ", длина: " + length.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    curves.Add(Line.CreateBound(points[i], points[i + 1]));
                }

                if (curves.Count < 3)
                    throw new InvalidOperationException("Профиль стены содержит меньше трех кривых.");

                return curves;
            }

            /// <summary>
            /// Fewer than two points is recorded as an error rather than skipped, so an empty
            /// profile is never reported as closed.
            /// </summary>
            private static void CheckClosed(IList<XYZ> points, double tolerance, IList<string> errors, System.Text.StringBuilder log)
            {
                if (points.Count < 2)
                {
                    errors.Add("Невозможно проверить замкнутость: точек меньше двух.");
                    return;
                }

                var distance = points[0].DistanceTo(points[points.Count - 1]);
                log.AppendLine("  CheckClosed distance=" + distance.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                if (distance > tolerance)
                {
                    errors.Add("Контур не замкнут. Расстояние последняя-первая: "
                        + distance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + ", last=" + FormatPoint(points[points.Count - 1])
                        + ", first=" + FormatPoint(points[0]));
                }
            }

            /// <summary>
            /// Every segment length is logged, not only the failing ones, so the trace shows the
            /// whole profile.
            /// </summary>
            private static void CheckShortSegments(IList<XYZ> points, double tolerance, IList<string> errors, System.Text.StringBuilder log)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var length = points[i].DistanceTo(points[i + 1]);
                    log.AppendLine("  Segment " + i.ToString() + " length="
                        + length.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    if (length <= tolerance)
                    {
                        errors.Add("Сегмент " + i.ToString() + " короче ShortCurveTolerance. Длина: "
                            + length.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                            + ", start=" + FormatPoint(points[i])
                            + ", end=" + FormatPoint(points[i + 1]));
                    }
                }
            }

            /// <summary>
            /// Measures each point's distance from the plane through the first point with the given
            /// normal and reports only the worst one. The allowed deviation is four times the
            /// tolerance, with a floor of 1e-5.
            /// </summary>
            private static void CheckCoplanar(IList<XYZ> points, XYZ normal, double tolerance, IList<string> errors, System.Text.StringBuilder log)
            {
                if (points.Count == 0 || normal.GetLength() <= 1e-7)
                    return;

                var origin = points[0];
                var unitNormal = normal.Normalize();
                double maxDistance = 0;
                int maxIndex = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    var distance = Math.Abs((points[i] - origin).DotProduct(unitNormal));
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        maxIndex = i;
                    }
                }

                log.AppendLine("  CheckCoplanar maxDistance=" + maxDistance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", index=" + maxIndex.ToString());
                if (maxDistance > Math.Max(tolerance * 4.0, 1e-5))
                {
                    errors.Add("Точки профиля не лежат в одной плоскости. Максимальное отклонение: "
                        + maxDistance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + ", индекс: " + maxIndex.ToString()
                        + ", точка: " + FormatPoint(points[maxIndex]));
                }
            }

            /// <summary>
            /// A Z range no larger than the tolerance means the points lie flat in plan. A normal Z
            /// component above 0.1 means the profile plane leans more than about 5.7 degrees from
            /// vertical. The X and Y ranges are only logged.
            /// </summary>
            private static void CheckVerticalProfile(IList<XYZ> points, XYZ normal, double tolerance, IList<string> errors, System.Text.StringBuilder log)
            {
                if (points.Count == 0 || normal.GetLength() <= 1e-7)
                    return;

                var zRange = points.Max(p => p.Z) - points.Min(p => p.Z);
                var xRange = points.Max(p => p.X) - points.Min(p => p.X);
                var yRange = points.Max(p => p.Y) - points.Min(p => p.Y);
                log.AppendLine("  CheckVerticalProfile xRange="
                    + xRange.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", yRange=" + yRange.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", zRange=" + zRange.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

                if (zRange <= tolerance)
                    errors.Add("Профиль похож на плановый контур: диапазон Z меньше ShortCurveTolerance.");

                if (Math.Abs(normal.Normalize().Z) > 0.1)
                    errors.Add("Normal не горизонтальна, значит плоскость профиля не вертикальна. Normal=" + FormatPoint(normal));
            }

            /// <summary>
            /// Each segment long enough to count must be almost perpendicular to the normal. An
            /// absolute cosine of 0.01 allows about 0.57 degrees of tilt. If no segment is long
            /// enough, maxDot stays 0 and the check passes.
            /// </summary>
            private static void CheckNormal(IList<XYZ> points, XYZ normal, double tolerance, IList<string> errors, System.Text.StringBuilder log)
            {
                if (normal.GetLength() <= 1e-7)
                    return;

                var unitNormal = normal.Normalize();
                double maxDot = 0;
                int maxIndex = 0;
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var segment = points[i + 1] - points[i];
                    if (segment.GetLength() <= tolerance)
                        continue;
                    var dot = Math.Abs(segment.Normalize().DotProduct(unitNormal));
                    if (dot > maxDot)
                    {
                        maxDot = dot;
                        maxIndex = i;
                    }
                }

                log.AppendLine("  CheckNormal maxSegmentDot=" + maxDot.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", segment=" + maxIndex.ToString());
                if (maxDot > 0.01)
                {
                    errors.Add("Normal не перпендикулярна плоскости профиля. Сегмент " + maxIndex.ToString()
                        + " имеет dot=" + maxDot.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + ". Normal=" + FormatPoint(normal));
                }
            }
        }
    }
}
