// Stand-in for ACadSharp's CSMath: the vector, matrix and angle members that src/ calls.
using System;

namespace CSMath
{
    public readonly struct XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        internal static readonly XYZ AxisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static bool operator ==(XYZ a, XYZ b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(XYZ a, XYZ b) => !(a == b);
        public override bool Equals(object other) => other is XYZ p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public readonly struct XY
    {
        public XY(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public sealed class Matrix3
    {
        // Row-major.
        private readonly double[] m;

        private Matrix3(params double[] m)
        {
            this.m = m;
        }

        /// <summary>
        /// The DXF arbitrary axis rule: the columns are the object's X, Y and Z axes in world
        /// coordinates, so the matrix takes object coordinates to world coordinates.
        /// </summary>
        public static Matrix3 ArbitraryAxis(XYZ normal)
        {
            XYZ z = Unit(normal);
            XYZ x = Unit(Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
                ? Cross(new XYZ(0, 1, 0), z)
                : Cross(new XYZ(0, 0, 1), z));
            XYZ y = Unit(Cross(z, x));
            return new Matrix3(x.X, y.X, z.X, x.Y, y.Y, z.Y, x.Z, y.Z, z.Z);
        }

        public Matrix3 Transpose() => new Matrix3(m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8]);

        public static XYZ operator *(Matrix3 a, XYZ p) => new XYZ(
            a.m[0] * p.X + a.m[1] * p.Y + a.m[2] * p.Z,
            a.m[3] * p.X + a.m[4] * p.Y + a.m[5] * p.Z,
            a.m[6] * p.X + a.m[7] * p.Y + a.m[8] * p.Z);

        private static XYZ Cross(XYZ a, XYZ b) => new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        private static XYZ Unit(XYZ a)
        {
            double length = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
            return new XYZ(a.X / length, a.Y / length, a.Z / length);
        }
    }

    public static class MathHelper
    {
        /// <summary>
        /// Radians to degrees. normalize keeps the result within one turn (the sign kept), positive
        /// then moves a negative result up by one turn, so both give [0, 360).
        /// </summary>
        public static double RadToDeg(double value, bool normalize, bool positive)
        {
            double degrees = value * 180 / Math.PI;
            if (normalize) degrees %= 360;
            if (positive && degrees < 0) degrees += 360;
            return degrees;
        }
    }
}
