/*
 * Thin wrappers over Revit's Curve.Intersect: one returns the raw comparison result, the other
 * reports only the first intersection point and returns false when the curves are disjoint or no
 * intersection data comes back.
 */
using Autodesk.Revit.DB;

namespace Zalvovik.Core
{
    internal static class RevitCurveIntersection
    {
        public static SetComparisonResult Intersect(Curve first, Curve second)
        {
            return first.Intersect(second);
        }

        public static bool TryGetFirstPoint(Curve first, Curve second, out XYZ point)
        {
            point = null;
            SetComparisonResult result = first.Intersect(second, out IntersectionResultArray intersections);
            if (result == SetComparisonResult.Disjoint ||
                intersections == null ||
                intersections.Size == 0)
            {
                return false;
            }

            point = intersections.get_Item(0).XYZPoint;
            return point != null;
        }
    }
}
