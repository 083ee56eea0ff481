using System.Drawing;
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
            FormMain form = Program.GetFormMain();
            Support.Show(form);

            Assert.True(form.meshView.Visible && form.meshView.Width > 0);
            Assert.Equal(0, Support.Count(form.meshView, Support.NotWhite));
            Assert.Empty(Support.FindAll<FlowLayoutPanel>(form)[0].Controls);
            Assert.Single(Support.FindAll<TextBox>(form));
            form.Close();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DragsRotatePanAndZoomAndAClickDoesNothing()
        {
            TestMeshView view = new TestMeshView();
            using (Form f = Support.Host(view))
            {
                MeshView.currTransformation = Matrix4d.IdentityMatrix();
                view.Mouse("down", MouseButtons.Left, 50, 50);
                view.Mouse("up", MouseButtons.Left, 50, 50);
                Assert.Equal(Matrix4d.IdentityMatrix().ToArray(), MeshView.currTransformation.ToArray());

                view.Mouse("down", MouseButtons.Left, 100, 100);
                view.Mouse("move", MouseButtons.Left, 140, 110);
                view.Mouse("up", MouseButtons.Left, 140, 110);
                double[] rotated = MeshView.currTransformation.ToArray();
                Assert.NotEqual(1, rotated[0], 6);
                Assert.Equal(0, rotated[3], 6);

                view.Mouse("down", MouseButtons.Middle, 100, 100);
                view.Mouse("move", MouseButtons.Middle, 150, 100);
                view.Mouse("up", MouseButtons.Middle, 150, 100);
                Assert.True(MeshView.currTransformation.ToArray()[3] > 0);

                double before = MeshView.currTransformation.ToArray()[5];
                view.Mouse("down", MouseButtons.Right, 100, 150);
                view.Mouse("move", MouseButtons.Right, 100, 50);
                view.Mouse("up", MouseButtons.Right, 100, 50);
                Assert.True(MeshView.currTransformation.ToArray()[5] > before);
                MeshView.currTransformation = Matrix4d.IdentityMatrix();
            }
        }

        [Fact]
        public void SketchedStrokesShowInStrokeColourUntilCleared()
        {
            TestNailView view = new TestNailView();
            using (Form f = Support.Host(view))
            {
                view.CurrentMode = NailView.EnumOperationMode.Sketching;
                view.SetMainStrokeColor(Color.Red);
                System.Func<int> red = () => Support.Count(view, c => c.R > 200 && c.G < 60 && c.B < 60);

                view.Mouse("down", MouseButtons.Left, 20, 20);
                for (int i = 1; i <= 10; i++)
                {
                    view.Mouse("move", MouseButtons.Left, 20 + 10 * i, 20 + 8 * i);
                }
                Assert.True(red() > 0);
                view.Mouse("up", MouseButtons.Left, 120, 100);
                int kept = red();
                Assert.True(kept > 0);

                view.Mouse("down", MouseButtons.Right, 150, 20);
                view.Mouse("move", MouseButtons.Right, 150, 150);
                view.Mouse("up", MouseButtons.Right, 150, 150);
                Assert.Equal(kept, red());

                view.SetMainStrokeColor(Color.Blue);
                Assert.Equal(0, red());
                view.ClearStrokes();
                Assert.Equal(0, Support.Count(view, Support.NotWhite));
            }
        }
    }
}
