/*
 * Checks the main window on start-up, mouse handling in MeshView and NailView, and sketching on
 * thumbnails. Every test reads its result either from the shared static
 * MeshView.currTransformation or from pixels read back from the GL view. Any test that moves the
 * shared transformation resets it to the identity afterwards, so later tests start from a known
 * view.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace SmartArrangement.Tests
{
    public class ViewTests
    {
        [Fact]
        public void StartShowsMainWindowWithWhiteViewAndCloses()
        {
            // A new form with nothing loaded.
            FormMain form = Program.GetFormMain();
            Support.Show(form);

            Assert.True(form.meshView.Visible && form.meshView.Width > 0);
            // With no model loaded, the view draws no non-white pixel.
            Assert.Equal(0, Support.Count(form.meshView, Support.NotWhite));
            Assert.Empty(Support.FindAll<FlowLayoutPanel>(form)[0].Controls);
            Assert.Single(Support.FindAll<TextBox>(form));
            form.Close();
            // Closing the main form disposes it.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DragsRotatePanAndZoomAndAClickDoesNothing()
        {
            MeshView view = new MeshView();
            using (Form f = Support.Host(view))
            {
                // The transformation is static and shared by every view, so it is reset before it
                // is measured.
                MeshView.currTransformation = Matrix4d.IdentityMatrix();
                Support.Mouse(view, "down", MouseButtons.Left, 50, 50);
                Support.Mouse(view, "up", MouseButtons.Left, 50, 50);
                // A press and release on the same spot leaves the transformation exactly at the
                // identity.
                Assert.Equal(Matrix4d.IdentityMatrix().ToArray(), MeshView.currTransformation.ToArray());

                Support.Mouse(view, "down", MouseButtons.Left, 100, 100);
                Support.Mouse(view, "move", MouseButtons.Left, 140, 110);
                Support.Mouse(view, "up", MouseButtons.Left, 140, 110);
                double[] rotated = MeshView.currTransformation.ToArray();
                Assert.NotEqual(1, rotated[0], 6);
                // A left drag changes entry 0, while entry 3, the one the middle drag below makes
                // positive, stays at 0.
                Assert.Equal(0, rotated[3], 6);

                Support.Mouse(view, "down", MouseButtons.Middle, 100, 100);
                Support.Mouse(view, "move", MouseButtons.Middle, 150, 100);
                Support.Mouse(view, "up", MouseButtons.Middle, 150, 100);
                Assert.True(MeshView.currTransformation.ToArray()[3] > 0);

                // Baseline for the right drag, which moves 100 px upward.
                double before = MeshView.currTransformation.ToArray()[5];
                Support.Mouse(view, "down", MouseButtons.Right, 100, 150);
                Support.Mouse(view, "move", MouseButtons.Right, 100, 50);
                Support.Mouse(view, "up", MouseButtons.Right, 100, 50);
                Assert.True(MeshView.currTransformation.ToArray()[5] > before);
                // Reset so the thumbnail check and any later tests start from the identity.
                MeshView.currTransformation = Matrix4d.IdentityMatrix();
            }

            // A drag on a thumbnail turns the shared view and stays after the release.
            NailView thumbnail = new NailView();
            using (Form f = Support.Host(thumbnail))
            {
                Support.Mouse(thumbnail, "down", MouseButtons.Left, 100, 100);
                Support.Mouse(thumbnail, "move", MouseButtons.Left, 140, 110);
                Support.Mouse(thumbnail, "up", MouseButtons.Left, 140, 110);
                // A thumbnail drag changes the shared static matrix that MeshView also uses.
                Assert.NotEqual(1, MeshView.currTransformation.ToArray()[0], 6);
                MeshView.currTransformation = Matrix4d.IdentityMatrix();
            }
        }

        [Fact]
        public void SketchPressedBeforeProcessDrawsStrokesOnTheNewThumbnailsUntilCleared()
        {
            FormMain form = Program.GetFormMain();
            Support.Show(form);
            // Sketch mode is switched on before processing, so the thumbnails created by Process
            // start in that mode.
            Support.Item(form, "Sketch").PerformClick();
            Support.FindAll<ToolStrip>(form)[0].Items.OfType<ToolStripComboBox>().First().SelectedItem = ClassName.CHAIR;
            Support.Item(form, "Process").PerformClick();
            // The first thumbnail, which belongs to model 0.
            NailView view = (NailView)Support.FindAll<FlowLayoutPanel>(form)[0].Controls[0];
            view.SetMainStrokeColor(Color.Red);
            // count(k) returns a function that repaints the thumbnail and counts pixels of exactly
            // colour k. It compares ToArgb values because Color equality also compares the
            // colour's name.
            System.Func<Color, System.Func<int>> count = k => () => Support.Count(view, c => c.ToArgb() == k.ToArgb());
            System.Func<int> red = count(Color.Red), blue = count(Color.Blue);
            // Red pixels already drawn before any stroke.
            int before = red();

            Support.Mouse(view, "down", MouseButtons.Left, 20, 20);
            for (int i = 1; i <= 10; i++)
            {
                Support.Mouse(view, "move", MouseButtons.Left, 20 + 10 * i, 20 + 8 * i);
            }
            // The stroke is visible while the button is still held, before the release.
            Assert.True(red() > before);
            Support.Mouse(view, "up", MouseButtons.Left, 120, 100);
            int kept = red();
            Assert.True(kept > before);

            Support.Mouse(view, "down", MouseButtons.Right, 150, 20);
            Support.Mouse(view, "move", MouseButtons.Right, 150, 150);
            Support.Mouse(view, "up", MouseButtons.Right, 150, 150);
            // A right-button drag leaves the red count unchanged, so it draws no stroke.
            Assert.Equal(kept, red());

            view.SetMainStrokeColor(Color.Blue);
            // Changing the stroke colour recolours the existing stroke: red returns to its
            // baseline and blue appears.
            Assert.Equal(before, red());
            Assert.True(blue() > 0);
            Support.Item(form, "Clear strokes").PerformClick();
            // Clear strokes removes every blue pixel.
            Assert.Equal(0, blue());
            form.Close();
        }
    }
}
