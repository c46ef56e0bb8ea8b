/*
 * Curve-list helpers for Revit geometry, plus a failure preprocessor for transactions. SortCurves
 * returns a new list that bridges gaps between neighbouring lines. SortCurvesContiguous reorders
 * the caller's list in place into a head-to-tail chain and flips curves through
 * CreateReversedCurve, which accepts only lines and arcs. FailureHandler deletes warnings and
 * rolls back on the first non-warning failure, and it keeps the last description and severity it
 * read.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;


namespace Core
{
    public static class SortCurvesUtils
    {
        /// <summary>
        /// Builds a new list of the same length and treats the input as a closed loop, so the last
        /// curve is compared with the first. When a curve and the one after it are both exactly of
        /// type Line, and the current end does not compare equal (==) to the next start, the
        /// current line is replaced by one from its own start to the next line's start. For
        /// example, lines (0,0)→(1,0) and (2,0)→(3,0) give (0,0)→(2,0). An empty list gives an
        /// empty list.
        /// </summary>
        public static IList<Curve> SortCurves(IList<Curve> curves)
        {
            var sortedCurves = new List<Curve>();

            for (var i = 0; i < curves.Count; ++i)
            {
                try
                {
                    if (i != curves.Count - 1)
                    {
                        // The single & evaluates every operand, so both endpoints are read even
                        // after a type check has already failed.
                        if (
                            curves[i].GetType() == typeof(Line)
                             & curves[i + 1].GetType() == typeof(Line)
                             &
                            !(curves[i].GetEndPoint(1) == curves[i + 1].GetEndPoint(0))
                        )
                        {

                            Curve c = Line.CreateBound(curves[i].GetEndPoint(0), curves[i + 1].GetEndPoint(0));
                            sortedCurves.Add(c);
                        }
                        else
                        {
                            sortedCurves.Add(curves[i]);
                        }
                    }
                    else
                    {
                        if (
                           curves[i].GetType() == typeof(Line)
                            & curves[0].GetType() == typeof(Line)
                            &
                           !(curves[i].GetEndPoint(1) == curves[0].GetEndPoint(0))
                        )
                        {

                            Curve c = Line.CreateBound(curves[i].GetEndPoint(0), curves[0].GetEndPoint(0));
                            sortedCurves.Add(c);
                        }
                        else
                        {
                            sortedCurves.Add(curves[i]);
                        }


                    }
                }
                catch
                {
                    // Any exception, such as CreateBound rejecting two nearly coincident points,
                    // keeps the original curve, so the output still has one entry per input curve.
                    sortedCurves.Add(curves[i]);
                }
            }

            return sortedCurves;
        }

        /// <summary>
        /// Reorders the list in place so that each curve's end meets the next curve's start within
        /// tolerance, and reverses curves that touch end to end. The search is greedy: for each
        /// position i it scans the later curves for one that continues curve i and moves it to i+1.
        /// If none continues, slot i+1 keeps its current curve and the chain is left broken without
        /// any error.
        /// </summary>
        public static void SortCurvesContiguous(IList<Curve> curves)
        {
            // Distance threshold in the model length units that XYZ.DistanceTo returns.
            const double tolerance = 0.00520833333333333;

            var n = curves.Count;
            Curve tmp;

            // Starting with the seed curve sorted in place at
            // index 0, sort each subsequent curve into place.

            for (var i = 0; i < n; ++i)
            {
                var p = curves[i].GetEndPoint(1);

                for (var j = i + 1; j < n; ++j)
                {
                    var q = curves[j].GetEndPoint(0);

                    // If the start point of j'th curve is close enough
                    // to the end point of the i'th one, we found the
                    // next curve: switch places with it.

                    if (q.DistanceTo(p) < tolerance)
                    {
                        // The curves are swapped only when the match is not already the direct
                        // neighbour.
                        if (i + 1 != j)
                        {
                            tmp = curves[i + 1];
                            curves[i + 1] = curves[j];
                            curves[j] = tmp;
                        }

                        break;
                    }

                    // If the end point of j'th curve is close enough
                    // to the end point of the i'th one, it needs to
                    // be flipped.

                    if (curves[j].GetEndPoint(1).DistanceTo(p) < tolerance)
                    {
                        // The reversed copy takes slot i+1 and the displaced curve moves to j, so
                        // no curve is lost. A curve type other than Line or Arc makes
                        // CreateReversedCurve throw here.
                        if (i + 1 != j)
                        {
                            tmp = curves[i + 1];
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                            curves[j] = tmp;
                        }
                        else
                        {
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new curve that runs the other way. An arc is rebuilt from its two swapped ends
        /// and the point at normalized parameter 0.5, which keeps the same circle and the same
        /// side. Any other curve type throws.
        /// </summary>
        private static Curve CreateReversedCurve(Curve orig)
        {
            Curve rvrs;

            if (orig is Line)
            {
                rvrs = Line.CreateBound(
                  orig.GetEndPoint(1),
                  orig.GetEndPoint(0));
            }
            else if (orig is Arc)
            {
                rvrs = Arc.Create(
                  orig.GetEndPoint(1),
                  orig.GetEndPoint(0),
                  orig.Evaluate(0.5, true));
            }
            else
            {
                throw new Exception(
                  "CreateReversedCurve - Unreachable");
            }
            return rvrs;
        }
    }

    /// <summary>
    /// ErrorMessage and ErrorSeverity hold only the last failure examined, not a collection of
    /// them.
    /// </summary>
    public class FailureHandler : IFailuresPreprocessor
    {
        public string ErrorMessage { get; set; }

        public string ErrorSeverity { get; set; }

        public FailureHandler()
        {
            ErrorMessage = "";
            ErrorSeverity = "";
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            IList<FailureMessageAccessor> failures = failuresAccessor.GetFailureMessages();

            foreach (var failure in failures)
            {
                var id = failure.GetFailureDefinitionId();

                try
                {
                    ErrorMessage = failure.GetDescriptionText();
                }
                catch
                {
                    ErrorMessage = "Unknown Error";
                }


                // Warnings are deleted and the loop goes on. The first error or worse returns
                // ProceedWithRollBack at once, so later failures are never read. An exception
                // while reading the severity or deleting a warning is swallowed and the loop moves
                // on.
                try
                {
                    var err = failure.GetSeverity();

                    ErrorSeverity = err.ToString();

                    if (err == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(failure);
                    }
                    else
                    {
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                catch
                {
                    // ignore
                }

            }
            // Reached only when every failure was a warning or threw; the transaction then
            // continues.
            return FailureProcessingResult.Continue;
        }
    }

}
