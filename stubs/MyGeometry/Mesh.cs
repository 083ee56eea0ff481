// Stand-in for the MyGeometry library used by SmartArrangement:
// triangle mesh with face normals and vertex adjacency.
using System;
using System.Collections.Generic;

namespace MyGeometry
{
    public class Mesh
    {
        public double[] VertexPos { get; }
        public int[] FaceIndex { get; }
        public double[] FaceNormal { get; }
        public int VertexCount { get; }
        public int FaceCount { get; }
        public int[][] AdjVV { get; }
        public int[][] AdjVF { get; }

        // vertexPos: x,y,z per vertex; faceIndex: 3 vertex indices per triangle.
        // The flag is accepted for compatibility; adjacency is always built.
        public Mesh(List<double> vertexPos, List<int> faceIndex, bool flag)
        {
            VertexPos = vertexPos.ToArray();
            FaceIndex = faceIndex.ToArray();
            VertexCount = VertexPos.Length / 3;
            FaceCount = FaceIndex.Length / 3;
            FaceNormal = new double[FaceCount * 3];

            Set<int>[] vv = new Set<int>[VertexCount];
            List<int>[] vf = new List<int>[VertexCount];
            for (int i = 0; i < VertexCount; i++)
            {
                vv[i] = new Set<int>();
                vf[i] = new List<int>();
            }

            for (int f = 0; f < FaceCount; f++)
            {
                int a = FaceIndex[f * 3], b = FaceIndex[f * 3 + 1], c = FaceIndex[f * 3 + 2];
                ComputeNormal(f, a, b, c);
                int[] corners = { a, b, c };
                for (int k = 0; k < 3; k++)
                {
                    int v = corners[k];
                    if (!vf[v].Contains(f))
                    {
                        vf[v].Add(f);
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        if (corners[j] != v)
                        {
                            vv[v].Add(corners[j]);
                        }
                    }
                }
            }

            AdjVV = new int[VertexCount][];
            AdjVF = new int[VertexCount][];
            for (int i = 0; i < VertexCount; i++)
            {
                AdjVV[i] = vv[i].ToArray();
                AdjVF[i] = vf[i].ToArray();
            }
        }

        // Unit normal of face f by the right-hand rule; zero if degenerate.
        private void ComputeNormal(int f, int a, int b, int c)
        {
            double ux = VertexPos[b * 3] - VertexPos[a * 3];
            double uy = VertexPos[b * 3 + 1] - VertexPos[a * 3 + 1];
            double uz = VertexPos[b * 3 + 2] - VertexPos[a * 3 + 2];
            double vx = VertexPos[c * 3] - VertexPos[a * 3];
            double vy = VertexPos[c * 3 + 1] - VertexPos[a * 3 + 1];
            double vz = VertexPos[c * 3 + 2] - VertexPos[a * 3 + 2];
            Vector3d n = new Vector3d(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
            double len = n.Length();
            if (len < 1e-300 || double.IsNaN(len))
            {
                return;
            }
            FaceNormal[f * 3] = n.x / len;
            FaceNormal[f * 3 + 1] = n.y / len;
            FaceNormal[f * 3 + 2] = n.z / len;
        }
    }
}
