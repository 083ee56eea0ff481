// Stand-in for the spectral graph partitioning program used by SmartArrangement:
// normalised-cut partitioning of a METIS graph file into k groups.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Spectral
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Usage: spectral.exe -o ncut GRAPHFILE k
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: spectral -o ncut GRAPHFILE k");
                return 1;
            }
            string path = args[2].Replace('\\', '/');
            int k = int.Parse(args[3], CultureInfo.InvariantCulture);

            double[,] w = ReadGraph(path);
            int n = w.GetLength(0);
            int[] labels = n < k ? Enumerable.Range(0, n).ToArray() : Partition(w, k);

            string outName = Path.GetFileName(path) + ".part." + k;
            File.WriteAllLines(outName, labels.Select(l => l.ToString(CultureInfo.InvariantCulture)));
            return 0;
        }

        // Reads a weighted METIS graph into a dense symmetric matrix
        static double[,] ReadGraph(string path)
        {
            string[] lines = File.ReadAllLines(path);
            int li = 0;
            while (li < lines.Length && (lines[li].Trim().Length == 0 || lines[li].TrimStart().StartsWith("%")))
                li++;
            string[] head = Split(lines[li++]);
            int n = int.Parse(head[0], CultureInfo.InvariantCulture);
            var w = new double[n, n];
            for (int i = 0; i < n && li < lines.Length; i++, li++)
            {
                string[] t = Split(lines[li]);
                for (int j = 0; j + 1 < t.Length; j += 2)
                {
                    int v = int.Parse(t[j], CultureInfo.InvariantCulture) - 1;
                    double wt = double.Parse(t[j + 1], CultureInfo.InvariantCulture);
                    if (v < 0 || v >= n || v == i)
                        continue;
                    // Each edge appears from both ends; keep the larger to stay symmetric
                    double x = Math.Max(wt, w[i, v]);
                    w[i, v] = x;
                    w[v, i] = x;
                }
            }
            return w;
        }

        static string[] Split(string s)
        {
            return s.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Normalised cut: smallest eigenvectors of the normalised Laplacian, then k-means
        static int[] Partition(double[,] w, int k)
        {
            int n = w.GetLength(0);
            var dis = new double[n];
            for (int i = 0; i < n; i++)
            {
                double d = 0;
                for (int j = 0; j < n; j++)
                    d += w[i, j];
                dis[i] = d > 0 ? 1.0 / Math.Sqrt(d) : 0.0;
            }
            var a = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    a[i, j] = (i == j ? 1.0 : 0.0) - dis[i] * w[i, j] * dis[j];

            Jacobi(a, out double[] vals, out double[,] vecs);
            int[] order = Enumerable.Range(0, n).OrderBy(i => vals[i]).ThenBy(i => i).ToArray();

            // Rows of the n x k eigenvector matrix, normalised to unit length
            var rows = new double[n][];
            for (int i = 0; i < n; i++)
            {
                rows[i] = new double[k];
                double norm = 0;
                for (int c = 0; c < k; c++)
                {
                    rows[i][c] = vecs[i, order[c]];
                    norm += rows[i][c] * rows[i][c];
                }
                norm = Math.Sqrt(norm);
                if (norm > 1e-12)
                    for (int c = 0; c < k; c++)
                        rows[i][c] /= norm;
            }
            return KMeans(rows, k);
        }

        // Cyclic Jacobi for a symmetric matrix; a is destroyed, vecs holds eigenvectors in columns
        static void Jacobi(double[,] a, out double[] vals, out double[,] vecs)
        {
            int n = a.GetLength(0);
            vecs = new double[n, n];
            for (int i = 0; i < n; i++)
                vecs[i, i] = 1.0;
            for (int sweep = 0; sweep < 100; sweep++)
            {
                double off = 0;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                        off += a[p, q] * a[p, q];
                if (off < 1e-22)
                    break;
                for (int p = 0; p < n; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        double apq = a[p, q];
                        if (Math.Abs(apq) < 1e-300)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * apq);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0)
                            t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        // Rotate rows/columns p and q
                        for (int r = 0; r < n; r++)
                        {
                            double arp = a[r, p], arq = a[r, q];
                            a[r, p] = c * arp - s * arq;
                            a[r, q] = s * arp + c * arq;
                        }
                        for (int r = 0; r < n; r++)
                        {
                            double apr = a[p, r], aqr = a[q, r];
                            a[p, r] = c * apr - s * aqr;
                            a[q, r] = s * apr + c * aqr;
                        }
                        for (int r = 0; r < n; r++)
                        {
                            double vrp = vecs[r, p], vrq = vecs[r, q];
                            vecs[r, p] = c * vrp - s * vrq;
                            vecs[r, q] = s * vrp + c * vrq;
                        }
                    }
                }
            }
            vals = new double[n];
            for (int i = 0; i < n; i++)
                vals[i] = a[i, i];
        }

        // Deterministic k-means: farthest-point init from row 0, then Lloyd iterations
        static int[] KMeans(double[][] x, int k)
        {
            int n = x.Length, dim = x[0].Length;
            var centres = new double[k][];
            centres[0] = (double[])x[0].Clone();
            var minD = x.Select(r => Dist(r, centres[0])).ToArray();
            for (int c = 1; c < k; c++)
            {
                int far = 0;
                for (int i = 1; i < n; i++)
                    if (minD[i] > minD[far])
                        far = i;
                centres[c] = (double[])x[far].Clone();
                for (int i = 0; i < n; i++)
                    minD[i] = Math.Min(minD[i], Dist(x[i], centres[c]));
            }

            var labels = Enumerable.Repeat(-1, n).ToArray();
            for (int it = 0; it < 100; it++)
            {
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    int best = 0;
                    for (int c = 1; c < k; c++)
                        if (Dist(x[i], centres[c]) < Dist(x[i], centres[best]))
                            best = c;
                    if (best != labels[i])
                    {
                        labels[i] = best;
                        changed = true;
                    }
                }
                if (!changed)
                    break;
                // Recompute centres; an empty cluster keeps its old centre
                for (int c = 0; c < k; c++)
                {
                    var sum = new double[dim];
                    int count = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (labels[i] != c)
                            continue;
                        count++;
                        for (int d = 0; d < dim; d++)
                            sum[d] += x[i][d];
                    }
                    if (count > 0)
                        centres[c] = sum.Select(v => v / count).ToArray();
                }
            }
            return labels;
        }

        static double Dist(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++)
                s += (a[i] - b[i]) * (a[i] - b[i]);
            return s;
        }
    }
}
