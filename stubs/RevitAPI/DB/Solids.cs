// Stand-in for the Revit API (the host program): solids, faces and edges. A solid is a polyhedron
// made by extruding planar loops (GeometryCreationUtilities) and moved by transforms; its faces
// answer curve and point queries by plain geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        /// <summary>Stand-in: an edge along a curve, with the element whose geometry holds it.</summary>
        public Edge(Curve curve, ElementId elementId = null)
        {
            _curve = curve;
            Reference = elementId == null ? null : new Reference(elementId, this);
        }

        public Reference Reference { get; internal set; }
        public double ApproximateLength => _curve.Length;
        public Curve AsCurve() => _curve;
        /// <summary>
        /// The curve comes back as stored, whatever face is given, unlike Revit, which orients it
        /// to follow that face's edge loop.
        /// </summary>
        public Curve AsCurveFollowingFace(Face faceForDir) => _curve;
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        public Reference GetEndPointReference(int index) => Reference == null ? null : new Reference(Reference.ElementId, this, _curve.GetEndPoint(index));
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    public class EdgeArray : APIArray<Edge>
    {
        public EdgeArray() { }
        internal EdgeArray(IEnumerable<Edge> edges) : base(edges) { }

        public void Append(Edge edge) => Items.Add(edge);
    }

    public class EdgeArrayArray : APIArray<EdgeArray>
    {
        public void Append(EdgeArray array) => Items.Add(array);
    }

    public abstract class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();
        public abstract double Area { get; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public bool IsTwoSided => false;
        public bool OrientationMatchesSurfaceOrientation => true;

        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract bool IsInside(UV point);

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);

        public IList<CurveLoop> GetEdgesAsCurveLoops()
            => EdgeLoops.Items.Select(loop => CurveLoop.Create(loop.Items.Select(e => e.AsCurve()).ToList())).ToList();
    }

    public class PlanarFace : Face
    {
        private readonly List<List<XYZ>> _loops;

        /// <summary>A planar face bounded by loops of curves (the first one outer), on an element.</summary>
        public PlanarFace(IList<CurveLoop> loops, ElementId elementId = null, XYZ normal = null)
        {
            var plane = loops[0].GetPlane();
            FaceNormal = normal ?? plane.Normal;
            Origin = loops[0].First().GetEndPoint(0);
            XVector = (loops[0].First().GetEndPoint(1) - Origin).Normalize();
            if (Math.Abs(XVector.DotProduct(FaceNormal)) > 1e-6 || XVector.IsZeroLength())
                XVector = plane.XVec;
            YVector = FaceNormal.CrossProduct(XVector);
            _loops = loops.Select(l => l.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList()).ToList();
            if (elementId != null)
                Reference = new Reference(elementId, this);
            foreach (var loop in loops)
                EdgeLoops.Append(new EdgeArray(loop.Select(c => new Edge(c, elementId))));
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        public override double Area => _loops.Select((loop, i) => Math.Abs(SignedArea(loop)) * (i == 0 ? 1 : -1)).Sum();

        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            if (!IsInside(uv))
                return null;
            return new IntersectionResult { XYZPoint = Evaluate(uv), UVPoint = uv, Distance = Math.Abs((point - Origin).DotProduct(FaceNormal)) };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uvs = _loops[0].Select(ToUV).ToList();
            return new BoundingBoxUV(uvs.Min(p => p.U), uvs.Min(p => p.V), uvs.Max(p => p.U), uvs.Max(p => p.V));
        }

        public override bool IsInside(UV point)
            => Contains(_loops[0], point) && !_loops.Skip(1).Any(hole => Contains(hole, point));

        /// <summary>Overlap where the curve crosses or touches the face; a curve lying in the face is a Subset.</summary>
        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            var start = curve.GetEndPoint(0);
            var end = curve.GetEndPoint(1);
            double ds = (start - Origin).DotProduct(FaceNormal), de = (end - Origin).DotProduct(FaceNormal);
            if (curve is Line && Math.Abs(ds) < 1e-9 && Math.Abs(de) < 1e-9)
                return IsInside(ToUV(start)) || IsInside(ToUV(end)) ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            foreach (var point in PlaneCrossings(curve))
            {
                var uv = ToUV(point);
                if (IsInside(uv))
                    results.Append(new IntersectionResult { XYZPoint = point, UVPoint = uv });
            }

            return results.IsEmpty ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        internal IEnumerable<XYZ> PlaneCrossings(Curve curve)
        {
            var points = curve.Tessellate();
            for (var i = 0; i + 1 < points.Count; i++)
            {
                double d0 = (points[i] - Origin).DotProduct(FaceNormal), d1 = (points[i + 1] - Origin).DotProduct(FaceNormal);
                if (Math.Abs(d0) < 1e-9)
                    yield return points[i];
                else if (d0 * d1 < 0)
                    yield return points[i] + (points[i + 1] - points[i]) * (d0 / (d0 - d1));
                if (i + 2 == points.Count && Math.Abs(d1) < 1e-9)
                    yield return points[i + 1];
            }
        }

        internal UV ToUV(XYZ point) => new UV((point - Origin).DotProduct(XVector), (point - Origin).DotProduct(YVector));

        private double SignedArea(List<XYZ> loop)
        {
            var uvs = loop.Select(ToUV).ToList();
            double sum = 0;
            for (var i = 0; i < uvs.Count; i++)
                sum += uvs[i].U * uvs[(i + 1) % uvs.Count].V - uvs[(i + 1) % uvs.Count].U * uvs[i].V;
            return sum / 2;
        }

        private bool Contains(List<XYZ> loop, UV point)
        {
            var uvs = loop.Select(ToUV).ToList();
            var inside = false;
            for (int i = 0, j = uvs.Count - 1; i < uvs.Count; j = i++)
            {
                var a = uvs[i];
                var b = uvs[j];
                if (DistanceToSegment(point, a, b) < 1e-6)
                    return true;
                if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }

            return inside;
        }

        private static double DistanceToSegment(UV p, UV a, UV b)
        {
            var ab = b - a;
            var length = ab.U * ab.U + ab.V * ab.V;
            var t = length < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.U - a.U) * ab.U + (p.V - a.V) * ab.V) / length));
            return p.DistanceTo(a + ab * t);
        }
    }

    public class FaceArray : APIArray<Face>
    {
        public FaceArray() { }
        internal FaceArray(IEnumerable<Face> faces) : base(faces) { }

        public void Append(Face face) => Items.Add(face);
    }

    public class Solid : GeometryObject
    {
        private readonly List<CurveLoop> _profile;
        private readonly XYZ _direction;
        private readonly double _distance;
        private readonly ElementId _elementId;

        /// <summary>A prism: planar loops (the first outer) extruded along a direction; faces point outward.</summary>
        internal Solid(List<CurveLoop> profile, XYZ direction, double distance, ElementId elementId)
        {
            _direction = direction.Normalize();
            _profile = profile.Select((loop, i) => Oriented(loop, i == 0 ? _direction : _direction.Negate())).ToList();
            _distance = distance;
            _elementId = elementId;
            var up = _direction * distance;
            var top = _profile.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(up))).ToList();
            var bottom = _profile.Select(l => { var flipped = CurveLoop.CreateViaCopy(l); flipped.Flip(); return flipped; }).ToList();
            var faces = new List<Face> { new PlanarFace(bottom, elementId, _direction.Negate()), new PlanarFace(top, elementId, _direction) };
            // Only straight profile curves get a side face, so an arc or other curve leaves a gap
            // in Faces, unlike a Revit extrusion, which gets a curved side face.
            foreach (var curve in _profile.SelectMany(l => l).Where(c => c is Line))
            {
                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);
                faces.Add(new PlanarFace(new List<CurveLoop> { CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(p0, p1), Line.CreateBound(p1, p1 + up), Line.CreateBound(p1 + up, p0 + up), Line.CreateBound(p0 + up, p0)
                }) }, elementId, (p1 - p0).CrossProduct(_direction).Normalize()));
            }

            Faces = new FaceArray(faces);
            var edges = _profile.SelectMany(l => l).Concat(top.SelectMany(l => l))
                .Concat(_profile.SelectMany(l => l).Select(c => (Curve)Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(0) + up)));
            Edges = new EdgeArray(edges.Select(c => new Edge(c, elementId)));
        }

        private static CurveLoop Oriented(CurveLoop loop, XYZ normal)
        {
            if (loop.IsCounterclockwise(normal))
                return loop;
            var flipped = CurveLoop.CreateViaCopy(loop);
            flipped.Flip();
            return flipped;
        }

        /// <summary>Stand-in: the same solid as a geometry object of an element, so that its faces and edges carry references.</summary>
        public Solid On(Element element) => new Solid(_profile, _direction, _distance, element.Id);

        internal IList<CurveLoop> Profile => _profile;
        internal XYZ Direction => _direction;
        internal double Distance => _distance;

        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
        public double SurfaceArea => Faces.Items.Sum(f => f.Area);

        public double Volume => Math.Abs(((PlanarFace)Faces[0]).Area * _distance);

        public XYZ ComputeCentroid()
        {
            // Only the outer loop counts, so holes do not move the centroid here, unlike Revit,
            // where it is the centroid of the solid with its holes.
            var points = _profile[0].SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            var face = (PlanarFace)Faces[0];
            double area = 0, cu = 0, cv = 0;
            var uvs = points.Select(face.ToUV).ToList();
            for (var i = 0; i < uvs.Count; i++)
            {
                var a = uvs[i];
                var b = uvs[(i + 1) % uvs.Count];
                var cross = a.U * b.V - b.U * a.V;
                area += cross;
                cu += (a.U + b.U) * cross;
                cv += (a.V + b.V) * cross;
            }

            var centre = Math.Abs(area) < 1e-12 ? points[0] : face.Evaluate(new UV(cu / (3 * area), cv / (3 * area)));
            return centre + _direction * (_distance / 2);
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = Edges.Items.SelectMany(e => e.Tessellate()).ToList();
            return new BoundingBoxXYZ(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        /// <summary>Whether the point is inside the prism or on its surface.</summary>
        internal bool Contains(XYZ point)
        {
            var bottom = (PlanarFace)Faces[0];
            var height = (point - bottom.Origin).DotProduct(_direction);
            return height > -1e-9 && height < _distance + 1e-9 && bottom.IsInside(bottom.ToUV(point));
        }

        /// <summary>Whether two prisms share space: an edge of one passes through the other.</summary>
        internal bool Intersects(Solid other)
            => Edges.Items.Any(e => other.IntersectWithCurve(e.AsCurve(), null).SegmentCount > 0)
               || other.Edges.Items.Any(e => IntersectWithCurve(e.AsCurve(), null).SegmentCount > 0);

        /// <summary>The parts of the curve inside the prism, found by walking it in small steps.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // The curve is sampled at 201 evenly spaced parameters, and each run of inside samples
            // becomes a straight line from its first to its last sample. Ends can therefore fall
            // short by up to a two-hundredth of the curve, curved parts come back straight, and
            // the options are ignored. Revit returns the exact pieces of the curve.
            var segments = new List<Curve>();
            XYZ first = null, last = null;
            for (var i = 0; i <= 200; i++)
            {
                var point = curve.Evaluate(i / 200.0, true);
                var inside = Contains(point);
                if (inside)
                {
                    first = first ?? point;
                    last = point;
                }

                if ((!inside || i == 200) && first != null)
                {
                    if (first.DistanceTo(last) > 1e-9)
                        segments.Add(Line.CreateBound(first, last));
                    first = null;
                }
            }

            return new SolidCurveIntersection(segments);
        }

        internal Solid Transformed(Transform transform)
            => new Solid(_profile.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList(), transform.OfVector(_direction), _distance, _elementId);
    }

    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;

        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }

        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// The union of two prisms standing on one plane and extruded the same way: the union of
        /// their outlines, extruded by the longer of the two.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            // Difference, Intersect, different directions or different base planes throw here,
            // unlike Revit, which computes them for general solids. The union is also extruded to
            // the taller height across its whole outline, so the lower prism's area gains the
            // other prism's height.
            if (booleanType != BooleanOperationsType.Union || !solid0.Direction.IsAlmostEqualTo(solid1.Direction, 1e-9)
                || Math.Abs((solid1.Profile[0].First().GetEndPoint(0) - solid0.Profile[0].First().GetEndPoint(0)).DotProduct(solid0.Direction)) > 1e-6)
                throw new Exceptions.InvalidOperationException("Stand-in: only the union of prisms on one base plane is supported.");
            var loops = PolygonUnion.Union(solid0.Profile, solid1.Profile, solid0.Direction);
            return new Solid(loops, solid0.Direction, Math.Max(solid0.Distance, solid1.Distance), null);
        }
    }

    /// <summary>Union of planar polygon regions (outer loop first, holes after), by splitting and keeping the outer boundary.</summary>
    internal static class PolygonUnion
    {
        private const double Tolerance = 1e-6;

        public static List<CurveLoop> Union(IList<CurveLoop> a, IList<CurveLoop> b, XYZ normal)
        {
            var plane = Plane.CreateByNormalAndOrigin(normal, a[0].First().GetEndPoint(0));
            var ringsA = a.Select(l => Ring(l, plane)).ToList();
            var ringsB = b.Select(l => Ring(l, plane)).ToList();
            var kept = new List<(UV From, UV To)>();
            kept.AddRange(Keep(Split(ringsA, ringsB), ringsA, ringsB, keepSharedSameDirection: true));
            kept.AddRange(Keep(Split(ringsB, ringsA), ringsB, ringsA, keepSharedSameDirection: false));
            var loops = Chain(kept).Select(MergeCollinear).ToList();
            loops = loops.OrderByDescending(l => Math.Abs(Area(l))).ToList();
            // Every loop comes back as straight lines between tessellated points, so arcs in
            // either profile become polylines, unlike a Revit union, which keeps the arcs.
            return loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(At(plane, p), At(plane, l[(i + 1) % l.Count]))).ToList())).ToList();
        }

        private static List<UV> Ring(CurveLoop loop, Plane plane)
            => loop.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1))
                .Select(p => new UV((p - plane.Origin).DotProduct(plane.XVec), (p - plane.Origin).DotProduct(plane.YVec))).ToList();

        private static XYZ At(Plane plane, UV p) => plane.Origin + plane.XVec * p.U + plane.YVec * p.V;

        private static IEnumerable<(UV From, UV To)> Segments(List<UV> ring) => ring.Select((p, i) => (p, ring[(i + 1) % ring.Count]));

        /// <summary>The rings' edges cut at every point where the other region's edges cross or touch them.</summary>
        private static List<(UV From, UV To)> Split(List<List<UV>> rings, List<List<UV>> others)
        {
            var result = new List<(UV, UV)>();
            var otherSegments = others.SelectMany(Segments).ToList();
            foreach (var (from, to) in rings.SelectMany(Segments))
            {
                var d = to - from;
                var length2 = d.U * d.U + d.V * d.V;
                var cuts = new List<double> { 0, 1 };
                foreach (var (p, q) in otherSegments)
                {
                    foreach (var point in new[] { p, q })
                        if (DistanceToSegment(point, from, to) < Tolerance)
                            cuts.Add(((point.U - from.U) * d.U + (point.V - from.V) * d.V) / length2);
                    var e = q - p;
                    var denominator = d.U * e.V - d.V * e.U;
                    if (Math.Abs(denominator) < 1e-12)
                        continue;
                    var t = ((p.U - from.U) * e.V - (p.V - from.V) * e.U) / denominator;
                    var s = ((p.U - from.U) * d.V - (p.V - from.V) * d.U) / denominator;
                    if (t > 0 && t < 1 && s >= -1e-9 && s <= 1 + 1e-9)
                        cuts.Add(t);
                }

                var sorted = cuts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
                for (var i = 0; i + 1 < sorted.Count; i++)
                {
                    if ((sorted[i + 1] - sorted[i]) * Math.Sqrt(length2) > Tolerance)
                        result.Add((from + d * sorted[i], from + d * sorted[i + 1]));
                }
            }

            return result;
        }

        private static IEnumerable<(UV From, UV To)> Keep(List<(UV From, UV To)> pieces, List<List<UV>> own, List<List<UV>> other, bool keepSharedSameDirection)
        {
            var otherSegments = other.SelectMany(Segments).ToList();
            foreach (var piece in pieces)
            {
                var mid = (piece.From + piece.To) * 0.5;
                var onBoundary = otherSegments.FirstOrDefault(s => DistanceToSegment(mid, s.From, s.To) < Tolerance);
                if (onBoundary != default)
                {
                    var same = (piece.To - piece.From).U * (onBoundary.To - onBoundary.From).U + (piece.To - piece.From).V * (onBoundary.To - onBoundary.From).V > 0;
                    if (same && keepSharedSameDirection)
                        yield return piece;
                    continue;
                }

                if (!Inside(other, mid))
                    yield return piece;
            }
        }

        private static bool Inside(List<List<UV>> rings, UV point)
            => Contains(rings[0], point) && !rings.Skip(1).Any(hole => Contains(hole, point));

        private static bool Contains(List<UV> ring, UV point)
        {
            var inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].V > point.V) != (ring[j].V > point.V)
                    && point.U < (ring[j].U - ring[i].U) * (point.V - ring[i].V) / (ring[j].V - ring[i].V) + ring[i].U)
                    inside = !inside;
            }

            return inside;
        }

        private static List<List<UV>> Chain(List<(UV From, UV To)> segments)
        {
            var loops = new List<List<UV>>();
            var left = new List<(UV From, UV To)>(segments);
            while (left.Count > 0)
            {
                var loop = new List<UV> { left[0].From };
                var current = left[0];
                left.RemoveAt(0);
                while (current.To.DistanceTo(loop[0]) > Tolerance)
                {
                    loop.Add(current.To);
                    var next = left.FindIndex(s => s.From.DistanceTo(current.To) < Tolerance);
                    if (next < 0)
                        break;
                    current = left[next];
                    left.RemoveAt(next);
                }

                if (loop.Count >= 3)
                    loops.Add(loop);
            }

            return loops;
        }

        private static List<UV> MergeCollinear(List<UV> loop)
        {
            var result = new List<UV>(loop);
            for (var i = 0; i < result.Count && result.Count > 3;)
            {
                var previous = result[(i + result.Count - 1) % result.Count];
                var next = result[(i + 1) % result.Count];
                var a = result[i] - previous;
                var b = next - result[i];
                if (Math.Abs(a.U * b.V - a.V * b.U) < 1e-9 && a.U * b.U + a.V * b.V > 0)
                    result.RemoveAt(i);
                else
                    i++;
            }

            return result;
        }

        private static double Area(List<UV> ring)
            => ring.Select((p, i) => p.U * ring[(i + 1) % ring.Count].V - ring[(i + 1) % ring.Count].U * p.V).Sum() / 2;

        private static double DistanceToSegment(UV p, UV a, UV b)
        {
            var ab = b - a;
            var length = ab.U * ab.U + ab.V * ab.V;
            var t = length < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.U - a.U) * ab.U + (p.V - a.V) * ab.V) / length));
            return p.DistanceTo(a + ab * t);
        }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // Open or non-planar loops are not checked here, unlike Revit, which throws for them.
            if (extrusionDist <= 0)
                throw new Exceptions.ArgumentOutOfRangeException("The extrusion distance must be positive.");
            return new Solid(profileLoops.ToList(), extrusionDir, extrusionDist, null);
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);

        public static Solid Clone(Solid solid) => solid.Transformed(Transform.Identity);
    }
}
