/*
 * Reworks a closed loop of finish-wall boundary segments so that neighbours meet; each gran
 * carries a curve, an element id and a disallow flag. firstOptimizedGrans trims or extends every
 * segment's end toward the next one, and secondOptimizedGrans does the same for every start toward
 * the previous one; both wrap from the last segment to the first. OptimizedGransNew and
 * OptimizedGrans rotate the loop to begin after a turn, then merge runs of parallel lines.
 * OptimizedGrans also codes each end as plain, lengthened or shortened, using the room solid, and
 * moves it by half a wall width taken from the Soot whose gr_tip text after the separator equals
 * the element's name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik.Core;
using Wall = Autodesk.Revit.DB.Wall;
using wall_finish;
using Curve = Autodesk.Revit.DB.Curve;
using System;
using System.Windows.Forms;
using System.IO;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;
using System.Collections.Generic;


namespace wall_finish
{
    public class Wall_Actions
    {
        /// <summary>
        /// gr_tip is split on a colon followed by three spaces, and index 1 is compared with
        /// element names, so every gr_tip that is reached must contain this separator or the
        /// indexing throws.
        /// </summary>
        string[] stringSeparators = new string[] { ":   " };

        /// <summary>
        /// Expects secdict ordered around the loop: index k+1, wrapping to 0 for the last segment,
        /// is treated as the following segment.
        /// </summary>
        public List<Wall_Clases.gran> firstOptimizedGrans(List<Wall_Clases.gran> secdict, Document doc, List<Wall_Clases.Soot> sft)
        {
            var optimGrans = new List<Wall_Clases.gran>();

            for (int k = 0; k < secdict.Count; k++)
            {
                var soosednyaya1 = k;
                int i = k + 1;

                if (k == secdict.Count - 1)
                    i = 0;

                Curve jool;
                XYZ inter;

                double wallHalf = 0;

                // The width comes from the following segment's element. A match does not break, so
                // the last matching Soot wins, and a type without the width parameter ends the
                // search with the earlier value kept; wallHalf gets the full parameter value.
                foreach (Wall_Clases.Soot s in sft)
                {
                    if (doc.GetElement(secdict[i].elid).Name == s.gr_tip.Split(stringSeparators, StringSplitOptions.None)[1])
                    {
                        if (s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM) == null)
                            break;

                        wallHalf = s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM).AsDouble();
                    }
                }

                jool = null;

                // Ends that already coincide within IsAlmostEqualTo's default tolerance are kept
                // untouched.
                if (secdict[soosednyaya1].curve.GetEndPoint(1).IsAlmostEqualTo(secdict[i].curve.GetEndPoint(0)))
                {
                    optimGrans.Add(new Wall_Clases.gran()
                    {
                        curve = secdict[soosednyaya1].curve,
                        elid = secdict[soosednyaya1].elid,
                        disallow = secdict[soosednyaya1].disallow
                    });
                }
                else
                {
                    // Otherwise the segment keeps its own start and is cut or stretched to where
                    // it meets the next curve.
                    if (TryGetIntersectionPoint(secdict[soosednyaya1].curve, secdict[i].curve, out inter))
                    {
                        try
                        {
                            jool = RebuildCurve(
                                secdict[soosednyaya1].curve,
                                secdict[soosednyaya1].curve.GetEndPoint(0),
                                inter);
                        }
                        catch
                        {
                            // A rebuild that would shrink the segment below 1e-6 throws, and
                            // continue drops the segment, so the result can hold fewer segments
                            // than secdict.
                            continue;
                        }
                    }
                    else
                    {
                        // With no intersection, a line is pushed past its end by the width:
                        // (0,0)-(10,0) with width 0.5 becomes (0,0)-(10.5,0). Arcs come back
                        // unchanged.
                        jool = ExtendCurveEnd(secdict[k].curve, wallHalf);
                    }
                    optimGrans.Add(new Wall_Clases.gran()
                    {
                        curve = jool,
                        elid = secdict[soosednyaya1].elid,
                        disallow = secdict[soosednyaya1].disallow
                    });
                }
            }
            return optimGrans;
        }

        /// <summary>
        /// Mirrors firstOptimizedGrans: each segment's start is matched to the previous segment's
        /// end, the index wraps from 0 to the last, and the width comes from that previous
        /// segment's element.
        /// </summary>
        public List<Wall_Clases.gran> secondOptimizedGrans(List<Wall_Clases.gran> secdict, Document doc, List<Wall_Clases.Soot> sft)
        {
            var optimGrans = new List<Wall_Clases.gran>();

            for (int k = 0; k < secdict.Count; k++)
            {
                var soosednyaya1 = k;
                int i = k - 1;

                if (k == 0)
                    i = secdict.Count - 1;

                Curve jool;
                XYZ inter;

                double wallHalf = 0;

                foreach (Wall_Clases.Soot s in sft)
                {
                    if (doc.GetElement(secdict[i].elid).Name == s.gr_tip.Split(stringSeparators, StringSplitOptions.None)[1])
                    {
                        if (s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM) == null)
                            break;

                        wallHalf = s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM).AsDouble();
                    }
                }

                jool = null;

                // Null or near-zero-length segments are dropped before any endpoint is read.
                if (!CanUseCurve(secdict[soosednyaya1].curve))
                    continue;

                if (secdict[soosednyaya1].curve.GetEndPoint(0).IsAlmostEqualTo(secdict[i].curve.GetEndPoint(1)))
                {
                    optimGrans.Add(new Wall_Clases.gran()
                    {
                        curve = secdict[soosednyaya1].curve,
                        elid = secdict[soosednyaya1].elid,
                        disallow = secdict[soosednyaya1].disallow
                    });
                }
                else
                {
                    if (TryGetIntersectionPoint(secdict[soosednyaya1].curve, secdict[i].curve, out inter))
                    {
                        try
                        {
                            // The segment keeps its own end and moves its start to the
                            // intersection.
                            jool = RebuildCurve(
                                secdict[soosednyaya1].curve,
                                inter,
                                secdict[soosednyaya1].curve.GetEndPoint(1));
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Example: (0,0)-(10,0) with width 0.5 becomes (-0.5,0)-(10,0); non-lines
                        // are cloned unchanged.
                        jool = ExtendCurveStart(secdict[soosednyaya1].curve, wallHalf);
                    }
                    optimGrans.Add(new Wall_Clases.gran()
                    {
                        curve = jool,
                        elid = secdict[soosednyaya1].elid,
                        disallow = secdict[soosednyaya1].disallow
                    });
                }
            }
            return optimGrans;
        }

        public List<Wall_Clases.gran> OptimizedGransNew(List<Wall_Clases.gran> secdict, Solid roomsolid, Document doc, UIApplication rvtUiApp, List<Wall_Clases.Soot> sft)
        {
            // A single segment comes back as the same list instance, not a copy.
            if (secdict.Count == 1)
                return secdict;

            var optimGrans = new List<Wall_Clases.gran>();

            int sostart = 0;

            for (int k = 0; k < secdict.Count; k++)
            {
                if (k == secdict.Count - 1)
                    break;

                XYZ p0_k = secdict[k].curve.GetEndPoint(0);
                XYZ p1_k = secdict[k].curve.GetEndPoint(1);
                XYZ p0_k1 = secdict[k + 1].curve.GetEndPoint(0);
                XYZ p1_k1 = secdict[k + 1].curve.GetEndPoint(1);

                XYZ vector1 = p0_k - p1_k;
                XYZ vector2 = p1_k1 - p0_k1;

                // vector1 points backward along segment k and vector2 forward along k+1, so an
                // angle of π (both sides rounded to 3 decimals) means the two run the same way;
                // the scan stops at the first pair that turns.
                if (Math.Round(vector1.AngleTo(vector2), 3) == Math.Round(Math.PI, 3))
                {
                    continue;
                }
                else
                {
                    // Example: A and B parallel with a turn from B to C gives sostart 2 and the
                    // order C, D, A, B. When a turn is found, the new last and first segments are
                    // not parallel, so no run wraps past the end. With no turn, the input order is
                    // used directly.
                    sostart = k + 1;
                    break;
                }
            }

            var secdictAgeint = new List<Wall_Clases.gran>();

            if (sostart != 0)
            {
                for (int i = sostart; i < secdict.Count; i++)
                    secdictAgeint.Add(secdict[i]);

                for (int i = 0; i < sostart; i++)
                    secdictAgeint.Add(secdict[i]);
            }
            else
            {
                secdictAgeint = secdict;
            }

            // p is the start point of the current run and elid the element of its first segment;
            // both are refreshed whenever first is true.
            var p = new XYZ(0, 0, 0);
            var first = true;
            ElementId elid = null;
            for (int k = 0; k < secdictAgeint.Count; k++)
            {
                int soosednyaya1 = k;

                int i = k + 1;

                if (k == secdictAgeint.Count - 1)
                    i = 0;

                var gr = new Wall_Clases.gran();
                XYZ vector1 = new XYZ(0, 0, 0);
                XYZ vector2 = new XYZ(0, 0, 0);

                if (first)
                {
                    p = secdictAgeint[soosednyaya1].curve.GetEndPoint(0);
                    elid = secdictAgeint[soosednyaya1].elid;
                }

                XYZ p0_k = secdictAgeint[soosednyaya1].curve.GetEndPoint(0);
                XYZ p1_k = secdictAgeint[soosednyaya1].curve.GetEndPoint(1);
                XYZ p0_k1 = secdictAgeint[i].curve.GetEndPoint(0);
                XYZ p1_k1 = secdictAgeint[i].curve.GetEndPoint(1);
                vector1 = p0_k - p1_k;
                vector2 = p1_k1 - p0_k1;

                // A segment is folded into the next one only when both are lines, they run the
                // same way and the next belongs to the run's element; a folded segment adds
                // nothing.
                if ((CanMergeSequentialCurves(secdictAgeint[soosednyaya1].curve, secdictAgeint[i].curve))
                    && Math.Round(vector1.AngleTo(vector2), 3) == Math.Round(Math.PI, 3)
                    && elid == secdictAgeint[i].elid)
                {
                    first = false;
                    continue;
                }
                else
                {
                    first = true;
                    // The emitted line runs from the run start p to this segment's end, so
                    // (0,0)-(5,0) followed by (5,0)-(9,0) yields (0,0)-(9,0); a result shorter
                    // than 1e-6 makes RebuildCurve throw out of this method.
                    gr.curve = RebuildMergedCurve(secdictAgeint[soosednyaya1].curve, p);
                    gr.elid = secdictAgeint[soosednyaya1].elid;
                    gr.disallow = secdictAgeint[soosednyaya1].disallow;
                    optimGrans.Add(gr);
                }
            }

            return optimGrans;
        }

        public List<Wall_Clases.gran> OptimizedGrans(List<Wall_Clases.gran> secdict, Solid roomsolid, Document doc, UIApplication rvtUiApp, List<Wall_Clases.Soot> sft)
        {
            var optimGrans = new List<Wall_Clases.gran>();

            int sostart = 0;

            for (int k = 0; k < secdict.Count; k++)
            {
                if (k == secdict.Count - 1)
                    break;

                XYZ p0_k = secdict[k].curve.GetEndPoint(0);
                XYZ p1_k = secdict[k].curve.GetEndPoint(1);
                XYZ p0_k1 = secdict[k + 1].curve.GetEndPoint(0);
                XYZ p1_k1 = secdict[k + 1].curve.GetEndPoint(1);

                XYZ vector1 = p0_k - p1_k;
                XYZ vector2 = p1_k1 - p0_k1;

                if (Math.Round(vector1.AngleTo(vector2), 3) == Math.Round(Math.PI, 3))
                {
                    continue;
                }
                else
                {
                    sostart = k + 1;
                    break;
                }
            }

            var secdictAgeint = new List<Wall_Clases.gran>();

            if (sostart != 0)
            {
                for (int i = sostart; i < secdict.Count; i++)
                    secdictAgeint.Add(secdict[i]);

                for (int i = 0; i < sostart; i++)
                    secdictAgeint.Add(secdict[i]);
            }
            else
            {
                secdictAgeint = secdict;
            }

            var p = new XYZ(0, 0, 0);
            var pp = new XYZ(0, 0, 0);
            // soed is the end code last computed and is not reset per segment; solist has two
            // slots of end codes chosen by the alternating nextTO, so a segment's start code is
            // read from the slot its predecessor wrote. Both slots start at 1.
            int soed = 0;
            List<int> solist = new List<int>();
            solist.Add(1);
            solist.Add(1);
            bool nextTO = true;
            bool firstTO = true;
            for (int k = 0; k < secdictAgeint.Count; k++)
            {
                int soosednyaya1 = k;

                int i = k + 1;

                if (k == secdictAgeint.Count - 1)
                    i = 0;

                // Flipped on every pass: pass 0 writes slot 0 and reads slot 1, and pass 1 writes
                // slot 1 and reads slot 0.
                nextTO = boolinverse(nextTO);
                // Default result: the unchanged source curve, no element and codes of 1; the
                // branches below replace it when a segment is emitted.
                var gr = new Wall_Clases.gran() { curve = secdictAgeint[soosednyaya1].curve, elid = null, disallow = false, soed_end = 1, soed_start = 1 };
                XYZ vector1 = new XYZ(0, 0, 0);
                XYZ vector2 = new XYZ(0, 0, 0);

                if (firstTO) p = secdictAgeint[soosednyaya1].curve.GetEndPoint(0);

                XYZ p0_k = secdictAgeint[soosednyaya1].curve.GetEndPoint(0);
                XYZ p1_k = secdictAgeint[soosednyaya1].curve.GetEndPoint(1);
                XYZ p0_k1 = secdictAgeint[i].curve.GetEndPoint(0);
                XYZ p1_k1 = secdictAgeint[i].curve.GetEndPoint(1);
                vector1 = p0_k - p1_k;
                vector2 = p1_k1 - p0_k1;

                // Unlike OptimizedGransNew, parallel lines merge whatever their element; a change
                // of element ends the run at this segment with end code 1.
                if ((CanMergeSequentialCurves(secdictAgeint[soosednyaya1].curve, secdictAgeint[i].curve))
                && Math.Round(vector1.AngleTo(vector2), 3) == Math.Round(Math.PI, 3))
                {
                    soed = 1;
                    solist[Convert.ToInt32(nextTO)] = 1;
                    firstTO = false;
                    if (secdictAgeint[soosednyaya1].elid != secdictAgeint[i].elid)
                    {
                        firstTO = true;
                        pp = secdictAgeint[soosednyaya1].curve.GetEndPoint(1);
                        gr.curve = RebuildMergedCurve(secdictAgeint[soosednyaya1].curve, p);
                        gr.elid = secdictAgeint[soosednyaya1].elid;
                        gr.disallow = secdictAgeint[soosednyaya1].disallow;
                        gr.soed_end = soed;
                        gr.soed_start = solist[Convert.ToInt32(boolinverse(nextTO))];
                    }
                    else
                    {
                        // A piece merged into the next one emits nothing, so the next segment
                        // reuses its solist slot and reads the code before the merged run.
                        nextTO = boolinverse(nextTO);
                    }
                }
                else
                {
                    // Only ends that meet within ShortCurveTolerance get a new code; otherwise
                    // soed and the current slot keep whatever they last held.
                    if (p1_k.IsAlmostEqualTo(p0_k1, rvtUiApp.Application.ShortCurveTolerance))
                    {
                        try
                        {
                            // The chord from this segment's start to the next segment's end, cut
                            // to its 10–90% span so neither endpoint is included, is tested
                            // against the room solid: a miss gives code 2 and a crossing gives
                            // code 3.
                            var line12 = Line.CreateBound(p0_k, p1_k1);
                            var p0 = line12.Evaluate(0.1, true);
                            var p1 = line12.Evaluate(0.9, true);
                            var line = Line.CreateBound(p0, p1);

                            var curve = (Curve)line;

                            SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions();
                            SolidCurveIntersection intersection = roomsolid.IntersectWithCurve(curve, options);

                            if (intersection.SegmentCount == 0)
                            {
                                soed = 2;
                                solist[Convert.ToInt32(nextTO)] = 2;
                            }
                            else
                            {
                                soed = 3;
                                solist[Convert.ToInt32(nextTO)] = 3;
                            }
                        }
                        catch
                        {

                        }
                    }
                    firstTO = true;
                    pp = secdictAgeint[soosednyaya1].curve.GetEndPoint(1);
                    // The emitted segment spans from run start p to this end, carrying the latest
                    // end code and the start code its predecessor left in the other slot.
                    gr.curve = RebuildMergedCurve(secdictAgeint[soosednyaya1].curve, p);
                    gr.elid = secdictAgeint[soosednyaya1].elid;
                    gr.disallow = secdictAgeint[soosednyaya1].disallow;
                    gr.soed_end = soed;
                    gr.soed_start = solist[Convert.ToInt32(boolinverse(nextTO))];
                }

                try
                {
                    // val is half the width of the last Soot matching the element's name; with no
                    // match it stays 0 and neither end moves. Any failure in this block leaves gr
                    // unadjusted but still added.
                    double val = 0;
                    foreach (Wall_Clases.Soot s in sft)
                    {
                        // The element name is compared with the part of gr_tip after the
                        // separator.
                        if (doc.GetElement(secdictAgeint[soosednyaya1].elid).Name == s.gr_tip.Split(stringSeparators, StringSplitOptions.None)[1])
                        {
                            val = s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM).AsDouble() / 2;
                        }
                    }

                    double startd = gr.curve.GetEndParameter(0);
                    double endd = gr.curve.GetEndParameter(1);
                    // Code 2 lengthens and code 3 shortens, at either end. Example: raw parameters
                    // 0 and 10, val 0.3, start code 3 and end code 2 give MakeBound(0.3, 10.3).
                    if (gr.soed_end == 2) endd = gr.curve.GetEndParameter(1) + val;
                    if (gr.soed_end == 3) endd = gr.curve.GetEndParameter(1) - val;
                    if (gr.soed_start == 2) startd = gr.curve.GetEndParameter(0) - val;
                    if (gr.soed_start == 3) startd = gr.curve.GetEndParameter(0) + val;
                    try
                    {

                        gr.curve.MakeBound(startd, endd);
                    }
                    catch
                    {
                        // A failed MakeBound leaves the curve as it was, and nextTO keeps its
                        // slot.
                    }
                }
                catch { }

                // Every pass appends gr, including passes merged into a same-element neighbour;
                // those add the source curve with a null elid and codes of 1.
                optimGrans.Add(gr);
            }

            return optimGrans;
        }

        /// <summary>
        /// Any exception from RevitCurveIntersection becomes false, so callers fall back to
        /// extending the curve instead of failing.
        /// </summary>
        private static bool TryGetIntersectionPoint(Curve first, Curve second, out XYZ intersectionPoint)
        {
            intersectionPoint = null;

            try
            {
                return RevitCurveIntersection.TryGetFirstPoint(first, second, out intersectionPoint);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only lines are extended along their direction, and a negative length pulls the end back;
        /// other curves come back as an unchanged clone.
        /// </summary>
        private static Curve ExtendCurveEnd(Curve curve, double length)
        {
            var line = curve as Line;

            if (line == null)
            {
                return curve.Clone();
            }

            return Line.CreateBound(line.GetEndPoint(0), line.GetEndPoint(1) + line.Direction.Multiply(length));
        }

        private static Curve ExtendCurveStart(Curve curve, double length)
        {
            var line = curve as Line;

            if (line == null)
            {
                return curve.Clone();
            }

            return Line.CreateBound(line.GetEndPoint(0) - line.Direction.Multiply(length), line.GetEndPoint(1));
        }

        /// <summary>
        /// Throws when start and end lie within 1e-6, the same limit CanUseCurve applies. Lines
        /// take the new endpoints. An arc is re-created through its own normalized midpoint, or
        /// cloned unchanged when Arc.Create rejects the points. Any other curve is cloned and the
        /// endpoints are ignored.
        /// </summary>
        private static Curve RebuildCurve(Curve source, XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) <= 0.000001)
            {
                throw new InvalidOperationException("Сегмент отделочной стены короче допустимого.");
            }

            if (source is Line)
            {
                return Line.CreateBound(start, end);
            }

            if (source is Arc arc)
            {
                var middle = arc.Evaluate(0.5, true);

                try
                {
                    return Arc.Create(start, end, middle);
                }
                catch
                {
                    return arc.Clone();
                }
            }

            return source.Clone();
        }

        /// <summary>
        /// Lines are always rebuilt from start to their own end; a non-line is rebuilt only when
        /// start equals its own start, and is cloned untouched otherwise.
        /// </summary>
        private static Curve RebuildMergedCurve(Curve source, XYZ start)
        {
            if (source is not Line && !start.IsAlmostEqualTo(source.GetEndPoint(0)))
            {
                return source.Clone();
            }

            return RebuildCurve(source, start, source.GetEndPoint(1));
        }

        /// <summary>
        /// Only two lines may merge, so an arc always stands as a segment of its own.
        /// </summary>
        private static bool CanMergeSequentialCurves(Curve first, Curve second)
        {
            return first is Line && second is Line;
        }

        private static bool CanUseCurve(Curve curve)
        {
            return curve != null && curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) > 0.000001;
        }

        private bool boolinverse(bool k)
        {
            if (k) return false; else return true;
        }

    }
}
