using System;

namespace App.Geometry
{
    /// <summary>4x4 matrices of the viewer as 16 doubles in OpenGL's column-major order (element [col * 4 + row]).</summary>
    public static class Matrix4Utils
    {
        /// <summary>The product a·b: b is applied first.</summary>
        public static double[] Multiply(double[] a, double[] b)
        {
            var r = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[col * 4 + k];
                    r[col * 4 + row] = s;
                }
            return r;
        }

        /// <summary>Right-handed perspective projection; <paramref name="fovY"/> in radians.</summary>
        public static double[] Perspective(double fovY, double aspect, double near, double far)
        {
            double f = 1.0 / Math.Tan(fovY / 2);
            var r = new double[16];
            r[0] = f / aspect;
            r[5] = f;
            r[10] = (far + near) / (near - far);
            r[11] = -1;
            r[14] = 2 * far * near / (near - far);
            return r;
        }

        /// <summary>View matrix of a camera at <paramref name="eye"/> looking at <paramref name="center"/>.</summary>
        public static double[] LookAt(Vector3D eye, Vector3D center, Vector3D up)
        {
            Vector3D f = (center - eye).Normalized();
            Vector3D s = Vector3D.Cross(f, up).Normalized();
            Vector3D u = Vector3D.Cross(s, f);
            return new double[]
            {
                s.X, u.X, -f.X, 0,
                s.Y, u.Y, -f.Y, 0,
                s.Z, u.Z, -f.Z, 0,
                -Vector3D.Dot(s, eye), -Vector3D.Dot(u, eye), Vector3D.Dot(f, eye), 1,
            };
        }

        /// <summary>The point (x, y, z, 1) transformed by m, divided by w.</summary>
        public static Vector3D TransformPoint(double[] m, double x, double y, double z)
        {
            double w = m[3] * x + m[7] * y + m[11] * z + m[15];
            if (Math.Abs(w) < 1e-300) w = 1;
            return new Vector3D((m[0] * x + m[4] * y + m[8] * z + m[12]) / w,
                                (m[1] * x + m[5] * y + m[9] * z + m[13]) / w,
                                (m[2] * x + m[6] * y + m[10] * z + m[14]) / w);
        }

        /// <summary>The inverse of m, or null when m is singular.</summary>
        public static double[]? Invert(double[] m)
        {
            // Gauss-Jordan elimination with partial pivoting on [m | I].
            var a = (double[])m.Clone();
            var r = new double[16];
            for (int i = 0; i < 4; i++) r[i * 4 + i] = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[c * 4 + i]) > Math.Abs(a[c * 4 + p])) p = i;
                if (Math.Abs(a[c * 4 + p]) < 1e-300) return null;
                for (int k = 0; k < 4; k++)
                {
                    (a[k * 4 + c], a[k * 4 + p]) = (a[k * 4 + p], a[k * 4 + c]);
                    (r[k * 4 + c], r[k * 4 + p]) = (r[k * 4 + p], r[k * 4 + c]);
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[k * 4 + c] /= d; r[k * 4 + c] /= d; }
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue;
                    double f = a[c * 4 + i];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[k * 4 + i] -= f * a[k * 4 + c]; r[k * 4 + i] -= f * r[k * 4 + c]; }
                }
            }
            return r;
        }
    }
}
