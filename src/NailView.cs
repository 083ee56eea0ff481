/*
 * An OpenGL control that draws a component graph's cuboid meshes and, optionally, the bounding
 * boxes of a final arrangement, with freehand strokes laid over them. In Viewing mode the mouse
 * drives a trackball: the live drag is previewed in OnPaint, and on release it is folded into the
 * transform shared through MeshView, so the main view and its sub-views follow. In Sketching mode
 * left-button drags collect screen points into strokes that are redrawn on every paint. Mouse
 * positions are converted to a bottom-left origin so they match OpenGL window coordinates. OnPaint
 * resets the projection each frame, draws the 3D content under the composed transform, then
 * overlays the strokes in pixel space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Tao.OpenGl;
using System.Runtime.InteropServices;
using Tao.Platform.Windows;
using MyGeometry;
using MRFWrapper;

namespace SmartArrangement
{
    public class NailView : SimpleOpenGlControl
    {
        /// <summary>
        /// Viewing routes mouse buttons to the trackball; Sketching records left-button drags as
        /// strokes and ignores the right button.
        /// </summary>
        public enum EnumOperationMode
        {
            Viewing,
            Sketching
        }
        private EnumOperationMode currentMode;
        /// <summary>
        /// Used by BuildFont to turn glyphs of the font selected into the device context into
        /// consecutive OpenGL display lists.
        /// </summary>
        [DllImport("opengl32", EntryPoint = "wglUseFontBitmaps")]
        public static extern bool wglUseFontBitmaps(IntPtr hDC,[MarshalAs(UnmanagedType.U4)]uint first, [MarshalAs(UnmanagedType.U4)]uint count, [MarshalAs(UnmanagedType.U4)]uint listBase);
        /// <summary>
        /// Swaps a GDI object into a device context and returns the one it replaced, so the caller
        /// can restore it.
        /// </summary>
        [DllImport("GDI32.DLL", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject([In] IntPtr hDC, [In] IntPtr font);
        [DllImport("GDI32.DLL", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject([In] IntPtr obj);

        private Color pointColor = Color.Red;
        private Color lineColor = Color.Black;

        /// <summary>
        /// Set after the first paint so BuildFont runs once.
        /// </summary>
        bool initFont = false;
        /// <summary>
        /// First of 128 display lists made by BuildFont; list fontBase + n holds the glyph for
        /// character code n.
        /// </summary>
        public uint fontBase = 0;
        /// <summary>
        /// Shorter side of the control in pixels, set on resize; middle-button positions are
        /// divided by it so panning is measured in short-side units. For 800x600 it is 600, and a
        /// 300-pixel drag becomes 0.5.
        /// </summary>
        double scaleRatio;
        public int selectedFace = -1;
        /// <summary>
        /// Bounds start at 100x100 and are replaced with the real size in OnSizeChanged.
        /// </summary>
        Trackball ball = new Trackball(100,100);
        Vector2d currMousePosition = new Vector2d();
        /// <summary>
        /// Last point kept in the current stroke, used to space stroke points at least 2 pixels
        /// apart.
        /// </summary>
        Vector2d prevMousePosition = new Vector2d();
        /// <summary>
        /// Compared on release to tell a plain click from a drag.
        /// </summary>
        Vector2d mouseDownPosition = new Vector2d();
        bool isMouseDown = false;
        /// <summary>
        /// Read by ObtainGLProjector; OnPaint and OnMouseUp use MeshView.currTransformation
        /// instead.
        /// </summary>
        Matrix4d currTransformation = Matrix4d.IdentityMatrix();
        /// <summary>
        /// Finished strokes in window pixels with the origin at the bottom-left corner.
        /// </summary>
        List<List<Vector2d>> allScreenStrokePoints = new List<List<Vector2d>>();
        Color strokeColor = System.Drawing.Color.Black;

        public int[] galif_histogram;
        public ComponentGraph graph;
        public bool showModel = true;
        public bool showFinalArrangement = false;
        public PA finalArrangement = null;
        /// <summary>
        /// Stroke in progress; null until the first left press in Sketching mode. After release the
        /// same list is also in allScreenStrokePoints, so OnPaint draws it twice until the next
        /// press replaces it.
        /// </summary>
        List<Vector2d> screenStrokePoints;

        /// <summary>
        /// False gives a perspective camera with the model matrix pushed on top of the look-at;
        /// true gives an orthographic view with the model matrix loaded directly.
        /// </summary>
        private bool useGLOrthoProjection = false;
        private OpenGLProjector glProjector;

        /// <summary>
        /// Borrows the paint DC, selects a temporary font and asks wgl for bitmap lists of
        /// character codes 0 to 127, then restores the old font and frees the DC, HFONT and Font
        /// before checking the result, so nothing is left held when it throws.
        /// </summary>
        private void BuildFont(PaintEventArgs pe)
        {
            IntPtr hDC = pe.Graphics.GetHdc();
            IntPtr oldFont = IntPtr.Zero;

            Font font = new Font(
               "Arial",
                10f,
                FontStyle.Bold,
                GraphicsUnit.Point,
                0);

            // Reserves 128 consecutive list names; this needs the control's GL context to be
            // current.
            fontBase = (uint)Gl.glGenLists(128);
            IntPtr hFont = font.ToHfont();
            oldFont = SelectObject(hDC, hFont);

            bool ret = NailView.wglUseFontBitmaps(hDC, 0, 128, fontBase);

            NailView.SelectObject(hDC, oldFont);
            pe.Graphics.ReleaseHdc(hDC);
            DeleteObject(hFont);
            font.Dispose();
            if (ret == false)
            {
                throw new System.Exception();
            }
            return;
        }

        public EnumOperationMode CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }

        /// <summary>
        /// The contexts must exist before InitOpenGL issues any GL call.
        /// </summary>
        public NailView()
        {
            InitializeComponent();
            this.AutoMakeCurrent = true;
            this.InitializeContexts();
            InitOpenGL();
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }
        /// <summary>
        /// A zero width or height, as when minimized, is skipped so scaleRatio never becomes 0 from
        /// a resize.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            System.Drawing.Size rect = this.Size;
            if (rect.Width == 0 || rect.Height == 0)
            {
                return;
            }
            if (rect.Width > rect.Height)
            {
                scaleRatio = rect.Height;
            }
            else
            {
                scaleRatio = rect.Width;
            }
            ball.SetBounds(rect.Width * 1.0, rect.Height * 1.0);
            Refresh();
        }

        public delegate void OnPickingHandler(object sender, int index);
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Window y grows downward; flipping it puts the origin at the bottom-left, as OpenGL
            // and gluOrtho2D in DrawStroke expect.
            currMousePosition = new Vector2d(e.X, this.Height - e.Y);
            mouseDownPosition = currMousePosition;
            isMouseDown = true;
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    switch(e.Button)
                    {
                        case MouseButtons.Left:
                            // Left rotates, middle pans and right scales; only pan positions are
                            // scaled by scaleRatio, both here and in OnMouseMove.
                            ball.Click(currMousePosition, Trackball.MotionType.Rotation);
                            break;
                        case MouseButtons.Middle:
                            ball.Click(currMousePosition / scaleRatio, Trackball.MotionType.Pan);
                            break;
                        case MouseButtons.Right:
                            ball.Click(currMousePosition, Trackball.MotionType.Scale);
                            break;
                    }
                    break;
                case EnumOperationMode.Sketching:
                    switch (e.Button)
                    {
                        case MouseButtons.Left:
                            // A fresh list per press, so strokes already stored in
                            // allScreenStrokePoints are not changed.
                            screenStrokePoints = new List<Vector2d>();
                            screenStrokePoints.Add(currMousePosition);
                            prevMousePosition.x = currMousePosition.x;
                            prevMousePosition.y = currMousePosition.y;
                            break;
                        case MouseButtons.Right:
                            return;
                    }
                    break;
            }
        }

        /// <summary>
        /// Viewing drags need isMouseDown, while Sketching tests the left button directly.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            currMousePosition = new Vector2d(e.X, this.Height - e.Y);

            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    if (isMouseDown)
                    {
                        switch (e.Button)
                        {
                            case MouseButtons.Left:
                                ball.Drag(currMousePosition);
                                break;
                            case MouseButtons.Middle:
                                ball.Drag(currMousePosition / scaleRatio);
                                break;
                            case MouseButtons.Right:
                                ball.Drag(currMousePosition);
                                break;
                        }
                        this.Refresh();
                    }
                    break;
                case EnumOperationMode.Sketching:
                    if (e.Button == MouseButtons.Left)
                    {
                        // Points closer than 2 pixels to the last kept one are dropped: moving
                        // from (100,100) to (101,101) is about 1.41 and skipped, to (102,102) is
                        // about 2.83 and added.
                        double delta = (currMousePosition - prevMousePosition).Length();
                        if (delta > 2)
                        {
                            screenStrokePoints.Add(currMousePosition);
                            prevMousePosition.x = currMousePosition.x;
                            prevMousePosition.y = currMousePosition.y;
                        }
                        this.Refresh();
                    }
                    break;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            currMousePosition = new Vector2d(e.X, this.Height - e.Y);
            isMouseDown = false;

            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    // A click without movement leaves the shared transform as it was.
                    if (currMousePosition == mouseDownPosition) return;
                    Matrix4d currTransformationDelta = ball.GetMatrix();
                    // The drag delta is multiplied on the left, so the newest drag is applied on
                    // top of all earlier ones. The rotation is shared through MeshView, so the main
                    // view and every thumbnail are redrawn with it.
                    MeshView.currTransformation = currTransformationDelta * MeshView.currTransformation;
                    ball.End();
                    Program.GetFormMain().meshView.Refresh();
                    Program.GetFormMain().meshView.RefreshSubViews();
                    break;
                case EnumOperationMode.Sketching:
                    switch (e.Button)
                    {
                        case MouseButtons.Left:
                            // The in-progress list is kept as a finished stroke.
                            allScreenStrokePoints.Add(screenStrokePoints);
                            this.Refresh();
                            break;
                        case MouseButtons.Right:
                            return;
                    }
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Fonts are built on the first paint because BuildFont needs the paint DC, and this
            // runs even in design mode.
            if (initFont == false)
            {
                BuildFont(e);
                initFont = true;
            }

            if (DesignMode)
            {
                base.OnPaint(e);
                return;
            }
            this.MakeCurrent();

            // Projection and modelview are rebuilt every frame, so changes to size or projection
            // mode take effect on the next paint.
            InitMatrix();

            // The live trackball matrix sits on the left of the committed transform, the same
            // order OnMouseUp uses, so releasing the mouse leaves the image where the drag preview
            // put it.
            Matrix4d currTransformationFirst = ball.GetMatrix() * MeshView.currTransformation;

            Gl.glClearColor(1, 1, 1, 0);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);

            if (useGLOrthoProjection == false)
            {
                Gl.glPushMatrix();
                // The matrix is transposed because OpenGL reads the 16 values in column-major
                // order.
                Gl.glMultMatrixd(currTransformationFirst.Transpose().ToArray());
            }
            else
            {
                // Loading replaces the identity set by InitMatrix_Ortho instead of multiplying
                // onto it.
                Gl.glLoadMatrixd(currTransformationFirst.Transpose().ToArray());
            }
           
            Gl.glEnable(Gl.GL_BLEND);

            if (graph != null)
            {
                if (MeshView.showModel)
                {
                    foreach (ComponentGraphNode vertex in graph.original_nodes)
                    {
                        CuboidMeshComponent cuboid = vertex.cuboidMeshComponent;
                        if (cuboid != null)
                        {
                            // Colors come from the cluster id or the node's own index depending on
                            // the shared flag; a negative index throws before it can be used to
                            // index colorMall.
                            int colorIndex = MeshView.ShowClusterColor ? vertex.clusterId : vertex.colorIndex;
                            if (colorIndex < 0)
                                throw new System.Exception();
                            DrawFlatShaded(cuboid.mesh, HelperFunction.colorMall[colorIndex]);
                        }
                    }
                }

                // Arrangement boxes are drawn after the meshes; with depth testing off in
                // DrawCuboid3D_Transparent they show through the model.
                if (MeshView.showFinalArrangement && finalArrangement != null)
                {
                    PA pa = finalArrangement;
                    foreach (ComponentGraphNode vertex in pa.nodes)
                    {
                        DrawCuboid3D_Transparent(vertex.boundingBox, vertex.color, 1);
                    }
                }
            }

            // Pops back to the look-at matrix pushed before drawing.
            if (useGLOrthoProjection == false)
            {
                Gl.glPopMatrix();
            }

            // The kept strokes, then the one in progress, on top of the model.
            foreach (List<Vector2d> stroke in allScreenStrokePoints)
            {
                DrawStroke(stroke, strokeColor);
            }
            DrawStroke(screenStrokePoints, strokeColor);

            this.SwapBuffers();
        }

        /// <summary>
        /// The projector is created while the trackball and this control's transform are multiplied
        /// onto the modelview stack, which is popped afterwards; in orthographic mode it is created
        /// with whatever matrices are current.
        /// </summary>
        public void ObtainGLProjector()
        {
            if (useGLOrthoProjection == false)
            {
                Gl.glPushMatrix();

                Matrix4d currTransformation = ball.GetMatrix() * this.currTransformation;
                Gl.glMultMatrixd(currTransformation.Transpose().ToArray());
                glProjector = new OpenGLProjector();

                Gl.glPopMatrix();
            }
            else
            {
                glProjector = new OpenGLProjector();
            }
        }

        public interface IMeshDisplay
        {
            void Display();
            void SetData();
        }

        /// <summary>
        /// State set once at construction. The clear color is set twice here and again each frame
        /// in OnPaint, and the unit orthographic projection is replaced by InitMatrix on every
        /// paint.
        /// </summary>
        void InitOpenGL()
        {
            Color ClearColor = SystemColors.Control;
            Gl.glClearColor(ClearColor.R / 255.0f, ClearColor.G / 255.0f, ClearColor.B / 255.0f, 0f);
            Gl.glShadeModel(Gl.GL_SMOOTH);

            Gl.glClearDepth(1.0f);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            Gl.glDepthFunc(Gl.GL_LEQUAL);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);

            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glPolygonOffset(1, 1);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_BLEND);

            float[] LightAmbient = { 1f, 1f, 1f, 0f };
            float[] LightDiffuse = { 0.7f, 0.7f, 0.7f, 1.0f };
            float[] LightSpecular = { 0.5f, 0.5f, 0.5f, 1.0f };

            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, LightAmbient);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, LightDiffuse);
            Gl.glEnable(Gl.GL_LIGHT0);

            Gl.glEnable(Gl.GL_COLOR_MATERIAL);

            Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_DIFFUSE);
            Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_SPECULAR, LightSpecular);
            Gl.glMateriali(Gl.GL_FRONT, Gl.GL_SHININESS, 128);

            Gl.glClearColor(0, 0, 0, 0);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Gl.glOrtho(0.0, 1.0, 0.0, 1.0, -1.0, 1.0);
        }
        /// <summary>
        /// The shorter side spans one unit centred on the origin. For 800x600 the range is 0.667,
        /// so x runs from -0.667 to 0.667 and y from -0.5 to 0.5, with depth from -100 to 100.
        /// </summary>
        void InitMatrix_Ortho(){
            Size rect = this.Size;
            double width = rect.Width;
            double height = rect.Height;

            Gl.glViewport(0, 0, rect.Width, rect.Height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            if (width > height)
            {
                double range = (width / height) / 2.0f;
                Gl.glOrtho(-range, range, -0.5, 0.5, -100.0, 100.0);
            }
            else
            {
                double range = (height / width) / 2.0f;
                Gl.glOrtho(-0.5, 0.5, -range, range, -100, 100);
            }

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
        }
        /// <summary>
        /// 60-degree vertical field of view with the control's aspect ratio, near plane 0.01 and
        /// far plane 100, looking from z = 1 at the origin. A zero height gives an infinite aspect
        /// here, since OnPaint does not check the size.
        /// </summary>
        void InitMatrix()
        {
            if (useGLOrthoProjection)
            {
                InitMatrix_Ortho();
                return;
            }

            double width, height; //화면 상의 가로, 세로
            width = this.Size.Width;
            height = this.Size.Height;

            Gl.glViewport(0, 0, this.Size.Width, this.Size.Height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Glu.gluPerspective(60.0f, width / height, 0.01, 100.0);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            Glu.gluLookAt(
                0.0, 0.0, 1.0, 	/* eye is at (0,0,1) */
                0.0, 0.0, 0.0,       /* center is at (0,0,0) */
                0.0, 1.0, 0.0);      /* up is in positive Y direction */
        }

        public void SetMainStrokeColor(Color c)
        {
            strokeColor = c;
        }
        /// <summary>
        /// The in-progress list is emptied too, and since it is the same object as the last kept
        /// stroke, that stroke is cleared as well.
        /// </summary>
        public void ClearStrokes()
        {
            allScreenStrokePoints.Clear();
            if (screenStrokePoints != null)
                screenStrokePoints.Clear();
            this.Refresh();
        }
        /// <summary>
        /// Draws in pixel space: both matrices are pushed and replaced by a window-sized
        /// gluOrtho2D, so stroke points map one-to-one to pixels. Depth testing is off so the
        /// stroke is never hidden by the model, and culling and depth testing are turned back on
        /// before popping.
        /// </summary>
        private void DrawStroke(List<Vector2d> stroke, Color c)
        {
            if (stroke == null || stroke.Count < 1) return;

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();
            Glu.gluOrtho2D(0, this.Width, 0, this.Height);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            Gl.glLoadIdentity();

            // The polygon mode is left as lines; DrawFlatShaded sets fill again before drawing
            // meshes.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);

            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(3);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            Gl.glBegin(Gl.GL_LINE_STRIP);
            foreach (Vector2d v in stroke)
            {
                Gl.glVertex2d(v.x, v.y);
            }
            Gl.glEnd();

            // Points are drawn as well, so a one-point stroke, which draws nothing as a line
            // strip, still shows as a dot.
            Gl.glPointSize(3);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (Vector2d v in stroke)
            {
                Gl.glVertex2d(v.x, v.y);
            }
            Gl.glEnd();

            Gl.glLineWidth(1);

            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glPopMatrix();

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPopMatrix();
        }
        /// <summary>
        /// Each face uses three entries of FaceIndex and three doubles of FaceNormal at the same
        /// offset, and each vertex index is multiplied by 3 to reach its position. Face 2, for
        /// example, uses offset 6: normal doubles 6 to 8 and vertex indices FaceIndex[6] to
        /// FaceIndex[8].
        /// </summary>
        private unsafe void DrawFlatShaded(MyGeometry.Mesh m, Color c)
        {
                if (m==null) return;
                Gl.glShadeModel(Gl.GL_FLAT);
                Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
                Gl.glEnable(Gl.GL_LIGHTING);
                Gl.glEnable(Gl.GL_NORMALIZE);
                Gl.glColor3ub(c.R, c.G, c.B);

            // The arrays are pinned so raw pointers into them stay valid while GL reads them.
            fixed (double* dblVertexPosPtr = m.VertexPos)
            {
                fixed (double* dblFaceNormalPtr = m.FaceNormal)
                {
                    fixed (int* intFaceIndexPtr = m.FaceIndex)
                    {
                        Gl.glBegin(Gl.GL_TRIANGLES);

                        for (int i = 0, face_normal_index = 0; i < m.FaceCount; ++i, face_normal_index += 3)
                        {
                            Gl.glNormal3dv(new IntPtr(dblFaceNormalPtr + face_normal_index));
                            Gl.glVertex3dv(new IntPtr(dblVertexPosPtr + intFaceIndexPtr[face_normal_index] * 3));
                            Gl.glVertex3dv(new IntPtr(dblVertexPosPtr + intFaceIndexPtr[face_normal_index + 1] * 3));
                            Gl.glVertex3dv(new IntPtr(dblVertexPosPtr + intFaceIndexPtr[face_normal_index + 2] * 3));
                        }

                        Gl.glEnd();
                    }
                }
            }
            Gl.glDisable(Gl.GL_LIGHTING);
        }
      
        /// <summary>
        /// Faces are filled at alpha 40 of 255 with depth testing and culling off, so every face
        /// blends in whatever order it is drawn; the list is walked backwards. Edges are then drawn
        /// in dark grey over the faces.
        /// </summary>
        private void DrawCuboid3D_Transparent(PolyProxy cuboid, Color c, float width)
        {
            if (cuboid == null) return;
            Gl.glShadeModel(Gl.GL_FLAT);
            Gl.glDisable(Gl.GL_NORMALIZE);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            Color faceColor = Color.FromArgb(40, c);
            Gl.glColor4ub(faceColor.R, faceColor.G, faceColor.B, faceColor.A);

            int i;
            for(i=cuboid.polygons.Count-1;0<=i;--i){
                Gl.glBegin(Gl.GL_POLYGON);
                Polygon p = cuboid.polygons[i];
                foreach (Point3 v in p.points3)
                {
                    Gl.glVertex3d(v.pos.x, v.pos.y, v.pos.z);
                }
                Gl.glEnd();
            }

            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glHint(Gl.GL_LINE_SMOOTH_HINT, Gl.GL_NICEST);
            Gl.glColor3ub(0x5c, 0x5c, 0x5c);
            Gl.glLineWidth(1f);
            Gl.glBegin(Gl.GL_LINES);
            foreach (Polygon p in cuboid.polygons)
            {
                for (i = 0; i < p.points3.Count; ++i)
                {
                    Point3 v = p.points3[i];
                    // The modulo closes each polygon: for four points, index 3 pairs with index 0.
                    Point3 nextV = p.points3[(i+1)%p.points3.Count];
                    Gl.glVertex3d(v.pos.x, v.pos.y, v.pos.z);
                    Gl.glVertex3d(nextV.pos.x, nextV.pos.y, nextV.pos.z);
                }
            }
            Gl.glEnd();
            Gl.glLineWidth(1f);

            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            // Culling and depth testing are restored for later drawing; lighting stays off and
            // blending stays on.
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
        }       
    }
}
