/*
 * Holds the part graph of one model and derives from it the sets it studies: linked node sets
 * (PA), their splits into two linked sets (SPA), mirrored-pair triplets, and the ground, support
 * and supported roles of any node set. Linking, connectivity and roles read only each node's own
 * edge list, so BuildAdjacency must run whenever edges or nodes change. Arrangements are
 * enumerated as bitmasks over the current order of nodes, so that order must stay fixed between
 * GetAllPartArrangements, GetAllPairwiseArrangements and the mask helpers. GetSymmetryTriplets
 * fills symmtryTriplets, which FindNodeSymmfuncs then reads, and Symmetry edges count as links
 * until RemoveSymmetryEdges drops them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;

namespace SmartArrangement
{
    /// <summary>
    /// The roles GetFunctionalities can give a node set; a set may have any of them, or none.
    /// </summary>
    public enum Functionality
    {
        ground_touching,
        support,
        supported
    }

    /// <summary>
    /// A mirrored pair and a node linked to both.
    /// </summary>
    public class SymmetryTriplet
    {
        /// <summary>
        /// Always holds three entries in the order a, b, parent.
        /// </summary>
        public List<ComponentGraphNode> nodes;
        public Functionality functionality;
        /// <summary>
        /// Taken from a alone; b is not checked.
        /// </summary>
        public bool isgroundtouching;
        public bool isuptriangle;

        public SymmetryTriplet(ComponentGraphNode a, ComponentGraphNode b, ComponentGraphNode parent, Functionality functionality)
        {
            nodes = new List<ComponentGraphNode> { a, b, parent };
            this.functionality = functionality;
            isgroundtouching = ComponentGraph.GetFunctionalities(new List<ComponentGraphNode> { a }).Contains(Functionality.ground_touching);
            // Compares box centres, so the triangle points up when a's centre is higher than the
            // parent's.
            isuptriangle = a.pos.y > parent.pos.y;
        }
    }

    /// <summary>
    /// The part graph of one model. Every edge that is not Contact links its two nodes.
    /// </summary>
    public class ComponentGraph
    {
        public List<ComponentGraphNode> nodes = new List<ComponentGraphNode>();
        public List<ComponentGraphEdge> edges = new List<ComponentGraphEdge>();
        /// <summary>
        /// A copy of the node list made by StoreOriginalNodes; it is null until then and after
        /// Dispose.
        /// </summary>
        public List<ComponentGraphNode> original_nodes;
        public Mesh mesh;
        public List<MeshComponent> meshComponents;
        public int processingIndex;
        public int graphIndex;
        public string objfilename;
        /// <summary>
        /// Null until GetAllPartArrangements runs.
        /// </summary>
        public List<PA> allPartArrangements;
        /// <summary>
        /// Null until GetAllPairwiseArrangements runs; GetColoredSPAs reads it without building it.
        /// </summary>
        public List<SPA> allPairArrangements;
        public List<SymmetryTriplet> symmtryTriplets = new List<SymmetryTriplet>();

        #region STRUCTURE
        /// <summary>
        /// IsLinked, LiesUnder, GetFunctionalities and getSymmetry read these lists rather than
        /// edges, so they go stale without this call. Each edge is added to both of its ends, so an
        /// edge from a node to itself appears twice in that node's list.
        /// </summary>
        public void BuildAdjacency()
        {
            foreach (ComponentGraphNode n in nodes)
            {
                n.edges = new List<ComponentGraphEdge>();
            }
            foreach (ComponentGraphEdge e in edges)
            {
                e.start.edges.Add(e);
                e.end.edges.Add(e);
            }
        }

        /// <summary>
        /// Symmetry edges count as links, so connectivity, arrangements and triplets computed after
        /// this call can differ from those computed before it.
        /// </summary>
        public void RemoveSymmetryEdges()
        {
            edges.RemoveAll(e => e.type == ComponentEdgeType.Symmetry);
            BuildAdjacency();
        }

        /// <summary>
        /// Only the list is new: both lists hold the same node objects, so later changes to a node
        /// show through either list.
        /// </summary>
        public void StoreOriginalNodes()
        {
            original_nodes = new List<ComponentGraphNode>(nodes);
        }

        public void SetNodeIndex()
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].index = i;
            }
        }

        /// <summary>
        /// Clears the tags and puts the nodes back to the default colour.
        /// </summary>
        public void ResetNodesTags()
        {
            foreach (ComponentGraphNode n in nodes)
            {
                n.tag = false;
                n.colorIndex = MeshView.DEFAULTCOLORINDEX;
                n.color = HelperFunction.colorMall[MeshView.DEFAULTCOLORINDEX];
            }
        }

        /// <summary>
        /// The node and edge lists are emptied in place, so any other holder of these same list
        /// objects also sees them empty.
        /// </summary>
        public void Dispose()
        {
            nodes.Clear();
            edges.Clear();
            original_nodes = null;
            mesh = null;
            meshComponents = null;
            allPartArrangements = null;
            allPairArrangements = null;
            symmtryTriplets.Clear();
        }

        /// <summary>
        /// Only a's edge list is searched. Example: if b holds an Underneath edge to a but a's list
        /// was never rebuilt, the result is false.
        /// </summary>
        static bool IsLinked(ComponentGraphNode a, ComponentGraphNode b)
        {
            foreach (ComponentGraphEdge e in a.edges)
            {
                if (e.type != ComponentEdgeType.Contact && (e.start == a ? e.end : e.start) == b)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Direction matters: only an Underneath edge that starts at a and ends at b counts, not
        /// the reverse.
        /// </summary>
        static bool LiesUnder(ComponentGraphNode a, ComponentGraphNode b)
        {
            return a.edges.Any(e => e.type == ComponentEdgeType.Underneath && e.start == a && e.end == b);
        }

        /// <summary>
        /// True when the nodes are linked into one piece; an empty list counts as one.
        /// </summary>
        public static bool IsAConnectedComponent(List<ComponentGraphNode> nodes)
        {
            if (nodes.Count == 0) return true;
            // Breadth-first search from the first node that steps only to nodes in the list. A
            // path through an outside node does not join two members: with A–B–C linked and the
            // list {A, C}, C is never reached, so the result is false.
            HashSet<ComponentGraphNode> reached = new HashSet<ComponentGraphNode> { nodes[0] };
            Queue<ComponentGraphNode> queue = new Queue<ComponentGraphNode>(reached);
            while (queue.Count > 0)
            {
                ComponentGraphNode cur = queue.Dequeue();
                foreach (ComponentGraphNode n in nodes)
                {
                    if (!reached.Contains(n) && IsLinked(cur, n))
                    {
                        reached.Add(n);
                        queue.Enqueue(n);
                    }
                }
            }
            // A node listed twice is counted once in reached, so such a list gives false.
            return reached.Count == nodes.Count;
        }
        #endregion

        #region FUNCTIONALITY
        /// <summary>
        /// ground_touching: a box bottom within 1% of the model height of the lowest bottom.
        /// support / supported: a node of the set lies under / rests on a node outside it.
        /// </summary>
        public static List<Functionality> GetFunctionalities(List<ComponentGraphNode> nodes)
        {
            List<Functionality> funcs = new List<Functionality>();
            bool ground = false, support = false, supported = false;
            foreach (ComponentGraphNode n in nodes)
            {
                // The model's lowest bottom and highest top are taken over the whole host graph,
                // not over the given set, and are recomputed for each node.
                double bottom = double.MaxValue, top = double.MinValue;
                foreach (ComponentGraphNode m in n.hostgraph.nodes)
                {
                    bottom = Math.Min(bottom, m.pos.y - m.scale.y / 2);
                    top = Math.Max(top, m.pos.y + m.scale.y / 2);
                }
                // Example: a bottom of 0 and a top of 2 give a limit of 0.02, so a node whose box
                // bottom is at 0.015 is ground touching and one at 0.03 is not.
                ground |= n.pos.y - n.scale.y / 2 - bottom <= 0.01 * (top - bottom);
                foreach (ComponentGraphEdge e in n.edges)
                {
                    if (e.type != ComponentEdgeType.Underneath) continue;
                    // An Underneath edge to another node of the same set adds no role; only one
                    // that leaves the set does.
                    support |= e.start == n && !nodes.Contains(e.end);
                    supported |= e.end == n && !nodes.Contains(e.start);
                }
            }
            // The roles always come in the order ground_touching, support, supported, and the list
            // is empty when none hold.
            if (ground) funcs.Add(Functionality.ground_touching);
            if (support) funcs.Add(Functionality.support);
            if (supported) funcs.Add(Functionality.supported);
            return funcs;
        }

        /// <summary>
        /// One triplet for each mirrored pair and each node linked to both.
        /// </summary>
        public void GetSymmetryTriplets()
        {
            symmtryTriplets = new List<SymmetryTriplet>();
            for (int i = 0; i < nodes.Count; i++)
            {
                ComponentGraphNode a = nodes[i], b = a.symmetry;
                // Each pair is taken once, from the node that comes first in the list; a mirror
                // that is not in nodes gives -1 and is also skipped.
                if (b == null || nodes.IndexOf(b) <= i) continue;
                foreach (ComponentGraphNode parent in nodes)
                {
                    if (parent != a && parent != b && IsLinked(a, parent) && IsLinked(b, parent))
                    {
                        // Only a's edge to the parent decides; any other link, including a
                        // Symmetry edge, gives supported.
                        Functionality f = LiesUnder(a, parent) ? Functionality.support : Functionality.supported;
                        symmtryTriplets.Add(new SymmetryTriplet(a, b, parent, f));
                    }
                }
            }
        }

        /// <summary>
        /// Must run after GetSymmetryTriplets; a node in no triplet gets an empty list, and each
        /// role appears at most once.
        /// </summary>
        public void FindNodeSymmfuncs()
        {
            foreach (ComponentGraphNode n in nodes)
            {
                n.symmfuncs = symmtryTriplets.Where(t => t.nodes.Contains(n)).Select(t => t.functionality).Distinct().ToList();
            }
        }
        #endregion

        #region ARRANGEMENTS
        /// <summary>
        /// One PA for every linked set of nodes, single nodes included.
        /// </summary>
        public void GetAllPartArrangements()
        {
            allPartArrangements = new List<PA>();
            // Bit i of the mask stands for nodes[i], so every non-empty subset is tried once;
            // three nodes give masks 1 to 7, seven sets in all.
            for (int mask = 1; mask < 1 << nodes.Count; mask++)
            {
                List<ComponentGraphNode> set = NodesOf(mask);
                if (IsAConnectedComponent(set))
                {
                    allPartArrangements.Add(new PA(this, set));
                }
            }
        }

        /// <summary>
        /// One SPA for each split of a PA into two linked PAs; it becomes one of that PA's kids.
        /// </summary>
        public void GetAllPairwiseArrangements()
        {
            if (allPartArrangements == null) GetAllPartArrangements();
            // Keys are the masks of the PAs' node sets, so a split can be looked up by mask.
            Dictionary<int, PA> byMask = allPartArrangements.ToDictionary(p => MaskOf(p.nodes));
            allPairArrangements = new List<SPA>();
            foreach (PA pa in allPartArrangements)
            {
                int mask = MaskOf(pa.nodes);
                // The lowest set bit of the mask. Example: mask 1011 gives 0001, and of the proper
                // subsets only 1001, 0011 and 0001 hold it, so each of the three splits is taken
                // once.
                int first = mask & -mask;
                // Each split is taken once: the side holding the lowest node comes from sub.
                for (int sub = (mask - 1) & mask; sub > 0; sub = (sub - 1) & mask)
                {
                    PA p1, p2;
                    // Both sides must be keys, that is, linked sets themselves; a split that
                    // leaves either side in pieces gives no SPA.
                    if ((sub & first) != 0 && byMask.TryGetValue(sub, out p1) && byMask.TryGetValue(mask ^ sub, out p2))
                    {
                        SPA spa = new SPA(p1, p2);
                        pa.kidSPAs.Add(spa);
                        allPairArrangements.Add(spa);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a mask back into nodes, in the order of the node list.
        /// </summary>
        List<ComponentGraphNode> NodesOf(int mask)
        {
            List<ComponentGraphNode> set = new List<ComponentGraphNode>();
            for (int i = 0; i < nodes.Count; i++)
            {
                if ((mask & (1 << i)) != 0) set.Add(nodes[i]);
            }
            return set;
        }

        /// <summary>
        /// A node listed twice sets its bit once.
        /// </summary>
        int MaskOf(List<ComponentGraphNode> set)
        {
            int mask = 0;
            foreach (ComponentGraphNode n in set)
            {
                mask |= 1 << nodes.IndexOf(n);
            }
            return mask;
        }

        /// <summary>
        /// The SPAs inside p whose two parts each have one colour below numcolors, not the
        /// default, and differ from each other; null when there are none.
        /// </summary>
        public List<SPA> GetColoredSPAs(PA p, int numcolors)
        {
            List<SPA> spas = new List<SPA>();
            foreach (SPA spa in allPairArrangements)
            {
                // Only SPAs whose nodes all lie in p are kept, including one that covers p itself.
                if (!spa.nodes.All(n => p.nodes.Contains(n))) continue;
                int c0 = PartColor(spa.parrs[0], numcolors), c1 = PartColor(spa.parrs[1], numcolors);
                if (c0 >= 0 && c1 >= 0 && c0 != c1)
                {
                    spas.Add(spa);
                }
            }
            // Callers get null rather than an empty list and must check for it.
            return spas.Count > 0 ? spas : null;
        }

        /// <summary>
        /// Example: with numcolors 4, parts coloured 2, 2, 2 give 2; parts coloured 2 and 3, or any
        /// colour of 4 or more, or the default colour, give -1.
        /// </summary>
        static int PartColor(PA p, int numcolors)
        {
            int c = p.nodes[0].colorIndex;
            if (c >= numcolors || c == MeshView.DEFAULTCOLORINDEX || p.nodes.Any(n => n.colorIndex != c))
            {
                return -1;
            }
            return c;
        }
        #endregion
    }

    /// <summary>
    /// A part arrangement: a linked set of nodes of one graph.
    /// </summary>
    public class PA
    {
        public List<ComponentGraphNode> nodes;
        public ComponentGraph hostgraph;
        public int index;
        public PolyProxy boundingBox;
        public List<Functionality> functionalities;
        /// <summary>
        /// Filled by GetAllPairwiseArrangements with every split of this PA into two linked PAs.
        /// </summary>
        public List<SPA> kidSPAs = new List<SPA>();

        public PA(ComponentGraph graph, List<ComponentGraphNode> nodes)
        {
            hostgraph = graph;
            this.nodes = nodes;
            // The box around the boxes of all nodes of the set.
            boundingBox = HelperFunction.FindBoundingBox(nodes.Select(n => n.boundingBox).ToList());
            functionalities = ComponentGraph.GetFunctionalities(nodes);
        }
    }

    /// <summary>
    /// A pairwise arrangement: a PA split into two linked PAs, the lower one first.
    /// </summary>
    public class SPA
    {
        public List<PA> parrs;
        public List<ComponentGraphNode> nodes;
        public ComponentGraph hostgraph;
        public int index;
        public List<Functionality> functionalities;
        public double[] idescriptor;

        public SPA(PA p1, PA p2)
        {
            // Corner 0 has the box's lowest y and corner 7 its highest, so each sum is twice the
            // box's centre height and the lower box comes first; on a tie p1 stays first.
            parrs = p1.boundingBox.points3[0].pos.y + p1.boundingBox.points3[7].pos.y
                <= p2.boundingBox.points3[0].pos.y + p2.boundingBox.points3[7].pos.y
                ? new List<PA> { p1, p2 } : new List<PA> { p2, p1 };
            // The lower part's nodes come first.
            nodes = parrs[0].nodes.Concat(parrs[1].nodes).ToList();
            hostgraph = p1.hostgraph;
            functionalities = ComponentGraph.GetFunctionalities(nodes);

            // The 64 corner-to-corner distances between the two boxes, scaled to at most 1.
            List<double> dists = new List<double>();
            // Outer loop over the lower part's corners, so entry 8·i + j is the distance from its
            // corner i to corner j of the upper part.
            foreach (Point3 q1 in parrs[0].boundingBox.points3)
            {
                foreach (Point3 q2 in parrs[1].boundingBox.points3)
                {
                    dists.Add((q2.pos - q1.pos).Length());
                }
            }
            idescriptor = dists.ToArray();
            HelperFunction.NormalizeData(idescriptor);
        }
    }
}
