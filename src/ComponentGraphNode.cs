/*
 * Defines the graph's edges and nodes. A node is either a leaf, which carries a part mesh through
 * its cuboidMeshComponent, or a merged node that wraps its kids; surface area, leaf listing and
 * colour assignment recurse through the kids down to the leaves. A node's box is kept as a centre
 * and a size, and boundingBox builds a new PolyProxy from them on each read. An edge's direction
 * matters only for Underneath; equality and hashing ignore it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MyGeometry;

namespace SmartArrangement
{
    public enum ComponentEdgeType
    {
        Contact,
        Underneath,
        Symmetry
    }

    /// <summary>
    /// Underneath(start, end): start lies under end and holds it up.
    /// </summary>
    public class ComponentGraphEdge
    {
        public ComponentGraphNode start;
        public ComponentGraphNode end;
        public ComponentEdgeType type;

        // Every caller passes false and adds the edge to the node lists itself.
        public ComponentGraphEdge(ComponentGraphNode start, ComponentGraphNode end, bool link)
        {
            // type is not set here, so a new edge is Contact, the enum's first value, until the
            // caller assigns it.
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Two edges are equal when they join the same two nodes, either way round.
        /// </summary>
        public override bool Equals(object obj)
        {
            ComponentGraphEdge e = obj as ComponentGraphEdge;
            if (e == null) return false;
            // Example: edges A→B and B→A are equal whatever their types, so a list lookup by
            // Equals cannot tell an Underneath edge from a Contact edge on the same pair.
            return (e.start == start && e.end == end) || (e.start == end && e.end == start);
        }

        public override int GetHashCode()
        {
            // XOR does not depend on order, so two equal edges always hash alike.
            return start.GetHashCode() ^ end.GetHashCode();
        }
    }

    /// <summary>
    /// A part of a model, or a node merged from kids. Its box has centre pos and size scale.
    /// </summary>
    public class ComponentGraphNode
    {
        public int index;
        public Vector3d pos;
        public Vector3d scale;
        public int meshIndex;
        public int colorIndex;
        public Color color;
        /// <summary>
        /// Starts at the default colour index.
        /// </summary>
        public int clusterId = MeshView.DEFAULTCOLORINDEX;
        public bool tag;
        /// <summary>
        /// BuildAdjacency replaces this list with the node's edges from its graph.
        /// </summary>
        public List<ComponentGraphEdge> edges = new List<ComponentGraphEdge>();
        /// <summary>
        /// Set by getSymmetry; stays null when the node has no Symmetry edge.
        /// </summary>
        public ComponentGraphNode symmetry;
        public ComponentGraph hostgraph;
        public CuboidMeshComponent cuboidMeshComponent;
        /// <summary>
        /// Null for a leaf; GetLeafNodes and meshSurfaceArea stop recursing there.
        /// </summary>
        public List<ComponentGraphNode> kids;
        public List<Functionality> functionalities = new List<Functionality>();
        public List<Functionality> symmfuncs = new List<Functionality>();

        public ComponentGraphNode(int index)
        {
            this.index = index;
        }

        public ComponentGraphNode(ComponentGraphNode node1, ComponentGraphNode node2)
            : this(new List<ComponentGraphNode> { node1, node2 })
        {
        }

        /// <summary>
        /// A node made of the given nodes, with the colour of the first.
        /// </summary>
        public ComponentGraphNode(List<ComponentGraphNode> nodes)
        {
            // The list is copied, so later changes to the caller's list do not touch kids.
            kids = new List<ComponentGraphNode>(nodes);
            List<PolyProxy> boxes = new List<PolyProxy>();
            foreach (ComponentGraphNode n in nodes)
            {
                boxes.Add(n.boundingBox);
            }
            PolyProxy box = HelperFunction.FindBoundingBox(boxes);
            // Corner 0 is the union box's minimum and corner 7 its maximum, so pos is their
            // midpoint and scale their difference.
            Vector3d min = box.points3[0].pos, max = box.points3[7].pos;
            pos = (min + max) / 2;
            scale = max - min;
            // Index, graph and colour come from the first node; the new node has no edges and no
            // mirror.
            index = nodes[0].index;
            hostgraph = nodes[0].hostgraph;
            color = nodes[0].color;
            colorIndex = nodes[0].colorIndex;
        }

        public PolyProxy boundingBox
        {
            // A new box is built from pos and scale on every read, so changes to pos or scale show
            // at once.
            get { return new PolyProxy(pos - scale / 2, pos + scale / 2); }
        }

        public double meshSurfaceArea
        {
            get
            {
                double area = 0;
                // A merged node's area is the sum of its kids' areas, found recursively down to
                // the leaves.
                if (kids != null)
                {
                    foreach (ComponentGraphNode k in kids)
                    {
                        area += k.meshSurfaceArea;
                    }
                    return area;
                }
                // A leaf with no drawable mesh has area 0.
                if (cuboidMeshComponent == null || cuboidMeshComponent.mesh == null) return 0;
                Mesh m = cuboidMeshComponent.mesh;
                for (int f = 0; f < m.FaceCount; f++)
                {
                    Vector3d a = Corner(m, f, 0), b = Corner(m, f, 1) - a, c = Corner(m, f, 2) - a;
                    Vector3d cross = new Vector3d(b.y * c.z - b.z * c.y, b.z * c.x - b.x * c.z, b.x * c.y - b.y * c.x);
                    // Half the length of the cross product of two edges is the triangle's area.
                    // Example: corners (0,0,0), (1,0,0), (0,1,0) give a cross product of (0,0,1)
                    // and an area of 0.5.
                    area += cross.Length() / 2;
                }
                return area;
            }
        }

        private static Vector3d Corner(Mesh m, int face, int k)
        {
            // FaceIndex holds three vertex numbers per face and VertexPos three coordinates per
            // vertex, so both flat indices are scaled by 3.
            int v = m.FaceIndex[face * 3 + k] * 3;
            return new Vector3d(m.VertexPos[v], m.VertexPos[v + 1], m.VertexPos[v + 2]);
        }

        /// <summary>
        /// The mirror is the other end of this node's Symmetry edge.
        /// </summary>
        public void getSymmetry()
        {
            // If several Symmetry edges exist, the last one in the list wins; with none, symmetry
            // keeps its old value.
            foreach (ComponentGraphEdge e in edges)
            {
                if (e.type == ComponentEdgeType.Symmetry)
                {
                    symmetry = e.start == this ? e.end : e.start;
                }
            }
        }

        public List<ComponentGraphNode> GetLeafNodes()
        {
            List<ComponentGraphNode> leaves = new List<ComponentGraphNode>();
            // Depth-first, so leaves come in the order of the kids lists.
            if (kids == null)
            {
                leaves.Add(this);
                return leaves;
            }
            foreach (ComponentGraphNode k in kids)
            {
                leaves.AddRange(k.GetLeafNodes());
            }
            return leaves;
        }

        public void AssignCuboidComponentsColor()
        {
            foreach (ComponentGraphNode leaf in GetLeafNodes())
            {
                // Every leaf must have a cuboidMeshComponent; leaves take this node's colour, not
                // their own.
                leaf.cuboidMeshComponent.color = color;
            }
        }
    }
}
