using System;
using System.Collections.Generic;
using System.Drawing;
using MyGeometry;

namespace SmartArrangement
{
    public class Point3
    {
        public Vector3d pos;

        public Point3(Vector3d pos)
        {
            this.pos = pos;
        }
    }

    public class Polygon
    {
        public List<Point3> points3;

        public Polygon(List<Point3> points3)
        {
            this.points3 = points3;
        }
    }

    /// <summary>
    /// An axis-aligned box. Corner i has x from bit 0, y from bit 1 and z from bit 2 of i, min
    /// when the bit is 0.
    /// </summary>
    public class PolyProxy
    {
        public List<Point3> points3 = new List<Point3>();
        public List<Polygon> polygons = new List<Polygon>();
        private Vector3d min, max;

        // Each face lists its corners in order around it.
        private static readonly int[][] faces =
        {
            new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 },
            new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 },
            new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }
        };

        public PolyProxy(Vector3d min, Vector3d max)
        {
            this.min = min;
            this.max = max;
            for (int i = 0; i < 8; i++)
            {
                points3.Add(new Point3(new Vector3d(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z)));
            }
            foreach (int[] f in faces)
            {
                List<Point3> corners = new List<Point3>();
                foreach (int i in f)
                {
                    corners.Add(points3[i]);
                }
                polygons.Add(new Polygon(corners));
            }
        }

        public double GetVolume()
        {
            Vector3d d = max - min;
            return d.x * d.y * d.z;
        }
    }

    /// <summary>
    /// One connected piece of a model mesh.
    /// </summary>
    public class MeshComponent
    {
        public int componentIndex;
        public int colorIdx;
        public Mesh mesh;
        public PolyProxy boundingBox;
        public List<int> componentGroupIndices;
        private int[] vertexIndices;
        private double[] positions;
        private int[] faceIndices;

        public MeshComponent(int[] vertexIndices, double[] positions, int[] faceIndices)
        {
            this.vertexIndices = vertexIndices;
            this.positions = positions;
            this.faceIndices = faceIndices;
        }

        /// <summary>
        /// Builds this component's own mesh from its faces of m, renumbering the vertices in the
        /// order of vertexIndices.
        /// </summary>
        public void CreateMesh(Mesh m)
        {
            Dictionary<int, int> local = new Dictionary<int, int>();
            for (int i = 0; i < vertexIndices.Length; i++)
            {
                local[vertexIndices[i]] = i;
            }
            List<int> faces = new List<int>();
            foreach (int f in faceIndices)
            {
                for (int k = 0; k < 3; k++)
                {
                    faces.Add(local[m.FaceIndex[f * 3 + k]]);
                }
            }
            mesh = new Mesh(new List<double>(positions), faces, true);
        }

        public void FindBoundingBox()
        {
            Vector3d min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Vector3d max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            for (int i = 0; i + 2 < positions.Length; i += 3)
            {
                min = new Vector3d(Math.Min(min.x, positions[i]), Math.Min(min.y, positions[i + 1]), Math.Min(min.z, positions[i + 2]));
                max = new Vector3d(Math.Max(max.x, positions[i]), Math.Max(max.y, positions[i + 1]), Math.Max(max.z, positions[i + 2]));
            }
            boundingBox = new PolyProxy(min, max);
        }

        /// <summary>
        /// Each component starts in a group of its own.
        /// </summary>
        public void InitComponentGroupIndices()
        {
            componentGroupIndices = new List<int> { componentIndex };
        }
    }

    /// <summary>
    /// The drawable mesh of one graph node, with the colour it is drawn in.
    /// </summary>
    public class CuboidMeshComponent
    {
        public Mesh mesh;
        public Color color;

        // Every caller passes false: the node's part mesh is drawn as it is.
        public CuboidMeshComponent(ComponentGraphNode node, Mesh mesh, bool asCuboid)
        {
            this.mesh = mesh;
            this.color = node.color;
        }
    }
}
