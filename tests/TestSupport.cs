/*
 * Gives the tests reflection access to MeshView's private fields and to Control's protected mouse
 * handlers. It also offers lookups of tool strip items and controls, showing a form while pumping
 * its messages, and counting drawn pixels by reading back the GL frame. The GRAPHS region builds
 * box meshes into ComponentGraphs, prepared the same way UnpackData prepares them, and writes
 * category .dat files holding stacked boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MyGeometry;
using SmartArrangement;
using Tao.OpenGl;
using Tao.Platform.Windows;
using Xunit;

// The views share one X connection and GL state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartArrangement.Tests
{
    public static class Support
    {
        public static T Field<T>(object o, string name)
        {
            // The field is always looked up on MeshView, so o must be a MeshView. An unknown name
            // makes GetField return null, and calling GetValue on it then throws.
            return (T)typeof(MeshView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Calls the view's protected mouse handler, as a press, move or release would.
        /// </summary>
        public static void Mouse(Control c, string what, MouseButtons b, int x, int y)
        {
            // Any text other than "down" or "move" is treated as a release.
            string name = what == "down" ? "OnMouseDown" : what == "move" ? "OnMouseMove" : "OnMouseUp";
            // Calling Control's protected handler through reflection still dispatches to the
            // view's override. The event reports one click and no wheel delta.
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(b, 1, x, y, 0) });
        }

        public static ToolStripItem Item(FormMain form, string text)
        {
            // Only the top-level items of the first tool strip are searched. A text that matches
            // nothing returns null, so a later PerformClick throws.
            foreach (ToolStripItem i in FindAll<ToolStrip>(form)[0].Items)
            {
                if (i.Text == text) return i;
            }
            return null;
        }

        public static List<T> FindAll<T>(Control parent)
        {
            List<T> found = new List<T>();
            // Only direct children are checked, with no recursion into nested controls.
            foreach (Control c in parent.Controls)
            {
                // T has no constraint, so the cast goes through object.
                if (c is T) found.Add((T)(object)c);
            }
            return found;
        }

        /// <summary>
        /// Shows the control alone in a form so it has a window to draw into.
        /// </summary>
        public static Form Host(Control c)
        {
            Form f = new Form { ClientSize = new Size(200, 200) };
            c.Dock = DockStyle.Fill;
            f.Controls.Add(c);
            Show(f);
            return f;
        }

        /// <summary>
        /// Shows the form and lets X map its windows.
        /// </summary>
        public static void Show(Form f)
        {
            f.Show();
            // Twenty rounds of pumping messages with a 10 ms sleep, about 0.2 s in all, give the
            // windows time to map and paint.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Paints the view and counts the pixels on screen that match.
        /// </summary>
        public static int Count(SimpleOpenGlControl view, Func<Color, bool> match)
        {
            // Refresh paints synchronously, so the frame is complete before it is read.
            view.Refresh();
            view.MakeCurrent();
            Gl.glReadBuffer(Gl.GL_BACK);
            // Four bytes per pixel for RGBA. Row order does not matter because the pixels are only
            // counted.
            byte[] px = new byte[view.Width * view.Height * 4];
            Gl.glReadPixels(0, 0, view.Width, view.Height, Gl.GL_RGBA, Gl.GL_UNSIGNED_BYTE, px);
            int n = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                // Alpha is dropped; a pixel is judged by its red, green and blue alone.
                if (match(Color.FromArgb(px[i], px[i + 1], px[i + 2]))) n++;
            }
            return n;
        }

        public static bool NotWhite(Color c)
        {
            // A pixel counts as white only when all three channels are 250 or more, which allows
            // for near-white shading.
            return c.R < 250 || c.G < 250 || c.B < 250;
        }

        #region GRAPHS
        static Mesh BoxMesh(Vector3d c, Vector3d s)
        {
            List<double> v = new List<double>();
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 (binary
                // 101) gives the corner (+x, -y, +z). s is the full size, so it is halved.
                v.Add(c.x + ((i & 1) == 0 ? -s.x : s.x) / 2);
                v.Add(c.y + ((i & 2) == 0 ? -s.y : s.y) / 2);
                v.Add(c.z + ((i & 4) == 0 ? -s.z : s.z) / 2);
            }
            // Twelve triangles, two for each of the cube's six faces, indexing the corners above.
            List<int> f = new List<int> { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            return new Mesh(v, f, true);
        }

        /// <summary>
        /// A graph of boxes (centre, size) and edges (from, to, type), prepared as UnpackData does.
        /// </summary>
        public static ComponentGraph Graph(double[][] boxes, int[][] edges)
        {
            ComponentGraph g = new ComponentGraph();
            for (int i = 0; i < boxes.Length; i++)
            {
                double[] b = boxes[i];
                // Node i takes the index of its box, so the box order sets the part indices the
                // tests check.
                ComponentGraphNode n = new ComponentGraphNode(i);
                n.pos = new Vector3d(b[0], b[1], b[2]);
                n.scale = new Vector3d(b[3], b[4], b[5]);
                n.colorIndex = MeshView.DEFAULTCOLORINDEX;
                n.hostgraph = g;
                n.cuboidMeshComponent = new CuboidMeshComponent(n, BoxMesh(n.pos, n.scale), false);
                g.nodes.Add(n);
            }
            foreach (int[] e in edges)
            {
                // Edge endpoints are indices into the boxes; an index outside that range throws.
                ComponentGraphEdge edge = new ComponentGraphEdge(g.nodes[e[0]], g.nodes[e[1]], false);
                edge.type = (ComponentEdgeType)e[2];
                g.edges.Add(edge);
            }
            g.BuildAdjacency();
            foreach (ComponentGraphNode n in g.nodes)
            {
                n.getSymmetry();
            }
            g.RemoveSymmetryEdges();
            g.StoreOriginalNodes();
            return g;
        }

        /// <summary>
        /// Writes a category file in the README's format: one model per list of boxes (centre,
        /// size), each box held up by the one before it.
        /// </summary>
        public static void WriteDat(string path, params double[][][] models)
        {
            List<Mesh> boxes = new List<Mesh>();
            foreach (double[] b in models.SelectMany(m => m))
            {
                boxes.Add(BoxMesh(new Vector3d(b[0], b[1], b[2]), new Vector3d(b[3], b[4], b[5])));
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // File layout: the part meshes, then one merged mesh for each model, then each
                // model's boxes and edges, then one zero for each model.
                w.Write(boxes.Count);
                boxes.ForEach(m => WriteMesh(w, m.VertexPos, m.FaceIndex));
                w.Write(models.Length);
                // The increment advances first by the current model's box count before g moves on,
                // so first is always the global index of the model's first box.
                for (int g = 0, first = 0; g < models.Length; first += models[g++].Length)
                {
                    List<Mesh> parts = boxes.GetRange(first, models[g].Length);
                    // Each box has 8 vertices, so the faces of the model's i-th box are shifted by
                    // 8 * i. For the second box, index 3 becomes 11.
                    WriteMesh(w, parts.SelectMany(m => m.VertexPos).ToArray(), parts.SelectMany((m, i) => m.FaceIndex.Select(f => f + 8 * i)).ToArray());
                }
                w.Write(models.Length);
                for (int g = 0, first = 0; g < models.Length; first += models[g++].Length)
                {
                    w.Write(g);
                    w.Write(models[g].Length);
                    for (int i = 0; i < models[g].Length; i++)
                    {
                        // A box is written as its global part index followed by its six doubles.
                        w.Write(first + i);
                        Array.ForEach(models[g][i], w.Write);
                    }
                    w.Write(models[g].Length - 1);
                    for (int i = 1; i < models[g].Length; i++)
                    {
                        // A model of n boxes gets n - 1 type-1 edges, each joining box i - 1 to
                        // box i.
                        Array.ForEach(new[] { i - 1, i, 1 }, w.Write);
                    }
                }
                Array.ForEach(models, m => w.Write(0));
            }
        }

        static void WriteMesh(BinaryWriter w, double[] v, int[] f)
        {
            // The vertex and face counts are each the array length divided by 3.
            w.Write(v.Length / 3);
            w.Write(f.Length / 3);
            Array.ForEach(v, w.Write);
            Array.ForEach(f, w.Write);
        }

        // A chair: legs 0-3 (0|1 and 2|3 mirrored), seat 4, back 5; with arms 6|7 on the seat.
        public static ComponentGraph Chair(bool arms)
        {
            List<double[]> boxes = new List<double[]>
            {
                new[] { -0.2, 0.2, 0.2, 0.05, 0.4, 0.05 }, new[] { 0.2, 0.2, 0.2, 0.05, 0.4, 0.05 },
                new[] { -0.2, 0.2, -0.2, 0.05, 0.4, 0.05 }, new[] { 0.2, 0.2, -0.2, 0.05, 0.4, 0.05 },
                new[] { 0, 0.425, 0, 0.45, 0.05, 0.45 }, new[] { 0, 0.7, -0.2, 0.45, 0.5, 0.05 }
            };
            // Type 2 joins mirrored legs, type 1 joins each leg to the seat and the seat to the
            // back.
            List<int[]> edges = new List<int[]>
            {
                new[] { 0, 1, 2 }, new[] { 2, 3, 2 }, new[] { 0, 4, 1 }, new[] { 1, 4, 1 },
                new[] { 2, 4, 1 }, new[] { 3, 4, 1 }, new[] { 4, 5, 1 }
            };
            if (arms)
            {
                boxes.Add(new[] { -0.2, 0.55, 0, 0.05, 0.2, 0.35 });
                boxes.Add(new[] { 0.2, 0.55, 0, 0.05, 0.2, 0.35 });
                // The arms hang off the seat with type 1, mirror each other with type 2 and only
                // touch the back with type 0.
                edges.AddRange(new[] { new[] { 4, 6, 1 }, new[] { 4, 7, 1 }, new[] { 6, 7, 2 }, new[] { 6, 5, 0 }, new[] { 7, 5, 0 } });
            }
            return Graph(boxes.ToArray(), edges.ToArray());
        }
        #endregion
    }
}
