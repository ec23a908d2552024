// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public XYZ Normalize()
        {
            double len = GetLength();
            if (len == 0.0)
            {
                return new XYZ(0, 0, 0);
            }
            return new XYZ(X / len, Y / len, Z / len);
        }
        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public double DistanceTo(XYZ source) => (this - source).GetLength();

        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double v) => new XYZ(a.X * v, a.Y * v, a.Z * v);
        public static XYZ operator /(XYZ a, double v) => new XYZ(a.X / v, a.Y / v, a.Z / v);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
        }
    }

    public abstract class GeometryObject
    {
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);

        public abstract double Length { get; }

        // normalized: 0 is the start and 1 the end; otherwise the raw parameter.
        public abstract XYZ Evaluate(double parameter, bool normalized);

        internal abstract Curve Moved(XYZ translation);
    }

    public class Line : Curve
    {
        // Revit's ShortCurveTolerance (Application.ShortCurveTolerance) is 1/256 ft.
        internal const double ShortCurveTolerance = 1.0 / 256.0;

        private readonly XYZ m_p0;
        private readonly XYZ m_p1;

        private Line(XYZ p0, XYZ p1)
        {
            m_p0 = p0;
            m_p1 = p1;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("endpoint1");
            }
            if (endpoint2 == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("endpoint2");
            }
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            }
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The given value for index must be 0 or 1.", "index");
            }
            return index == 0 ? m_p0 : m_p1;
        }

        public override double Length => m_p0.DistanceTo(m_p1);

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return m_p0 + (m_p1 - m_p0) * t;
        }

        internal override Curve Moved(XYZ translation) => new Line(m_p0 + translation, m_p1 + translation);
    }

    public class Arc : Curve
    {
        private readonly XYZ m_center;
        private readonly double m_radius;
        private readonly XYZ m_xAxis;
        private readonly XYZ m_yAxis;
        private readonly double m_endAngle;

        private Arc(XYZ center, double radius, XYZ xAxis, XYZ yAxis, double endAngle)
        {
            m_center = center;
            m_radius = radius;
            m_xAxis = xAxis;
            m_yAxis = yAxis;
            m_endAngle = endAngle;
        }

        // The arc starts at end0, passes through pointOnArc and ends at end1.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0;
            XYZ b = pointOnArc;
            XYZ c = end1;
            XYZ ab = b - a;
            XYZ ac = c - a;
            XYZ n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (n2 < 1.0e-18 || end0.DistanceTo(end1) < Line.ShortCurveTolerance)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear or too close to define an arc.");
            }
            // Circumcentre of the triangle a, b, c.
            XYZ toCenter = (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2.0 * n2);
            XYZ center = a + toCenter;
            double radius = toCenter.GetLength();
            XYZ xAxis = (a - center).Normalize();
            XYZ normal = n.Normalize();
            XYZ yAxis = normal.CrossProduct(xAxis);
            double endAngle = AngleOf(c - center, xAxis, yAxis);
            double midAngle = AngleOf(b - center, xAxis, yAxis);
            if (midAngle > endAngle)
            {
                yAxis = -yAxis;
                endAngle = AngleOf(c - center, xAxis, yAxis);
            }
            return new Arc(center, radius, xAxis, yAxis, endAngle);
        }

        private static double AngleOf(XYZ v, XYZ xAxis, XYZ yAxis)
        {
            double ang = Math.Atan2(v.DotProduct(yAxis), v.DotProduct(xAxis));
            if (ang < 0)
            {
                ang += 2.0 * Math.PI;
            }
            return ang;
        }

        public override double Length => m_radius * m_endAngle;

        public override XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The given value for index must be 0 or 1.", "index");
            }
            return PointAt(index == 0 ? 0.0 : m_endAngle);
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            return PointAt(normalized ? parameter * m_endAngle : parameter);
        }

        private XYZ PointAt(double angle)
        {
            return m_center + m_xAxis * (m_radius * Math.Cos(angle)) + m_yAxis * (m_radius * Math.Sin(angle));
        }

        internal override Curve Moved(XYZ translation)
        {
            return new Arc(m_center + translation, m_radius, m_xAxis, m_yAxis, m_endAngle);
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>
        /// Here the channels can only be set through the constructor, unlike Revit's Color, whose
        /// Red, Green and Blue properties can also be set after the color is created.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
