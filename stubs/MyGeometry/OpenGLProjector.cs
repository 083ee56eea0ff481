// Stand-in for the MyGeometry library used by SmartArrangement:
// snapshot of the current OpenGL matrices and viewport.
using Tao.OpenGl;

namespace MyGeometry
{
    public class OpenGLProjector
    {
        public readonly double[] ModelViewMatrix = new double[16];
        public readonly double[] ProjectionMatrix = new double[16];
        public readonly int[] Viewport = new int[4];

        // Reads the current GL state (needs a current GL context).
        public OpenGLProjector()
        {
            Gl.glGetDoublev(Gl.GL_MODELVIEW_MATRIX, ModelViewMatrix);
            Gl.glGetDoublev(Gl.GL_PROJECTION_MATRIX, ProjectionMatrix);
            Gl.glGetIntegerv(Gl.GL_VIEWPORT, Viewport);
        }
    }
}
