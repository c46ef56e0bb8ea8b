/*
 * Static helpers for Revit geometry and unit work: patching and reordering curve lists into
 * chains, measuring a host's geometry around a family instance, building a box solid from a
 * bounding box, flattening curves and points to a given Z, and converting between millimetres and
 * the model's internal length unit. The methods are independent, except that ProemHW builds its
 * search region with CreateSolidFromBoundingBox and SortCurvesContiguous flips curves through
 * CreateReversedCurve.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Core
{
    public static class Utils
    {
        /// <summary>
        /// Narrows the 64-bit id value to int; in C#'s default unchecked context, a value outside
        /// the int range wraps around instead of throwing.
        /// </summary>
        public static int GetValueOfID(this ElementId elementId)
        {
            return (int)elementId.Value;
        }

        /// <summary>
        /// Returns a new list of the same length and leaves the input untouched. Each curve is
        /// paired with the next one, and the last with the first. When both are lines and the
        /// current end differs from the next start by the != comparison, the current line is
        /// replaced by a line from its own start to the next curve's start; other curves are copied
        /// as they are.
        /// </summary>
        public static IList<Curve> SortCurves(IList<Curve> curves)
        {
            IList<Curve> sortedCurves = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                try
                {
                    if (i != curves.Count - 1)
                    {
                        // The non-short-circuiting & evaluates every operand, so the endpoints are
                        // read even after a type check has failed.
                        if (curves[i].GetType() == typeof(Line) & curves[i + 1].GetType() == typeof(Line) & curves[i].GetEndPoint(1) != curves[i + 1].GetEndPoint(0))
                        {
                            Curve line = Line.CreateBound(curves[i].GetEndPoint(0), curves[i + 1].GetEndPoint(0));
                            sortedCurves.Add(line);
                        }
                        else
                        {
                            sortedCurves.Add(curves[i]);
                        }
                    }
                    else
                    {
                        if (curves[i].GetType() == typeof(Line) & curves[0].GetType() == typeof(Line) & curves[i].GetEndPoint(1) != curves[0].GetEndPoint(0))
                        {
                            Curve line = Line.CreateBound(curves[i].GetEndPoint(0), curves[0].GetEndPoint(0));
                            sortedCurves.Add(line);
                        }
                        else
                        {
                            sortedCurves.Add(curves[i]);
                        }
                    }
                }
                catch
                {
                    // On any exception, such as Line.CreateBound rejecting points that are too
                    // close, the original curve is kept.
                    sortedCurves.Add(curves[i]);
                }
            }

            return sortedCurves;
        }

        /// <summary>
        /// Its expected that curves are contiguos, if not - exception.
        /// Curves are sorted forward by startPoint->endPoint, but loop can be clockwise and ccw
        /// In Input all curves are Line or Arc
        /// </summary>
        /// <param name="curves">curves to sort</param>
        /// <exception cref="Exception"></exception>
        public static void SortCurvesContiguous(IList<Curve> curves)
        {
            // Works in place as a chain: after pass i, curves[i + 1] is the curve that touches the
            // end of curves[i]. Take A p0→p1, B p2→p3 and C p2→p1. Pass 0 finds C by its end,
            // stores C reversed (p1→p2) at index 1 and moves B to index 2. Pass 1 then finds B
            // starting at p2, already at index 2.
            int lCurveArrayLength = curves.Count;
            for (int i = 0; i < lCurveArrayLength; i++)
            {
                Autodesk.Revit.DB.XYZ EndPointOfPrevLine = curves[i].GetEndPoint(1);
                // The last curve has no successor to find, so its pass succeeds at once; whether
                // the chain closes back onto the first curve is not checked.
                bool bFoundMatchingCurve = ((i + 1) >= lCurveArrayLength);

                for (int j = (i + 1); j < lCurveArrayLength; j++)
                {
                    // look for a match on one of the ends of this line
                    Autodesk.Revit.DB.XYZ tmpXYZ1 = curves[j].GetEndPoint(0);
                    // The tolerance 0.0625 / 12, about 0.0052, is a sixteenth of an inch in
                    // Revit's internal feet; for each candidate, the start point is tried before
                    // the end point.
                    if (0.0625 / 12 > tmpXYZ1.DistanceTo(EndPointOfPrevLine))
                    {
                        if (i + 1 != j)
                        {
                            Curve tmpLine = curves[i + 1];
                            curves[i + 1] = curves[j];
                            curves[j] = tmpLine;
                        }
                        bFoundMatchingCurve = true;
                        break;
                    }
                    Autodesk.Revit.DB.XYZ tmpXYZ2 = curves[j].GetEndPoint(1);
                    if (0.0625 / 12 > tmpXYZ2.DistanceTo(EndPointOfPrevLine))
                    {
                        if (i + 1 != j)
                        {
                            Curve tmpLine = curves[i + 1];
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                            curves[j] = tmpLine;
                        }
                        else
                        {
                            // When the match already sits next in line, it is only reversed in
                            // place and nothing is swapped.
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                        }
                        bFoundMatchingCurve = true;
                        break;
                    }
                }

                if (!bFoundMatchingCurve)
                {
                    throw new Exception("SortCurvesContiguous: non-contiguous input curves");
                }
            }
        }

        /// <summary>
        /// Lines swap their endpoints. Arcs are rebuilt through the same midpoint, taken at
        /// normalized parameter 0.5, so the shape stays and only the direction flips. Any other
        /// curve type throws.
        /// </summary>
        private static Curve CreateReversedCurve(Curve orig)
        {
            Curve reversed;
            if (orig is Line)
            {
                reversed = Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
            }
            else if (orig is Arc)
            {
                reversed = Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(0.5, true));
            }
            else
            {
                throw new Exception("CreateReversedCurve - Unreachable");
            }
            return reversed;
        }

        /// <summary>
        /// Needs a FamilyInstance with a host whose geometry holds a Solid. It finds the centroid
        /// of the instance's bounding-box solid and the farthest box corner, widens that distance
        /// by 1%, and keeps the host solid's edges whose two ends both lie within that radius.
        /// pr_Height is the spread of those edges' midpoint Z values, and pr_Lenght is the longest
        /// of them that is a line with exactly zero Z direction.
        /// </summary>
        public static void ProemHW(Document doc, ElementId elementId, out double pr_Lenght, out double pr_Height)
        {
            Element element = doc.GetElement(elementId);

            FamilyInstance familyInstance = element as FamilyInstance;

            FamilySymbol familySymbol = familyInstance.Symbol;

            Solid box = Utils.CreateSolidFromBoundingBox(element.get_BoundingBox(null));
            // Находим центр BoundingBox
            XYZ centralPoint = box.ComputeCentroid();

            // Для выбора замыкающих edge находим максимальное расстояние от центральноый точки до конца edge
            double MaxLenghtEdge = 0.0;
            foreach (Edge edge in box.Edges)
            {
                Curve curve = edge.AsCurve();
                if (centralPoint.DistanceTo(curve.GetEndPoint(0)) > MaxLenghtEdge) MaxLenghtEdge = centralPoint.DistanceTo(curve.GetEndPoint(0));
                if (centralPoint.DistanceTo(curve.GetEndPoint(1)) > MaxLenghtEdge) MaxLenghtEdge = centralPoint.DistanceTo(curve.GetEndPoint(1));
            }


            // A corner 2.0 from the centroid gives a radius of 2.02, so host edges that end
            // exactly at the box corners still pass the filter.
            MaxLenghtEdge *= 1.01;

            // Находим geometryElement



            Options geomOption = new Options();
            geomOption.IncludeNonVisibleObjects = true;

            Solid _Solid = null;

            // If the host returns several solids, the last one found is used.
            foreach (GeometryObject geomObj in familyInstance.Host.get_Geometry(geomOption))
            {
                if (geomObj is Solid solid) _Solid = solid;
            }

            EdgeArray edges = _Solid.Edges;

            List<Curve> edgeCurves = new List<Curve>();
            foreach (Edge edge in edges)
            {
                Curve curve = edge.AsCurve();
                if (centralPoint.DistanceTo(curve.GetEndPoint(0)) <= MaxLenghtEdge & centralPoint.DistanceTo(curve.GetEndPoint(1)) <= MaxLenghtEdge) edgeCurves.Add(curve);
            }

            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            pr_Lenght = 0.0;
            foreach (Curve edgeCurve in edgeCurves)
            {
                XYZ pointXYZ = edgeCurve.Evaluate(0.5, true);
                if (pointXYZ.Z > maxZ) maxZ = pointXYZ.Z;
                if (pointXYZ.Z < minZ) minZ = pointXYZ.Z;
                Line line = edgeCurve as Line;
                if (line != null)
                {
                    // The exact-zero test counts only strictly horizontal lines, so a line with
                    // even a tiny Z slope is left out of pr_Lenght.
                    if (Math.Abs(line.Direction.Z) == 0 & line.Length > pr_Lenght) pr_Lenght = line.Length;
                }
            }
            pr_Height = maxZ - minZ;
        }
        /// <summary>
        /// Takes the Min–Max rectangle at Min.Z, extrudes it upward by the box height, and then
        /// applies bbox.Transform, because Min and Max are in the box's own coordinates. Min
        /// (0,0,0) and Max (2,3,4) give a 2 by 3 base extruded by 4.
        /// </summary>
        public static Solid CreateSolidFromBoundingBox(BoundingBoxXYZ bbox)
        {
            // Создаем список вершин для основания
            XYZ p0 = new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z);
            XYZ p1 = new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z);
            XYZ p2 = new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z);
            XYZ p3 = new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z);

            Line line0 = Line.CreateBound(p0, p1);
            Line line1 = Line.CreateBound(p1, p2);
            Line line2 = Line.CreateBound(p2, p3);
            Line line3 = Line.CreateBound(p3, p0);

            List<Curve> curves = new List<Curve>();

            curves.Add(line0);
            curves.Add(line1);
            curves.Add(line2);
            curves.Add(line3);

            // Высота "прилипания"
            double height = bbox.Max.Z - bbox.Min.Z;

            // Создаем образ основания элемента на плоскости
            CurveLoop profile = CurveLoop.Create(curves);
            List<CurveLoop> loops = new List<CurveLoop>();
            loops.Add(profile);

            // Создаем Solid
            Solid solid_1 = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);

            // Трансформируем сплошное тело согласно трансформации BoundingBox
            Solid solid_2 = SolidUtils.CreateTransformed(solid_1, bbox.Transform);

            return solid_2;
        }
        /// <summary>
        /// Drops both ends onto the plane at zHeight; the ends must still differ in X or Y, since
        /// Line.CreateBound needs two distinct points.
        /// </summary>
        public static Line ToCertainZ(this Line line, double zHeight)
        {
            return Line.CreateBound(new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, zHeight), new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, zHeight));
        }
        /// <summary>
        /// Always returns a straight line between the flattened ends, so an arc becomes its chord.
        /// </summary>
        public static Curve ToCertainZ(this Curve line, double zHeight)
        {
            return Line.CreateBound(new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, zHeight), new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, zHeight));
        }
        public static XYZ ToCertainZ(this XYZ xyz, double zHeight)
        {
            return new XYZ(xyz.X, xyz.Y, zHeight);
        }
        /// <summary>
        /// A plain running sum; an empty list gives 0.
        /// </summary>
        public static double SummOfList(this List<double> doubles)
        {
            double clearedLenght = 0;
            foreach (double len in doubles)
            {
                clearedLenght += len;
            }
            return clearedLenght;
        }
        /// <summary>
        /// Converts millimetres to the internal length unit at 0.00328084 per mm, so 1000 gives
        /// 3.28084.
        /// </summary>
        public static double ConvertMMToPounds(this double mm)
        {
            return mm * 0.00328084;
        }
        public static double ConvertMMToPounds(this decimal mm)
        {
            return (double)mm * 0.00328084;
        }
        public static double ConvertMMToPounds(this int mm)
        {
            return mm * 0.00328084;
        }
        /// <summary>
        /// The reverse conversion at 304.8 mm per unit: 2 gives 609.6.
        /// </summary>
        public static double ConvertPoundsToMM(this int pounds)
        {
            return pounds * 304.8;
        }
        public static double ConvertPoundsToMM(this double pounds)
        {
            return pounds * 304.8;
        }
        /// <summary>
        /// 10 units give 3048 mm, which is 3.048 m.
        /// </summary>
        public static double ConvertPoundsToMeters(this double pounds)
        {
            return pounds * 304.8 / 1000;
        }
        /// <summary>
        /// Area factor of 0.092903 per square unit, rounded to one decimal: 100 gives 9.2903,
        /// returned as 9.3.
        /// </summary>
        public static double ConvertSQPoundsToSqM(this double pounds)
        {
            return Math.Round(pounds * 0.092903, 1);
        }
        /// <summary>
        /// Rounds to the nearest multiple of the fraction, with midpoints going away from zero: with
        /// 0.5, 2.3 gives 2.5, and 2.25 gives 2.5.
        /// </summary>
        public static double RoundToFraction(double value, double fraction)
        {
            return Math.Round(value / fraction, MidpointRounding.AwayFromZero) * fraction;
        }
    }
}
