using System;

namespace App.Geometry
{
    /// <summary>A 3D point or direction of the viewer and the clearance checks.</summary>
    public readonly struct Vector3D
    {
        public readonly double X, Y, Z;

        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Len => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>The unit vector of the same direction; a zero vector stays zero.</summary>
        public Vector3D Normalized()
        {
            double len = Len;
            return len < 1e-12 ? this : this * (1.0 / len);
        }

        public static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3D Cross(Vector3D a, Vector3D b)
            => new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator -(Vector3D a) => new Vector3D(-a.X, -a.Y, -a.Z);
        public static Vector3D operator *(Vector3D a, double s) => new Vector3D(a.X * s, a.Y * s, a.Z * s);
        public static Vector3D operator *(double s, Vector3D a) => a * s;
    }
}
