// Stand-in for the Revit API (the host program): points, vectors, transforms, lines and arcs with
// their arithmetic, and the geometry containers (solids, faces, edges) that tests fill in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ() : this(0, 0, 0) { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        [IndexerName("Coordinate")]
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

        public XYZ CrossProduct(XYZ source)
            => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;

        public XYZ Normalize()
        {
            var length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);

        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public double AngleTo(XYZ source)
        {
            var cos = DotProduct(source) / (GetLength() * source.GetLength());
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        /// <summary>The angle from this vector to the other, counter-clockwise about the normal, in [0, 2π).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var a = Subtract(normal.Multiply(DotProduct(normal)));
            var b = right.Subtract(normal.Multiply(right.DotProduct(normal)));
            var angle = Math.Atan2(normal.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public static UV Zero { get; } = new UV(0, 0);

        public UV() : this(0, 0) { }

        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public UV Add(UV source) => new UV(U + source.U, V + source.V);
        public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
        public UV Multiply(double value) => new UV(U * value, V * value);
        public UV Divide(double value) => new UV(U / value, V / value);
        public double DistanceTo(UV source) => Math.Sqrt((U - source.U) * (U - source.U) + (V - source.V) * (V - source.V));
        public bool IsAlmostEqualTo(UV source) => DistanceTo(source) < 1e-9;

        public static UV operator +(UV left, UV right) => left.Add(right);
        public static UV operator -(UV left, UV right) => left.Subtract(right);
        public static UV operator *(UV left, double value) => left.Multiply(value);
        public static UV operator /(UV left, double value) => left.Divide(value);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", U, V);
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        [IndexerName("Basis")]
        public XYZ this[int index] => index == 0 ? BasisX : index == 1 ? BasisY : index == 2 ? BasisZ : Origin;

        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Scale => BasisX.GetLength();
        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public Transform Multiply(Transform right)
            => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                var x = BasisY.CrossProduct(BasisZ) / det;
                var y = BasisZ.CrossProduct(BasisX) / det;
                var z = BasisX.CrossProduct(BasisY) / det;
                var inverse = new Transform
                {
                    BasisX = new XYZ(x.X, y.X, z.X),
                    BasisY = new XYZ(x.Y, y.Y, z.Y),
                    BasisZ = new XYZ(x.Z, y.Z, z.Z),
                    Origin = XYZ.Zero
                };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public bool AlmostEqual(Transform right)
            => Origin.IsAlmostEqualTo(right.Origin) && BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ);

        public static Transform CreateTranslation(XYZ vector)
        {
            var transform = Identity;
            transform.Origin = vector;
            return transform;
        }

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ), Origin = XYZ.Zero };
            rotation.Origin = origin - rotation.OfVector(origin);
            return rotation;
        }

        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            var reflection = new Transform { BasisX = Reflect(XYZ.BasisX), BasisY = Reflect(XYZ.BasisY), BasisZ = Reflect(XYZ.BasisZ), Origin = XYZ.Zero };
            reflection.Origin = plane.Origin - reflection.OfVector(plane.Origin);
            return reflection;
        }
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin, XYZ xVec, XYZ yVec)
        {
            Normal = normal;
            Origin = origin;
            XVec = xVec;
            YVec = yVec;
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n) : XYZ.BasisX.CrossProduct(n)).Normalize();
            if (n.IsAlmostEqualTo(XYZ.BasisZ))
                x = XYZ.BasisX;
            return new Plane(n, origin, x, n.CrossProduct(x));
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
            => new Plane(basisX.CrossProduct(basisY).Normalize(), origin, basisX.Normalize(), basisY.Normalize());

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            var x = (point2 - point1).Normalize();
            var n = x.CrossProduct(point3 - point1).Normalize();
            return new Plane(n, point1, x, n.CrossProduct(x));
        }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            var d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }
    }

    public class SketchPlane : Element
    {
        private SketchPlane(Plane plane) { Plane = plane; }

        public Plane GetPlane() => Plane;
        internal Plane Plane { get; }

        public static SketchPlane Create(Document document, Plane plane) => document.Created(new SketchPlane(plane));
    }

    public abstract class GeometryObject
    {
        private static int _nextId;

        public int Id { get; } = ++_nextId;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public Visibility Visibility { get; set; } = Visibility.Visible;
        /// <summary>
        /// This is a fixed true in this stub. Revit reports false for geometry built through the
        /// API, such as a line from Line.CreateBound or a point from Point.Create, and true only
        /// for geometry taken from an element.
        /// </summary>
        public bool IsElementGeometry => true;
    }

    public enum Visibility { Invisible, Visible, InvisibleInCurrentView }

    public enum SetComparisonResult { LeftEmpty = 1, RightEmpty = 2, BothEmpty = 3, Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
        public Edge EdgeObject { get; internal set; }
        public double EdgeParameter { get; internal set; }
    }

    public class IntersectionResultArray : APIArray<IntersectionResult>
    {
        public void Append(IntersectionResult result) => Items.Add(result);
    }

    public abstract class Curve : GeometryObject
    {
        internal const double Tolerance = 1e-6;

        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public bool IsCyclic => this is Arc && !IsBound;
        public double Period => 2 * Math.PI;

        /// <summary>Stand-in: the element reference of a curve taken from an element's geometry, if any.</summary>
        public Reference Reference { get; set; }

        public abstract double GetEndParameter(int index);

        public XYZ GetEndPoint(int index) => Evaluate(GetEndParameter(index), false);

        public Reference GetEndPointReference(int index) => Reference == null ? null : new Reference(Reference.ElementId, this, GetEndPoint(index));

        public XYZ Evaluate(double parameter, bool normalized)
            => PointAt(normalized ? GetEndParameter(0) + parameter * (GetEndParameter(1) - GetEndParameter(0)) : parameter);

        public double ComputeNormalizedParameter(double rawParameter)
            => (rawParameter - GetEndParameter(0)) / (GetEndParameter(1) - GetEndParameter(0));

        public double ComputeRawParameter(double normalizedParameter)
            => GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));

        internal abstract XYZ PointAt(double parameter);
        internal abstract XYZ TangentAt(double parameter);

        /// <summary>The raw parameter of the curve point nearest the given point (unbound: anywhere on the carrier).</summary>
        internal abstract double ClosestParameter(XYZ point, bool clampToEnds);

        /// <summary>
        /// Only the point and the tangent are filled in here. BasisY and BasisZ stay the identity
        /// axes. For an arc, BasisX is the unit tangent, not scaled by the radius. Revit returns
        /// the first derivative in BasisX and the second derivative in BasisY, so for an arc BasisX
        /// has length equal to the radius.
        /// </summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var raw = normalized ? ComputeRawParameter(parameter) : parameter;
            var transform = Transform.Identity;
            transform.Origin = PointAt(raw);
            transform.BasisX = TangentAt(raw);
            return transform;
        }

        public IntersectionResult Project(XYZ point)
        {
            var parameter = ClosestParameter(point, true);
            var onCurve = PointAt(parameter);
            return new IntersectionResult { XYZPoint = onCurve, Parameter = parameter, Distance = onCurve.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public bool IsInside(double parameter) => parameter >= GetEndParameter(0) - Tolerance && parameter <= GetEndParameter(1) + Tolerance;

        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        public abstract Curve CreateOffset(double offsetDist, XYZ referenceVector);
        public abstract Curve Clone();
        public abstract void MakeBound(double startParameter, double endParameter);
        public abstract void MakeUnbound();

        public IList<XYZ> Tessellate()
        {
            // The point count is fixed in this stub. A line gives its two endpoints, and an arc
            // always gives 25 points at equal parameter steps. Revit chooses the number of points
            // from the curve and its display tolerance.
            var count = this is Line ? 1 : 24;
            return Enumerable.Range(0, count + 1).Select(i => Evaluate((double)i / count, true)).ToList();
        }

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        /// <summary>Disjoint, Overlap (crossing or touching, with the points), or for curves on one carrier Equal, Subset, Superset or Overlap.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            var sameCarrier = CurveIntersections.SameCarrier(this, curve);
            if (sameCarrier)
                return CurveIntersections.CompareOnCarrier(this, curve, resultArray);
            foreach (var point in CurveIntersections.Points(this, curve))
                resultArray.Append(new IntersectionResult { XYZPoint = point, Parameter = ClosestParameter(point, false), UVPoint = new UV(ClosestParameter(point, false), curve.ClosestParameter(point, false)) });
            if (resultArray.IsEmpty)
            {
                resultArray = null;
                return SetComparisonResult.Disjoint;
            }

            return SetComparisonResult.Overlap;
        }
    }

    public class Line : Curve
    {
        private XYZ _origin;
        private XYZ _direction;
        private double _start;
        private double _end;
        private bool _bound;

        private Line(XYZ origin, XYZ direction, double start, double end, bool bound)
        {
            _origin = origin;
            _direction = direction;
            _start = start;
            _end = end;
            _bound = bound;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var length = endpoint1.DistanceTo(endpoint2);
            if (length < 1.0 / 256.0 / 2)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, 0, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 0, false);

        public XYZ Origin => _bound ? GetEndPoint(0) : _origin;
        public XYZ Direction => _direction;
        public override bool IsBound => _bound;
        public override double Length => _bound ? _end - _start : double.PositiveInfinity;

        public override double GetEndParameter(int index)
        {
            if (!_bound)
                throw new Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? _start : _end;
        }

        internal override XYZ PointAt(double parameter) => _origin + _direction * parameter;
        internal override XYZ TangentAt(double parameter) => _direction;

        internal override double ClosestParameter(XYZ point, bool clampToEnds)
        {
            var t = (point - _origin).DotProduct(_direction);
            return clampToEnds && _bound ? Math.Max(_start, Math.Min(_end, t)) : t;
        }

        public override Curve CreateTransformed(Transform transform)
            => _bound
                ? CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
                : CreateUnbound(transform.OfPoint(_origin), transform.OfVector(_direction));

        public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));

        public override Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            var shift = _direction.CrossProduct(referenceVector).Normalize() * offsetDist;
            return CreateTransformed(Transform.CreateTranslation(shift));
        }

        public override Curve Clone() => new Line(_origin, _direction, _start, _end, _bound) { Reference = Reference };

        public override void MakeBound(double startParameter, double endParameter)
        {
            _start = startParameter;
            _end = endParameter;
            _bound = true;
        }

        public override void MakeUnbound() => _bound = false;
    }

    public class Arc : Curve
    {
        private double _start;
        private double _end;
        private bool _bound = true;

        private Arc(XYZ center, double radius, double start, double end, XYZ xDirection, XYZ yDirection)
        {
            Center = center;
            Radius = radius;
            _start = start;
            _end = end;
            XDirection = xDirection.Normalize();
            YDirection = yDirection.Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public override bool IsBound => _bound;
        public override double Length => Radius * (_end - _start);

        /// <summary>
        /// The axes are normalized in the constructor, and nothing else is checked. Revit rejects
        /// axes that are not unit length or not perpendicular, and throws on those inputs.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
            => new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
            => new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0 - pointOnArc;
            var b = end1 - pointOnArc;
            var axb = a.CrossProduct(b);
            if (axb.GetLength() < 1e-12)
                throw new Exceptions.ArgumentException("The points are collinear.");
            var center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / (2 * axb.DotProduct(axb));
            var radius = center.DistanceTo(end0);
            // Orient the plane so that the arc runs counter-clockwise from end0 through pointOnArc to end1.
            var normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            var x = (end0 - center).Normalize();
            var y = normal.CrossProduct(x);
            var endAngle = x.AngleOnPlaneTo(end1 - center, normal);
            return new Arc(center, radius, 0, endAngle, x, y);
        }

        public override double GetEndParameter(int index) => index == 0 ? _start : _end;

        internal override XYZ PointAt(double parameter)
            => Center + XDirection * (Radius * Math.Cos(parameter)) + YDirection * (Radius * Math.Sin(parameter));

        internal override XYZ TangentAt(double parameter) => (YDirection * Math.Cos(parameter) - XDirection * Math.Sin(parameter));

        internal double AngleOf(XYZ point)
        {
            var angle = XDirection.AngleOnPlaneTo(point - Center, Normal);
            while (angle < _start - Tolerance) angle += 2 * Math.PI;
            return angle;
        }

        internal override double ClosestParameter(XYZ point, bool clampToEnds)
        {
            var angle = AngleOf(point);
            if (!clampToEnds || !_bound || angle <= _end + Tolerance)
                return angle;
            return PointAt(_start).DistanceTo(point) <= PointAt(_end).DistanceTo(point) ? _start : _end;
        }

        public override Curve CreateTransformed(Transform transform)
            => new Arc(transform.OfPoint(Center), Radius * transform.Scale, _start, _end, transform.OfVector(XDirection), transform.OfVector(YDirection)) { _bound = _bound };

        public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));

        public override Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            var sign = referenceVector.DotProduct(Normal) >= 0 ? 1 : -1;
            return new Arc(Center, Radius + sign * offsetDist, _start, _end, XDirection, YDirection);
        }

        public override Curve Clone() => new Arc(Center, Radius, _start, _end, XDirection, YDirection) { _bound = _bound, Reference = Reference };

        public override void MakeBound(double startParameter, double endParameter)
        {
            _start = startParameter;
            _end = endParameter;
            _bound = true;
        }

        public override void MakeUnbound()
        {
            _start = 0;
            _end = 2 * Math.PI;
            _bound = false;
        }
    }

    /// <summary>Line and arc intersections, worked out exactly.</summary>
    internal static class CurveIntersections
    {
        private const double Tolerance = 1e-6;

        public static bool SameCarrier(Curve a, Curve b)
        {
            if (a is Line la && b is Line lb)
            {
                var point = lb.PointAt(0);
                return la.Direction.CrossProduct(lb.Direction).GetLength() < Tolerance
                       && la.PointAt(la.ClosestParameter(point, false)).DistanceTo(point) < Tolerance;
            }
            if (a is Arc aa && b is Arc ab)
                return aa.Center.IsAlmostEqualTo(ab.Center, Tolerance) && Math.Abs(aa.Radius - ab.Radius) < Tolerance
                       && aa.Normal.CrossProduct(ab.Normal).GetLength() < Tolerance;
            return false;
        }

        /// <summary>Two curves on one line or circle: compares their extents.</summary>
        public static SetComparisonResult CompareOnCarrier(Curve a, Curve b, IntersectionResultArray results)
        {
            if (!a.IsBound || !b.IsBound)
                return SetComparisonResult.Equal;
            double a0 = a.GetEndParameter(0), a1 = a.GetEndParameter(1);
            var bs = new[] { a.ClosestParameter(b.GetEndPoint(0), false), a.ClosestParameter(b.GetEndPoint(1), false) };
            double b0 = bs.Min(), b1 = bs.Max();
            var scale = a is Arc arc ? arc.Radius : 1;
            var tol = Tolerance / scale;
            if (Math.Abs(a0 - b0) < tol && Math.Abs(a1 - b1) < tol)
                return SetComparisonResult.Equal;
            if (b1 < a0 - tol || b0 > a1 + tol)
                return SetComparisonResult.Disjoint;
            if (Math.Abs(b1 - a0) < tol || Math.Abs(b0 - a1) < tol)
            {
                results.Append(new IntersectionResult { XYZPoint = a.PointAt(Math.Abs(b1 - a0) < tol ? a0 : a1) });
                return SetComparisonResult.Overlap;
            }
            if (b0 >= a0 - tol && b1 <= a1 + tol)
                return SetComparisonResult.Superset;
            if (a0 >= b0 - tol && a1 <= b1 + tol)
                return SetComparisonResult.Subset;
            return SetComparisonResult.Overlap;
        }

        public static IEnumerable<XYZ> Points(Curve a, Curve b)
        {
            IEnumerable<XYZ> candidates;
            // Only line–line, line–arc, arc–line and arc–arc pairs are intersected in this stub.
            // Any other pair of curve types yields no points, so Intersect reports it as Disjoint.
            // Revit intersects all of its curve types.
            if (a is Line la && b is Line lb)
                candidates = LineLine(la, lb);
            else if (a is Line l1 && b is Arc a1)
                candidates = LineArc(l1, a1);
            else if (a is Arc a2 && b is Line l2)
                candidates = LineArc(l2, a2);
            else if (a is Arc x && b is Arc y)
                candidates = ArcArc(x, y);
            else
                candidates = Enumerable.Empty<XYZ>();
            var points = new List<XYZ>();
            foreach (var point in candidates)
            {
                if (OnCurve(a, point) && OnCurve(b, point) && !points.Any(p => p.IsAlmostEqualTo(point, Tolerance)))
                    points.Add(point);
            }

            return points;
        }

        private static bool OnCurve(Curve curve, XYZ point)
        {
            var parameter = curve.ClosestParameter(point, false);
            return curve.PointAt(parameter).DistanceTo(point) < Tolerance && (!curve.IsBound || curve.IsInside(parameter));
        }

        private static IEnumerable<XYZ> LineLine(Line a, Line b)
        {
            var w0 = a.PointAt(0) - b.PointAt(0);
            double d1 = a.Direction.DotProduct(b.Direction), e1 = a.Direction.DotProduct(w0), e2 = b.Direction.DotProduct(w0);
            var denominator = 1 - d1 * d1;
            if (Math.Abs(denominator) < 1e-12)
                yield break;
            var s = (d1 * e2 - e1) / denominator;
            yield return a.PointAt(s);
        }

        private static IEnumerable<XYZ> LineArc(Line line, Arc arc)
        {
            var normal = arc.Normal;
            var along = line.Direction.DotProduct(normal);
            var origin = line.PointAt(0);
            if (Math.Abs(along) > 1e-9)
            {
                yield return line.PointAt((arc.Center - origin).DotProduct(normal) / along);
                yield break;
            }

            var f = origin - arc.Center;
            var b = f.DotProduct(line.Direction);
            var c = f.DotProduct(f) - arc.Radius * arc.Radius;
            var discriminant = b * b - c;
            if (discriminant < -Tolerance)
                yield break;
            var root = Math.Sqrt(Math.Max(0, discriminant));
            yield return line.PointAt(-b - root);
            yield return line.PointAt(-b + root);
        }

        private static IEnumerable<XYZ> ArcArc(Arc a, Arc b)
        {
            if (a.Normal.CrossProduct(b.Normal).GetLength() > 1e-9)
                yield break;
            var d = b.Center - a.Center;
            var distance = d.GetLength();
            if (distance < 1e-12 || distance > a.Radius + b.Radius + Tolerance || distance < Math.Abs(a.Radius - b.Radius) - Tolerance)
                yield break;
            var along = (a.Radius * a.Radius - b.Radius * b.Radius + distance * distance) / (2 * distance);
            var height = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
            var axis = d / distance;
            var across = a.Normal.CrossProduct(axis);
            yield return a.Center + axis * along + across * height;
            yield return a.Center + axis * along - across * height;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var curve in curves)
                loop.Append(curve);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original.Select(c => c.Clone()).ToList());

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
            => Create(loop.Select(c => c.CreateTransformed(transform)).ToList());

        public int NumberOfCurves() => _curves.Count;

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-4)
                throw new Exceptions.ArgumentException("The curve does not continue the loop.");
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count == 0 || _curves[0].GetEndPoint(0).DistanceTo(_curves[_curves.Count - 1].GetEndPoint(1)) > 1e-4;

        public double GetExactLength() => _curves.Sum(c => c.Length);

        /// <summary>
        /// This is a fixed true in this stub. Revit returns false for a loop whose curves do not
        /// lie in one plane.
        /// </summary>
        public bool HasPlane() => true;

        public Plane GetPlane()
        {
            var points = _curves.SelectMany(c => c.Tessellate()).ToList();
            var normal = XYZ.Zero;
            for (var i = 0; i < points.Count; i++)
                normal += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return Plane.CreateByNormalAndOrigin(normal.IsZeroLength() ? XYZ.BasisZ : normal.Normalize(), points[0]);
        }

        public bool IsCounterclockwise(XYZ normal)
        {
            var points = _curves.SelectMany(c => c.Tessellate()).ToList();
            var sum = XYZ.Zero;
            for (var i = 0; i < points.Count; i++)
                sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return sum.DotProduct(normal) > 0;
        }

        public void Flip()
        {
            var reversed = _curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
        }

        public void Transform(Transform transform)
        {
            var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(moved);
        }

        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var offsets = original.Select(c => c.CreateOffset(offsetDist, normal)).ToList();
            var trimmed = new List<Curve>();
            for (var i = 0; i < offsets.Count; i++)
            {
                var previous = offsets[(i + offsets.Count - 1) % offsets.Count];
                var next = offsets[(i + 1) % offsets.Count];
                var start = Corner(previous, offsets[i]) ?? offsets[i].GetEndPoint(0);
                var end = Corner(offsets[i], next) ?? offsets[i].GetEndPoint(1);
                trimmed.Add(offsets[i] is Arc arc ? Arc.Create(start, end, arc.Evaluate(0.5, true)) : Line.CreateBound(start, end));
            }

            return Create(trimmed);
        }

        private static XYZ Corner(Curve a, Curve b)
        {
            var carrierA = a is Line la ? Line.CreateUnbound(la.Origin, la.Direction) : a;
            var carrierB = b is Line lb ? Line.CreateUnbound(lb.Origin, lb.Direction) : b;
            var points = CurveIntersections.Points(carrierA, carrierB).ToList();
            return points.OrderBy(p => p.DistanceTo(a.GetEndPoint(1))).FirstOrDefault();
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Stand-in: the common body of the API's typed arrays, a list read by index and enumerated.</summary>
    public abstract class APIArray<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        protected APIArray() { }
        protected APIArray(IEnumerable<T> items) { Items.AddRange(items); }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;

        [IndexerName("Element")]
        public T this[int index] => get_Item(index);

        public T get_Item(int index) => Items[index];

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class CurveArray : APIArray<Curve>
    {
        public void Append(Curve curve) => Items.Add(curve);
        public void Insert(Curve curve, int index) => Items.Insert(index, curve);
        public void Clear() => Items.Clear();
    }

    public class CurveArrArray : APIArray<CurveArray>
    {
        public void Append(CurveArray array) => Items.Add(array);
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        /// <summary>Stand-in: a box from its two corners.</summary>
        public BoundingBoxXYZ(XYZ min, XYZ max)
        {
            Min = min;
            Max = max;
        }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        [IndexerName("Bound")]
        public XYZ this[int index] => index == 0 ? Min : Max;

        public XYZ get_Bounds(int bound) => bound == 0 ? Min : Max;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        /// <summary>
        /// Only solids and curves are transformed here. Points, planes, nested instances and any
        /// other objects pass through unchanged. Revit's GetTransformed applies the transform to
        /// all the geometry it holds.
        /// </summary>
        public GeometryElement GetTransformed(Transform transform)
            => new GeometryElement(_objects.Select(o => o is Solid solid ? SolidUtils.CreateTransformed(solid, transform)
                : o is Curve curve ? curve.CreateTransformed(transform) : o));

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        /// <summary>Stand-in: the geometry of a family instance: its symbol geometry placed by a transform.</summary>
        public GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform)
        {
            _symbolGeometry = new GeometryElement(symbolGeometry);
            Transform = transform;
        }

        public Transform Transform { get; }

        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform.Multiply(Transform));
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
        public GeometryElement GetSymbolGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform);
    }

    public class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }
        public XYZ Coord { get; }
        public static Point Create(XYZ coord) => new Point(coord);
    }
}
