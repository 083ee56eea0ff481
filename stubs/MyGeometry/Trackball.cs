// Stand-in for the MyGeometry library used by SmartArrangement:
// mouse trackball producing rotation (arcball), pan and zoom matrices.
using System;

namespace MyGeometry
{
    public class Trackball
    {
        public enum MotionType { None, Rotation, Pan, Scale }

        private double width, height;
        private MotionType type = MotionType.None;
        private Vector2d start, current;

        public Trackball(double w, double h)
        {
            SetBounds(w, h);
        }

        public void SetBounds(double w, double h)
        {
            width = w;
            height = h;
        }

        public void Click(Vector2d pos, MotionType type)
        {
            this.type = type;
            start = current = pos;
        }

        public void Drag(Vector2d pos)
        {
            current = pos;
        }

        public void End()
        {
            type = MotionType.None;
        }

        // Transformation of the drag so far; identity when idle.
        public Matrix4d GetMatrix()
        {
            switch (type)
            {
                case MotionType.Rotation:
                    return Rotation();
                case MotionType.Pan:
                    double[] a = Matrix4d.IdentityMatrix().ToArray();
                    a[3] = current.x - start.x;
                    a[7] = current.y - start.y;
                    return Matrix4d.FromArray(a);
                case MotionType.Scale:
                    double f = Math.Exp((current.y - start.y) / (height > 0 ? height : 1.0));
                    double[] s = Matrix4d.IdentityMatrix().ToArray();
                    s[0] = s[5] = s[10] = f;
                    return Matrix4d.FromArray(s);
                default:
                    return Matrix4d.IdentityMatrix();
            }
        }

        // Maps a window point onto the unit sphere centred in the bounds.
        private Vector3d ToSphere(Vector2d p)
        {
            double r = Math.Max(Math.Min(width, height) / 2.0, 1e-9);
            double x = (p.x - width / 2.0) / r;
            double y = (p.y - height / 2.0) / r;
            double d2 = x * x + y * y;
            if (d2 <= 1.0)
            {
                return new Vector3d(x, y, Math.Sqrt(1.0 - d2));
            }
            double d = Math.Sqrt(d2);
            return new Vector3d(x / d, y / d, 0);
        }

        // Arcball rotation from the click point to the current point.
        private Matrix4d Rotation()
        {
            Vector3d a = ToSphere(start), b = ToSphere(current);
            Vector3d axis = new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
            if (axis.Length() < 1e-12)
            {
                return Matrix4d.IdentityMatrix();
            }
            Vector3d k = axis.Normalize();
            double dot = Math.Max(-1.0, Math.Min(1.0, a.x * b.x + a.y * b.y + a.z * b.z));
            double angle = Math.Acos(dot);
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;

            // Rodrigues formula: R = c I + s [k]x + t k k^T.
            return Matrix4d.FromArray(new double[]
            {
                c + t * k.x * k.x, t * k.x * k.y - s * k.z, t * k.x * k.z + s * k.y, 0,
                t * k.x * k.y + s * k.z, c + t * k.y * k.y, t * k.y * k.z - s * k.x, 0,
                t * k.x * k.z - s * k.y, t * k.y * k.z + s * k.x, c + t * k.z * k.z, 0,
                0, 0, 0, 1,
            });
        }
    }
}
