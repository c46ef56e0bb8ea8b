// Stand-in for the Revit API (the host program): solids, faces and edges. A solid is a polyhedron
// made by extruding planar loops (GeometryCreationUtilities) and moved by transforms; its faces
// answer curve and point queries by plain geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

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
        public Curve AsCurveFollowingFace(Face faceForDir) => _curve;
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        public Reference GetEndPointReference(int index) => Reference == null ? null : new Reference(Reference.ElementId, this, _curve.GetEndPoint(index));
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges = new List<Edge>();

        public EdgeArray() { }
        internal EdgeArray(IEnumerable<Edge> edges) { _edges.AddRange(edges); }

        public int Size => _edges.Count;
        public bool IsEmpty => _edges.Count == 0;

        [IndexerName("Edge")]
        public Edge this[int index] => _edges[index];

        public Edge get_Item(int index) => _edges[index];
        public void Append(Edge edge) => _edges.Add(edge);

        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _arrays = new List<EdgeArray>();

        public int Size => _arrays.Count;
        public bool IsEmpty => _arrays.Count == 0;

        [IndexerName("Array")]
        public EdgeArray this[int index] => _arrays[index];

        public EdgeArray get_Item(int index) => _arrays[index];
        public void Append(EdgeArray array) => _arrays.Add(array);

        public IEnumerator<EdgeArray> GetEnumerator() => _arrays.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
            => EdgeLoops.Select(loop => CurveLoop.Create(loop.Select(e => e.AsCurve()).ToList())).ToList();
    }

    public class PlanarFace : Face
    {
        private readonly List<List<XYZ>> _loops;

        /// <summary>A planar face bounded by loops of curves (the first one outer), on an element.</summary>
        public PlanarFace(IList<CurveLoop> loops, ElementId elementId = null)
        {
            var plane = loops[0].GetPlane();
            FaceNormal = plane.Normal;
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

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces = new List<Face>();

        public FaceArray() { }
        internal FaceArray(IEnumerable<Face> faces) { _faces.AddRange(faces); }

        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;

        [IndexerName("Face")]
        public Face this[int index] => _faces[index];

        public Face get_Item(int index) => _faces[index];
        public void Append(Face face) => _faces.Add(face);

        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        private readonly List<CurveLoop> _profile;
        private readonly XYZ _direction;
        private readonly double _distance;
        private readonly ElementId _elementId;

        internal Solid(List<CurveLoop> profile, XYZ direction, double distance, ElementId elementId)
        {
            _profile = profile;
            _direction = direction.Normalize();
            _distance = distance;
            _elementId = elementId;
            var bottom = profile;
            var top = profile.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(_direction * distance))).ToList();
            var faces = new List<Face> { new PlanarFace(bottom, elementId), new PlanarFace(top, elementId) };
            foreach (var curve in profile.SelectMany(l => l))
            {
                if (curve is Line)
                {
                    var p0 = curve.GetEndPoint(0);
                    var p1 = curve.GetEndPoint(1);
                    var up = _direction * distance;
                    faces.Add(new PlanarFace(new List<CurveLoop> { CurveLoop.Create(new List<Curve>
                    {
                        Line.CreateBound(p0, p1), Line.CreateBound(p1, p1 + up), Line.CreateBound(p1 + up, p0 + up), Line.CreateBound(p0 + up, p0)
                    }) }, elementId));
                }
            }

            Faces = new FaceArray(faces);
            var edges = bottom.SelectMany(l => l).Concat(top.SelectMany(l => l))
                .Concat(profile.SelectMany(l => l).Select(c => (Curve)Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(0) + _direction * distance)));
            Edges = new EdgeArray(edges.Select(c => new Edge(c, elementId)));
        }

        /// <summary>Stand-in: the same solid as a geometry object of an element, so that its faces and edges carry references.</summary>
        public Solid On(Element element) => new Solid(_profile, _direction, _distance, element.Id);

        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
        public double SurfaceArea => Faces.Sum(f => f.Area);

        public double Volume => Math.Abs(((PlanarFace)Faces[0]).Area * _distance * _direction.DotProduct(((PlanarFace)Faces[0]).FaceNormal));

        public XYZ ComputeCentroid()
        {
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
            var points = Edges.SelectMany(e => e.Tessellate()).ToList();
            return new BoundingBoxXYZ(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        internal Solid Transformed(Transform transform)
            => new Solid(_profile.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList(), transform.OfVector(_direction), _distance, _elementId);
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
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
