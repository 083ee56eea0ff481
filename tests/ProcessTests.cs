/*
 * Drives the real main form through its toolbar and reads the results from its output text box,
 * its thumbnails and private MeshView fields. ChairFixture shows one form and processes the CHAIR
 * category once. xUnit then shares that form, already processed, with every test in ProcessTests.
 * Tests that change the category or the display flags set the state back before they end, because
 * the form and MeshView's static flags outlive each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SmartArrangement.Tests
{
    /// <summary>
    /// The main form with data/CHAIR.dat (four chairs, two with armrests) processed once.
    /// </summary>
    public class ChairFixture : IDisposable
    {
        /// <summary>
        /// The fixture's one form is shared by all tests in the class.
        /// </summary>
        public FormMain Form = Program.GetFormMain();

        public ChairFixture()
        {
            // The form is shown and its messages are pumped before anything is clicked, so the GL
            // views have windows before processing draws into them.
            Support.Show(Form);
            // The category is chosen in the first combo box of the first tool strip, the same
            // control the plane test switches.
            Support.FindAll<ToolStrip>(Form)[0].Items.OfType<ToolStripComboBox>().First().SelectedItem = ClassName.CHAIR;
            Support.Item(Form, "Process").PerformClick();
        }

        public void Dispose()
        {
            // Runs once, after the last test in the class.
            Form.Close();
        }
    }

    public class ProcessTests : IClassFixture<ChairFixture>
    {
        readonly FormMain form;
        readonly MeshView view;

        public ProcessTests(ChairFixture chairs)
        {
            form = chairs.Form;
            view = form.meshView;
        }

        string Output()
        {
            // Reads the first text box placed directly on the form, which is where processing
            // writes its log.
            return Support.FindAll<TextBox>(form)[0].Text;
        }

        [Fact]
        public void ProcessFindsOneColouredArrangementPerModelEachTime()
        {
            // The fixture processed once; a second run in a row must work as well.
            Support.Item(form, "Process").PerformClick();

            Assert.Contains("CHAIR::GET_COMPONENTS()", Output());
            Assert.Contains("NUM_OF_MODELS = 4", Output());
            // If lines from earlier runs are still in the box, Last() picks the line from this
            // run.
            Match m = Regex.Matches(Output(), @"\[min mrf cost = (.+)\]   \[final K = (\d+)\]").Cast<Match>().Last();
            double cost = double.Parse(m.Groups[1].Value, CultureInfo.CurrentCulture);
            int k = int.Parse(m.Groups[2].Value);
            // 4 for the models' own arrangements, plus the six model pairs' costs; pairs of
            // arrangements that cannot match add no similarity.
            Assert.Equal(5.484, cost, 3);
            // At least two colours must be in use.
            Assert.True(k >= 2);

            List<ComponentGraph> graphs = view.currGraphs2Process;
            // Models 0 and 2 are the chairs with arms (8 parts, 4 nodes after merging); models 1
            // and 3 have 6 parts and 3 nodes.
            Assert.Equal(new[] { 8, 6, 8, 6 }, graphs.Select(g => g.meshComponents.Count));
            Assert.Equal(new[] { 4, 3, 4, 3 }, graphs.Select(g => g.nodes.Count));
            // finalConsistentArrangements is private, so it is read through reflection.
            List<PA> finals = Support.Field<List<PA>>(view, "finalConsistentArrangements");
            List<NailView> thumbnails = Support.FindAll<FlowLayoutPanel>(form)[0].Controls.Cast<NailView>().ToList();
            Assert.Equal(4, finals.Count);
            Assert.Equal(4, thumbnails.Count);
            // The graph, the final arrangement and the thumbnail for a model must share the same
            // index i.
            for (int i = 0; i < 4; i++)
            {
                Assert.Same(graphs[i], finals[i].hostgraph);
                Assert.Same(graphs[i], thumbnails[i].graph);
                Assert.Same(finals[i], thumbnails[i].finalArrangement);
                foreach (ComponentGraphNode n in finals[i].nodes)
                {
                    // Every colour index must fall within the K colours that were found.
                    Assert.InRange(n.colorIndex, 0, k - 1);
                    Assert.All(n.GetLeafNodes(), leaf => Assert.Contains(leaf, graphs[i].original_nodes));
                }
            }
        }

        [Fact]
        public void MissingCategoryFileIsReportedAndNothingChanges()
        {
            // Taken before the second view runs, so the form's view can be shown to be left
            // untouched.
            List<ComponentGraph> before = view.currGraphs2Process;
            MeshView other = new MeshView();
            other.opt = new GraphMatchOption { ModelCategory = ClassName.TOY_PLANE };
            other.ProcessWithDat();
            // The message shows up in the form's output box even though the other view is not on
            // that form.
            Assert.Contains(@"no dat file available @..\..\..\data\TOY_PLANE.dat", Output());
            Assert.Null(other.currGraphs2Process);
            Assert.Same(before, view.currGraphs2Process);
        }

        /// <summary>
        /// Simplifies twelve identical boxes in a chain on the shared view. The number of nodes
        /// left reveals the node limit currently in force, which depends on the category processed
        /// last.
        /// </summary>
        int NodesLeftOfTwelveStackedBoxes()
        {
            ComponentGraph g = Support.Graph(Enumerable.Range(0, 12).Select(i => new[] { 0, i, 0, 1.0, 1, 1 }).ToArray(),
                Enumerable.Range(0, 11).Select(i => new[] { i, i + 1, 1 }).ToArray());
            view.SimplifyGraph(g);
            return g.nodes.Count;
        }

        [Fact]
        public void APlaneCategoryWithoutArrangementsLeavesNoneAndNoLimitBehind()
        {
            // Planes of two parts have no arrangement to find; a plane keeps at most 8 nodes.
            string planes = Path.Combine("..", "..", "..", "data", "TOY_PLANE.dat");
            double[][] plane = { new[] { 0, 0, 0, 1.0, 0.2, 1 }, new[] { 0, 0.2, 0, 0.2, 0.2, 2 } };
            // Two identical models, each of two boxes, the second box held up by the first.
            Support.WriteDat(planes, plane, plane);
            ToolStripComboBox category = Support.FindAll<ToolStrip>(form)[0].Items.OfType<ToolStripComboBox>().First();
            try
            {
                category.SelectedItem = ClassName.TOY_PLANE;
                Support.Item(form, "Process").PerformClick();
                // A K of -1 means no colouring was found.
                Assert.EndsWith("[final K = -1]", Output().TrimEnd());
                Assert.All(Support.FindAll<FlowLayoutPanel>(form)[0].Controls.Cast<NailView>(), t => Assert.Null(t.finalArrangement));
                // Twelve boxes are cut to eight while planes are loaded.
                Assert.Equal(8, NodesLeftOfTwelveStackedBoxes());
            }
            finally
            {
                // Deleting the file and reprocessing CHAIR puts the shared fixture back the way
                // the other tests expect.
                File.Delete(planes);
                category.SelectedItem = ClassName.CHAIR;
                Support.Item(form, "Process").PerformClick();
            }
            // After reprocessing CHAIR, the limit is back to ten.
            Assert.Equal(10, NodesLeftOfTwelveStackedBoxes());
        }

        [Fact]
        public void BrowsingStaysWithinTheModels()
        {
            // Five clicks of Next with only four models must stop at the last index, 3.
            for (int i = 0; i < 5; i++)
            {
                Support.Item(form, "Next").PerformClick();
            }
            Assert.Equal(3, view.gindex);
            // The private current graph tracks the index.
            Assert.Same(view.currGraphs2Process[3], Support.Field<ComponentGraph>(view, "currentComponentGraph"));
            for (int i = 0; i < 5; i++)
            {
                Support.Item(form, "Previous").PerformClick();
            }
            // Five clicks of Previous must stop at index 0.
            Assert.Equal(0, view.gindex);
            Assert.Same(view.currGraphs2Process[0], Support.Field<ComponentGraph>(view, "currentComponentGraph"));
        }

        [Fact]
        public void DisplayChecksShowAndHideModelAndArrangement()
        {
            // The fixture's chair is drawn somewhere in the view.
            Assert.True(Support.Count(view, Support.NotWhite) > 0);
            Support.Item(form, "Model").PerformClick();
            Assert.False(MeshView.showModel);
            // With the model hidden, the view is entirely white.
            Assert.Equal(0, Support.Count(view, Support.NotWhite));

            // This turns the final-arrangement display on.
            Support.Item(form, "Final arrangement").PerformClick();
            Assert.True(MeshView.showFinalArrangement);
            Assert.True(Support.Count(view, Support.NotWhite) > 0);

            Support.Item(form, "Model").PerformClick();
            Support.Item(form, "Final arrangement").PerformClick();
            // Model back on, arrangement back off, cluster colours on.
            Support.Item(form, "Cluster colours").PerformClick();
            Assert.True(MeshView.showModel && MeshView.ShowClusterColor && !MeshView.showFinalArrangement);
            Assert.True(Support.Count(view, Support.NotWhite) > 0);
            // Turns cluster colours off again, because the flags are static and shared with later
            // tests.
            Support.Item(form, "Cluster colours").PerformClick();
        }
    }
}
