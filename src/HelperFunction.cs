using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using MyGeometry;

namespace SmartArrangement
{
    /// <summary>
    /// The model categories; a category's data lives in data/CATEGORY.dat.
    /// </summary>
    public enum ClassName
    {
        TOY_PLANE,
        CHAIR
    }

    public class GraphMatchOption
    {
        public ClassName ModelCategory;
    }

    /// <summary>
    /// An index with a value, sorted by value.
    /// </summary>
    public class IndexValuePair : IComparable<IndexValuePair>
    {
        public int index;
        public double value;

        public IndexValuePair(int index, double value)
        {
            this.index = index;
            this.value = value;
        }

        public int CompareTo(IndexValuePair other)
        {
            return value.CompareTo(other.value);
        }
    }

    public static class HelperFunction
    {
        public static Color[] colorMall;

        #region COLORS
        /// <summary>
        /// A fixed seed gives the same palette on every run.
        /// </summary>
        public static void InitialRandomColors(int n)
        {
            Random rand = new Random(1);
            colorMall = new Color[n];
            for (int i = 0; i < n; i++)
            {
                colorMall[i] = Color.FromArgb(rand.Next(40, 256), rand.Next(40, 256), rand.Next(40, 256));
            }
        }
        #endregion

        #region GEOMETRY
        /// <summary>
        /// The axis-aligned box around all corners of the given boxes.
        /// </summary>
        public static PolyProxy FindBoundingBox(List<PolyProxy> boxes)
        {
            Vector3d min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Vector3d max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (PolyProxy box in boxes)
            {
                foreach (Point3 p in box.points3)
                {
                    min = new Vector3d(Math.Min(min.x, p.pos.x), Math.Min(min.y, p.pos.y), Math.Min(min.z, p.pos.z));
                    max = new Vector3d(Math.Max(max.x, p.pos.x), Math.Max(max.y, p.pos.y), Math.Max(max.z, p.pos.z));
                }
            }
            return new PolyProxy(min, max);
        }
        #endregion

        #region NORMALIZATION
        /// <summary>
        /// Divides every entry by the largest absolute entry, unless that is 0.
        /// </summary>
        public static void NormalizeData(double[,] data)
        {
            double max = 0;
            foreach (double v in data)
            {
                max = Math.Max(max, Math.Abs(v));
            }
            if (max == 0) return;
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    data[i, j] /= max;
                }
            }
        }

        public static void NormalizeData(double[] data)
        {
            double max = 0;
            foreach (double v in data)
            {
                max = Math.Max(max, Math.Abs(v));
            }
            if (max == 0) return;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] /= max;
            }
        }
        #endregion

        #region COMBINATORICS
        /// <summary>
        /// Adds every row with row[i] in 0..counts[i]-1, from position rowindex on.
        /// </summary>
        public static void perms(int[] row, int[] counts, int n, int rowindex, List<int[]> list)
        {
            if (rowindex == n)
            {
                list.Add((int[])row.Clone());
                return;
            }
            for (int v = 0; v < counts[rowindex]; v++)
            {
                row[rowindex] = v;
                perms(row, counts, n, rowindex + 1, list);
            }
        }

        /// <summary>
        /// Adds every ordering of arr that keeps arr[0..start-1] in place.
        /// </summary>
        public static void permutation(int[] arr, int start, List<int[]> list)
        {
            if (start >= arr.Length - 1)
            {
                list.Add((int[])arr.Clone());
                return;
            }
            for (int i = start; i < arr.Length; i++)
            {
                int t = arr[start]; arr[start] = arr[i]; arr[i] = t;
                permutation(arr, start + 1, list);
                t = arr[start]; arr[start] = arr[i]; arr[i] = t;
            }
        }
        #endregion

        /// <summary>
        /// Runs the program and waits for it. Process.Start does not map backslash paths, so the
        /// full path and the arguments are passed with the platform's separators.
        /// </summary>
        public static void ExecuteCommand(string command, string args)
        {
            char sep = Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(command.Replace('\\', sep));
            ProcessStartInfo info = new ProcessStartInfo(path, args.Replace('\\', sep));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
            }
        }
    }
}
