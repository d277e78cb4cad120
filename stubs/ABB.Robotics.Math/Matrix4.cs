// Stand-in for RobotStudio's ABB.Robotics.Math (the host's math library): Matrix4 (rigid 4x4 transform for column
// vectors; A*B applies B first), Quaternion (q1 = scalar w, q2..q4 = x, y, z) and Plane.

namespace ABB.Robotics.Math
{
    public struct Matrix4
    {
        // Rotation columns (images of the unit axes) and translation.
        private Vector3 ax, ay, az;
        public Vector3 t;

        public Matrix4(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, Vector3 translation)
        {
            ax = xAxis; ay = yAxis; az = zAxis; t = translation;
        }

        // Euler angles in radians, fixed axes X then Y then Z: R = Rz(rz) * Ry(ry) * Rx(rx).
        public Matrix4(Vector3 translation, Vector3 eulerAngles)
        {
            this = new Matrix4(new Vector3(0, 0, 1), eulerAngles.z) * new Matrix4(new Vector3(0, 1, 0), eulerAngles.y)
                 * new Matrix4(new Vector3(1, 0, 0), eulerAngles.x);
            t = translation;
        }

        // Pure rotation of angle (radians) about axis through the origin.
        public Matrix4(Vector3 axis, double angle)
        {
            axis.Normalize();
            Vector3 v = axis * System.Math.Sin(angle / 2);
            this = new Matrix4(Vector3.ZeroVector, new Quaternion(System.Math.Cos(angle / 2), v.x, v.y, v.z));
        }

        public Matrix4(Vector3 translation, Quaternion rotation)
        {
            double n = System.Math.Sqrt(rotation.q1 * rotation.q1 + rotation.q2 * rotation.q2 + rotation.q3 * rotation.q3 + rotation.q4 * rotation.q4);
            double w = rotation.q1 / n, x = rotation.q2 / n, y = rotation.q3 / n, z = rotation.q4 / n;
            ax = new Vector3(1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w));
            ay = new Vector3(2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w));
            az = new Vector3(2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y));
            t = translation;
        }

        public static Matrix4 Identity => new Matrix4(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), Vector3.ZeroVector);

        public Vector3 Translation { get => t; set => t = value; }

        public Quaternion Quaternion
        {
            get
            {
                double m00 = ax.x, m10 = ax.y, m20 = ax.z, m01 = ay.x, m11 = ay.y, m21 = ay.z, m02 = az.x, m12 = az.y, m22 = az.z;
                double tr = m00 + m11 + m22, s;
                if (tr > 0)
                {
                    s = System.Math.Sqrt(tr + 1) * 2;
                    return new Quaternion(s / 4, (m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s);
                }
                if (m00 > m11 && m00 > m22)
                {
                    s = System.Math.Sqrt(1 + m00 - m11 - m22) * 2;
                    return new Quaternion((m21 - m12) / s, s / 4, (m01 + m10) / s, (m02 + m20) / s);
                }
                if (m11 > m22)
                {
                    s = System.Math.Sqrt(1 + m11 - m00 - m22) * 2;
                    return new Quaternion((m02 - m20) / s, (m01 + m10) / s, s / 4, (m12 + m21) / s);
                }
                s = System.Math.Sqrt(1 + m22 - m00 - m11) * 2;
                return new Quaternion((m10 - m01) / s, (m02 + m20) / s, (m12 + m21) / s, s / 4);
            }
        }

        // Moves by v in the parent (reference) frame.
        public void Translate(Vector3 v) => t += v;

        // Pre-multiplies by the rotation of angle (radians) about the line through center along axis.
        public void Rotate(Vector3 center, Vector3 axis, double angle)
        {
            Matrix4 r = new Matrix4(axis, angle);
            r.t = center - r.MultiplyVector(center);
            this = r * this;
        }

        public Vector3 MultiplyVector(Vector3 v) => ax * v.x + ay * v.y + az * v.z;

        public Vector3 MultiplyPoint(Vector3 p) => MultiplyVector(p) + t;

        // Inverse of a rigid transform: (R^T, -R^T t).
        public void InvertRigid()
        {
            Matrix4 m = new Matrix4(new Vector3(ax.x, ay.x, az.x), new Vector3(ax.y, ay.y, az.y), new Vector3(ax.z, ay.z, az.z), Vector3.ZeroVector);
            m.t = m.MultiplyVector(t) * -1;
            this = m;
        }

        public bool AlmostEquals(Matrix4 m)
        {
            const double eps = 1e-6;
            for (int i = 0; i < 3; i++)
                if (System.Math.Abs(ax[i] - m.ax[i]) > eps || System.Math.Abs(ay[i] - m.ay[i]) > eps
                    || System.Math.Abs(az[i] - m.az[i]) > eps || System.Math.Abs(t[i] - m.t[i]) > eps)
                    return false;
            return true;
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b) =>
            new Matrix4(a.MultiplyVector(b.ax), a.MultiplyVector(b.ay), a.MultiplyVector(b.az), a.MultiplyPoint(b.t));
    }

    public struct Quaternion
    {
        public double q1, q2, q3, q4;

        public Quaternion(double q1, double q2, double q3, double q4) { this.q1 = q1; this.q2 = q2; this.q3 = q3; this.q4 = q4; }

        public static Quaternion Identity => new Quaternion(1, 0, 0, 0);
    }

    public struct Plane
    {
        private Vector3 normal, point;

        public Plane(Vector3 normal, Vector3 point) { normal.Normalize(); this.normal = normal; this.point = point; }

        // Orthogonal projection onto the plane.
        public Vector3 ProjectPoint(Vector3 p) => p - normal * (p - point).Dot(normal);
    }
}
