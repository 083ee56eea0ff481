/*
 * Checks graph simplification and arrangement building on small hand-built box graphs, with no
 * window involved. Support.Graph and Support.Chair build each graph. The tests then run
 * MeshView.SimplifyGraph and the ComponentGraph arrangement methods on it. They identify every
 * resulting node by the sorted indices of the original parts it holds, so the checks do not depend
 * on how nodes are ordered or merged.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SmartArrangement.Tests
{
    public class GraphRuleTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so every test gets a fresh view;
        /// it is used only for SimplifyGraph.
        /// </summary>
        readonly MeshView view = new MeshView();

        // The parts a node holds, by their place in the loaded graph.
        static List<int> Leaves(ComponentGraph g, ComponentGraphNode n)
        {
            // Maps each leaf back to its position in original_nodes and sorts the result. A merged
            // node then compares as a plain index list such as {0, 1, 2, 3}, whatever order the
            // leaves come in.
            return n.GetLeafNodes().Select(l => g.original_nodes.IndexOf(l)).OrderBy(i => i).ToList();
        }

        #region SIMPLIFICATION
        [Fact]
        public void MirroredLegsAndArmsAreGroupedAndCollapsed()
        {
            ComponentGraph g = Support.Chair(true);
            view.SimplifyGraph(g);

            // Eight chair parts should collapse to four nodes: the four mirrored legs together,
            // the seat alone, the back alone and the two arms together.
            List<List<int>> nodes = g.nodes.Select(n => Leaves(g, n)).ToList();
            Assert.Equal(4, nodes.Count);
            Assert.Contains(new List<int> { 0, 1, 2, 3 }, nodes);
            Assert.Contains(new List<int> { 4 }, nodes);
            Assert.Contains(new List<int> { 5 }, nodes);
            Assert.Contains(new List<int> { 6, 7 }, nodes);
            // After simplifying, node indices are renumbered to run 0 to 3 in list order.
            Assert.Equal(Enumerable.Range(0, 4), g.nodes.Select(n => n.index));
        }

        [Fact]
        public void ARunReachingTheMirrorOfItsOwnPartIsGroupedWithoutIt()
        {
            // Parts 0|1 and 2|3 are mirrored; 2 holds up 0 and also 1, 3 holds up 1.
            ComponentGraph g = Support.Graph(
                new[] { new[] { -0.3, 0.5, 0, 0.1, 0.1, 0.1 }, new[] { 0.3, 0.5, 0, 0.1, 0.1, 0.1 },
                    new[] { -0.1, 0, 0, 0.1, 0.1, 0.1 }, new[] { 0.1, 0, 0, 0.1, 0.1, 0.1 } },
                new[] { new[] { 0, 1, 2 }, new[] { 2, 3, 2 }, new[] { 2, 0, 1 }, new[] { 2, 1, 1 }, new[] { 3, 1, 1 } });
            view.SimplifyGraph(g);
            // Flattening every node's leaves and comparing with 0 to 3 checks that each part lands
            // in exactly one node. None is dropped and none is counted twice.
            Assert.Equal(new[] { 0, 1, 2, 3 }, g.nodes.SelectMany(n => Leaves(g, n)).OrderBy(i => i));
        }

        [Fact]
        public void PartsWithoutLinksAreRemoved()
        {
            // Box 2 sits at x = 5 and no edge touches it, so only boxes 0 and 1 survive.
            ComponentGraph g = Support.Graph(
                new[] { new[] { 0, 0, 0, 1.0, 1, 1 }, new[] { 0, 1, 0, 1.0, 1, 1 }, new[] { 5, 0, 0, 1.0, 1, 1 } },
                new[] { new[] { 0, 1, 1 } });
            view.SimplifyGraph(g);
            Assert.Equal(new[] { 0, 1 }, g.nodes.SelectMany(n => Leaves(g, n)).OrderBy(i => i));
        }

        [Fact]
        public void GraphsOverTheLimitLoseTheirSmallestBoxes()
        {
            // A stack of twelve boxes; boxes 3 and 7 are the smallest.
            double[][] boxes = Enumerable.Range(0, 12)
                .Select(i => new[] { 0, i, 0, 1.0, 1, i == 3 || i == 7 ? 0.1 : 1 + i * 0.01 }).ToArray();
            // Each box is linked to the next with type 1, making one chain of eleven edges.
            int[][] edges = Enumerable.Range(0, 11).Select(i => new[] { i, i + 1, 1 }).ToArray();
            ComponentGraph g = Support.Graph(boxes, edges);
            // The remaining ten boxes have depths of 1 + i * 0.01, so they are all distinct and
            // all larger than the 0.1 of boxes 3 and 7. The two smallest are therefore
            // unambiguous. A fresh view keeps ten nodes.
            view.SimplifyGraph(g);
            List<int> kept = g.nodes.SelectMany(n => Leaves(g, n)).OrderBy(i => i).ToList();
            Assert.Equal(10, kept.Count);
            Assert.DoesNotContain(3, kept);
            Assert.DoesNotContain(7, kept);
        }
        #endregion

        #region ARRANGEMENTS
        /// <summary>
        /// Runs the arms chair through simplification and picks out its four nodes by leaf set.
        /// Legs are the node with 4 leaves, arms the node with 2, and seat and back are parts 4 and
        /// 5.
        /// </summary>
        ComponentGraph SimplifiedChair(out ComponentGraphNode legs, out ComponentGraphNode seat, out ComponentGraphNode back, out ComponentGraphNode arms)
        {
            ComponentGraph g = Support.Chair(true);
            view.SimplifyGraph(g);
            legs = g.nodes.First(n => Leaves(g, n).Count == 4);
            seat = g.nodes.First(n => Leaves(g, n).SequenceEqual(new[] { 4 }));
            back = g.nodes.First(n => Leaves(g, n).SequenceEqual(new[] { 5 }));
            arms = g.nodes.First(n => Leaves(g, n).Count == 2);
            return g;
        }

        static double CentreY(PA p)
        {
            // Sums the y of two bounding-box points. The value is only compared against another
            // sum of the same kind, so it needs no halving.
            return p.boundingBox.points3[0].pos.y + p.boundingBox.points3[7].pos.y;
        }

        [Fact]
        public void ArrangementsAreTheLinkedSetsAndTheirSplits()
        {
            ComponentGraphNode legs, seat, back, arms;
            ComponentGraph g = SimplifiedChair(out legs, out seat, out back, out arms);
            // Part arrangements are gathered first; the pairwise step then draws its pairs from
            // them.
            g.GetAllPartArrangements();
            g.GetAllPairwiseArrangements();

            // Linked sets: 4 single, 3 pairs, 3 triples, 1 whole; back and arms only touch.
            Assert.Equal(11, g.allPartArrangements.Count);
            // Four singles plus the pairs legs+seat, seat+back and seat+arms, plus three linked
            // triples, plus the whole chair gives 11.
            Assert.Equal(12, g.allPairArrangements.Count);
            Assert.Equal(3, g.allPartArrangements.Last().kidSPAs.Count);
            // Within each pair arrangement, the part with the lower centre comes first.
            Assert.All(g.allPairArrangements, s => Assert.True(CentreY(s.parrs[0]) <= CentreY(s.parrs[1])));
            Assert.All(g.allPairArrangements, s => Assert.Contains(s.parrs[0], g.allPartArrangements));
            Assert.Equal(64, g.allPairArrangements[0].idescriptor.Length);
            // The descriptor has 64 entries and its largest is 1 to six decimals.
            Assert.Equal(1, g.allPairArrangements[0].idescriptor.Max(), 6);
        }

        [Fact]
        public void ColouredPairsNeedTwoDifferentPlainColours()
        {
            ComponentGraphNode legs, seat, back, arms;
            ComponentGraph g = SimplifiedChair(out legs, out seat, out back, out arms);
            // The colours below are set after the arrangements are built, so only GetColoredSPAs
            // sees them.
            g.GetAllPairwiseArrangements();
            legs.colorIndex = 0;
            seat.colorIndex = 0;
            back.colorIndex = 1;
            // Arms keep the default colour index, so they cannot be one of the two coloured sides.
            arms.colorIndex = MeshView.DEFAULTCOLORINDEX;
            PA whole = g.allPartArrangements.Last();

            // Colour 0 covers legs and seat, colour 1 covers the back. The expected two splits are
            // seat with back, and legs plus seat with back.
            List<SPA> spas = g.GetColoredSPAs(whole, 2);
            Assert.Equal(2, spas.Count);
            Assert.Contains(spas, s => s.nodes.Count == 2 && s.parrs[1].nodes.Contains(back));
            Assert.Contains(spas, s => s.parrs[0].nodes.Count == 2 && s.parrs[1].nodes.Contains(back));
            // Asking for a single colour returns null rather than an empty list.
            Assert.Null(g.GetColoredSPAs(whole, 1));
        }

        [Fact]
        public void ConnectivityAndFunctionalityFollowTheLinks()
        {
            ComponentGraphNode legs, seat, back, arms;
            SimplifiedChair(out legs, out seat, out back, out arms);

            // An empty set counts as connected.
            Assert.True(ComponentGraph.IsAConnectedComponent(new List<ComponentGraphNode>()));
            Assert.True(ComponentGraph.IsAConnectedComponent(new List<ComponentGraphNode> { legs, seat, back }));
            Assert.False(ComponentGraph.IsAConnectedComponent(new List<ComponentGraphNode> { legs, back }));
            // Arms and back are joined only by a touch edge (type 0), which does not make them
            // connected.
            Assert.False(ComponentGraph.IsAConnectedComponent(new List<ComponentGraphNode> { arms, back }));

            Assert.Equal(new[] { Functionality.ground_touching, Functionality.support }, legs.functionalities.ToArray());
            Assert.Equal(new[] { Functionality.supported }, arms.functionalities.ToArray());
            // The combined list for legs and seat equals the legs' own two functionalities, in the
            // same order.
            Assert.Equal(new[] { Functionality.ground_touching, Functionality.support },
                ComponentGraph.GetFunctionalities(new List<ComponentGraphNode> { legs, seat }).ToArray());
        }
        #endregion
    }
}
