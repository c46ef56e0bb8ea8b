/*
 * Turns the first boundary loop of a room into numbered straight runs in Main_Pref.granitzy_list
 * and writes notes on skipped segments into RoomInformation. Segments no longer than the tolerance
 * are dropped, and the loop is rotated to begin at a corner. Consecutive collinear segments are
 * then merged into one line from the run's first start point to its last end point. Finally the
 * run numbers are reversed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using static razvertki.MainClasses;

namespace razvertki
{
    public class SpisokSten
    {
        private const double MillimetersInFoot = 304.8;
        private const int AnglePrecision = 3;

        public void spisok_sten(Autodesk.Revit.DB.Architecture.Room room, Main_Pref MainPref)
        {
            // Both outputs are reset so that a repeated call does not append to results from an
            // earlier room.
            MainPref.RoomInformation = "Перечень потенциальных проблем:" + Environment.NewLine;
            MainPref.granitzy_list.Clear();

            var boundaries = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (boundaries == null || !boundaries.Any())
            {
                MainPref.RoomInformation += "Не удалось получить границы помещения." + Environment.NewLine;
                return;
            }

            // Only boundaries[0], the first loop, is used; any further loops are ignored.
            IList<BoundarySegment> filteredSegments = FilterShortSegments(boundaries[0], MainPref);
            if (!filteredSegments.Any())
            {
                MainPref.RoomInformation += "После фильтрации не осталось границ для построения разверток." + Environment.NewLine;
                return;
            }

            IList<BoundarySegment> startedSegments = RotateSegmentsToCorner(filteredSegments);
            BuildMergedBoundaries(startedSegments, MainPref);
            ReverseBoundaryNumbers(MainPref.granitzy_list);
        }

        private static IList<BoundarySegment> FilterShortSegments(IEnumerable<BoundarySegment> segments, Main_Pref mainPref)
        {
            IList<BoundarySegment> filteredSegments = new List<BoundarySegment>();

            foreach (BoundarySegment segment in segments)
            {
                // Curve length is in feet and is converted to millimetres, for example 0.5 ft ×
                // 304.8 = 152.4 mm. A segment is kept only if it is strictly longer than
                // Tolerance, so a segment exactly equal to it is dropped.
                double lengthInMillimeters = segment.GetCurve().Length * MillimetersInFoot;
                if (lengthInMillimeters > mainPref.Tolerance)
                {
                    filteredSegments.Add(segment);
                    continue;
                }

                mainPref.RoomInformation +=
                    "Граница помещения с длиной, меньше указанной (" +
                    Math.Round(lengthInMillimeters, 0) +
                    " мм.) проигнорирована" + Environment.NewLine;
            }

            return filteredSegments;
        }

        /// <summary>
        /// Starting at a corner keeps a straight run that crosses the loop's original start from
        /// being split into two runs.
        /// </summary>
        private static IList<BoundarySegment> RotateSegmentsToCorner(IList<BoundarySegment> segments)
        {
            int cornerStartIndex = FindFirstCornerIndex(segments);
            if (cornerStartIndex == 0)
                return segments;

            return segments
                .Skip(cornerStartIndex)
                .Concat(segments.Take(cornerStartIndex))
                .ToList();
        }

        /// <summary>
        /// Returns the index just after the first non-collinear pair. For A, B, C where A and B are
        /// collinear and B and C are not, it returns 2, giving the order C, A, B. It returns 0 for
        /// fewer than two segments or when every pair is collinear.
        /// </summary>
        private static int FindFirstCornerIndex(IList<BoundarySegment> segments)
        {
            if (segments.Count < 2)
                return 0;

            for (int i = 0; i < segments.Count; i++)
            {
                BoundarySegment current = segments[i];
                BoundarySegment next = segments[(i + 1) % segments.Count];

                if (!AreCollinear(current, next))
                    return (i + 1) % segments.Count;
            }

            return 0;
        }

        private static void BuildMergedBoundaries(IList<BoundarySegment> segments, Main_Pref mainPref)
        {
            int number = 0;
            // A run starts at the first segment's start point and ends when the next segment turns
            // or the list ends; each run becomes one Line between those two points.
            XYZ startPoint = segments[0].GetCurve().GetEndPoint(0);

            for (int i = 0; i < segments.Count; i++)
            {
                BoundarySegment current = segments[i];
                BoundarySegment next = i < segments.Count - 1 ? segments[i + 1] : null;

                if (next != null && AreCollinear(current, next))
                    continue;

                XYZ endPoint = current.GetCurve().GetEndPoint(1);
                number++;

                mainPref.granitzy_list.Add(new granitzy
                {
                    count = number,
                    curv = Line.CreateBound(startPoint, endPoint),
                    x1 = startPoint,
                    x2 = endPoint
                });

                if (next != null)
                    startPoint = next.GetCurve().GetEndPoint(0);
            }
        }

        private static bool AreCollinear(BoundarySegment first, BoundarySegment second)
        {
            // The first direction points backwards and the second forwards, so two segments
            // running the same way give an angle of π; for example (-1,0,0) against (1,0,0).
            // Rounding to three decimals tolerates about 0.001 rad of deviation.
            XYZ firstDirection = first.GetCurve().GetEndPoint(0) - first.GetCurve().GetEndPoint(1);
            XYZ secondDirection = second.GetCurve().GetEndPoint(1) - second.GetCurve().GetEndPoint(0);
            double angleBetweenSegments = firstDirection.AngleTo(secondDirection);

            return Math.Round(angleBetweenSegments, AnglePrecision) == Math.Round(Math.PI, AnglePrecision);
        }

        /// <summary>
        /// Only the numbers are reversed, not the list order; for four runs, counts 1, 2, 3, 4
        /// become 4, 3, 2, 1.
        /// </summary>
        private static void ReverseBoundaryNumbers(IList<granitzy> boundaries)
        {
            int count = boundaries.Count;
            foreach (granitzy boundary in boundaries)
            {
                boundary.count = count;
                count--;
            }
        }
    }
}
