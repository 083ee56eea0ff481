// Stand-in for the MyGeometry library used by SmartArrangement:
// small 2D and 3D vector value types.
using System;

namespace MyGeometry
{
    // 2D vector of doubles.
    public struct Vector2d
    {
        public double x, y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2d operator -(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x - b.x, a.y - b.y);
        }

        public static Vector2d operator /(Vector2d v, double s)
        {
            return new Vector2d(v.x / s, v.y / s);
        }

        public static bool operator ==(Vector2d a, Vector2d b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vector2d a, Vector2d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2d v && this == v;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() * 31 + y.GetHashCode();
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y);
        }
    }

    // 3D vector of doubles.
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator *(Vector3d v, double s)
        {
            return new Vector3d(v.x * s, v.y * s, v.z * s);
        }

        public static Vector3d operator *(double s, Vector3d v)
        {
            return v * s;
        }

        public static Vector3d operator /(Vector3d v, double s)
        {
            return new Vector3d(v.x / s, v.y / s, v.z / s);
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        // Unit vector in the same direction; the zero vector stays zero.
        public Vector3d Normalize()
        {
            double len = Length();
            return len > 0 ? this / len : this;
        }
    }
}
