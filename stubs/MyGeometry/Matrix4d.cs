// Stand-in for the MyGeometry library used by SmartArrangement:
// row-major 4x4 matrix acting on column vectors.
namespace MyGeometry
{
    public class Matrix4d
    {
        // Element (r, c) is at e[r * 4 + c].
        private readonly double[] e = new double[16];

        public static Matrix4d IdentityMatrix()
        {
            Matrix4d m = new Matrix4d();
            m.e[0] = m.e[5] = m.e[10] = m.e[15] = 1.0;
            return m;
        }

        // Wraps 16 row-major values (used internally).
        internal static Matrix4d FromArray(double[] values)
        {
            Matrix4d m = new Matrix4d();
            values.CopyTo(m.e, 0);
            return m;
        }

        public static Matrix4d operator *(Matrix4d a, Matrix4d b)
        {
            Matrix4d m = new Matrix4d();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a.e[r * 4 + k] * b.e[k * 4 + c];
                    }
                    m.e[r * 4 + c] = s;
                }
            }
            return m;
        }

        public Matrix4d Transpose()
        {
            Matrix4d m = new Matrix4d();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    m.e[c * 4 + r] = e[r * 4 + c];
                }
            }
            return m;
        }

        // Copy of the 16 elements, row-major.
        public double[] ToArray()
        {
            return (double[])e.Clone();
        }
    }
}
