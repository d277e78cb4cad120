// Stand-in for RobotStudio's ABB.Robotics.Math (the host's math library): Vector3, a mutable double-precision 3D vector.
using System;
using System.Globalization;

namespace ABB.Robotics.Math
{
    public struct Vector3
    {
        public double x, y, z;

        public Vector3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }

        public static Vector3 ZeroVector => new Vector3(0, 0, 0);
        public static Vector3 UnitY => new Vector3(0, 1, 0);

        public double this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException();
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
        }

        public double Length() => System.Math.Sqrt(x * x + y * y + z * z);

        public void Normalize() { double l = Length(); x /= l; y /= l; z /= l; }

        public Vector3 Cross(Vector3 b) => new Vector3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);

        internal double Dot(Vector3 b) => x * b.x + y * b.y + z * b.z;

        // Unsigned angle in [0, pi] radians.
        public double Angle(Vector3 b) => System.Math.Atan2(Cross(b).Length(), Dot(b));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.x * s, a.y * s, a.z * s);

        // "x,y,z" (invariant): the compiler exports property values with Convert.ToString and reads them back.
        public override string ToString() =>
            string.Join(",", x.ToString("R", CultureInfo.InvariantCulture), y.ToString("R", CultureInfo.InvariantCulture), z.ToString("R", CultureInfo.InvariantCulture));
    }
}
