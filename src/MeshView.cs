/*
 * Loads a category of 3D models from a binary file, simplifies each model's component graph, finds
 * groups of nodes that recur across the models, and draws the selected model with OpenGL.
 * ProcessWithDat drives the pipeline. UnpackData builds the meshes, the graphs and a cuboid
 * component for each node. SimplifyGraph merges symmetric nodes and trims each graph.
 * ExtractPattern scores SPA pairs across graphs, pushes those scores down to node pairs, clusters
 * the nodes with an external program for several K, and keeps the K whose MarkovRandomField cost
 * is lowest. The winning labels end up in node colors and in finalPAs and
 * finalConsistentArrangements, which OnPaint, the NailView thumbnails and FindPattern read, while
 * the mouse handlers drive a trackball and fold each finished drag into the static
 * currTransformation.
 */
using System;
using System.Windows.Forms;
using Tao.OpenGl;
using Tao.Platform.Windows;
using System.Drawing;
using MyGeometry;
using MRFWrapper;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SmartArrangement
{
    /// <summary>
    /// Keeps the loaded graphs and the results of the last ExtractPattern run as instance state.
    /// OnPaint, the thumbnail views and FindPattern all read that state, so ProcessWithDat has to
    /// finish before any of them shows or uses results.
    /// </summary>
    public class MeshView : SimpleOpenGlControl
    {
        public interface IMeshDisplay
        {
            void Display();
            void SetData();
        }

        private delegate void OnPickingHandler(object sender, int index);

        #region MEMBER VARIABLES
        /// <summary>
        /// Left at its default, which is Viewing because it is the first enum member, so the
        /// trackball reacts to the mouse without any setup.
        /// </summary>
        private EnumOperationMode currentMode;
        private Color pointColor = Color.Red;
        private Color lineColor = Color.Black;


        /// <summary>
        /// Variance term of the Gaussian in Convert2SimilarityMat: a normalized distance s becomes
        /// exp(-s²/(2·0.01)), so s = 0.1 gives about 0.61 and s = 0.3 about 0.011.
        /// </summary>
        private const double Sigma2 = 0.01;
        /// <summary>
        /// Node budget enforced by ReduceGraph. UnpackData sets it to 8 for the TOY_PLANE category
        /// and to 10 for every other category, so the value here is only a starting value.
        /// </summary>
        private int MAXGRAPHNODESIZE = 10;
        /// <summary>
        /// Cost that rules a choice out. MRFExtractConsistentPA gives it as the unary cost of a PA
        /// outside the graph and as the pairwise cost between two PAs of the same graph.
        /// ExtractPattern leaves any M1 entry at or above it as 0, which covers the double.MaxValue
        /// that MatchSPAs returns for incompatible pairs.
        /// </summary>
        private double MRFBIGCONSTANT = 1000000;
        /// <summary>
        /// Resolved against the working directory. UnpackData reads the category .dat file here,
        /// and ExtractPattern writes its clustering graph here and runs the clustering executable
        /// from here.
        /// </summary>
        private static String datadir = @"..\..\..\data\";

        /// <summary>
        /// Index into HelperFunction.colorMall used as the unassigned color. Nodes are reset to it,
        /// FindPattern rejects SPAs that use it, and the PA distance functions leave nodes with it
        /// out of every color cluster.
        /// </summary>
        public static int DEFAULTCOLORINDEX = 10;
        /// <summary>
        /// Offset added to each clustering label before it is used as a color or cluster id; at 0,
        /// a label of 3 is drawn with colorMall[3].
        /// </summary>
        private static int iCOLORINDEX = 0;
        /// <summary>
        /// Static switches are shared by every MeshView instance. OnPaint reads showModel,
        /// ShowClusterColor and showFinalArrangement.
        /// </summary>
        public static bool showOriginalComponents = false;
        public static bool showModel = true;
        public static bool ShowClusterColor = false;
        public static bool showFinalArrangement = false;
        public bool ShowCuboidComponent = true;
        /// <summary>
        /// Committed view transform, static so every MeshView instance shares it. OnMouseUp
        /// multiplies each finished drag onto its left, and OnPaint draws with ball.GetMatrix()
        /// times this matrix, so a drag in progress is visible before release.
        /// </summary>
        public static Matrix4d currTransformation = Matrix4d.IdentityMatrix();

        /// <summary>
        /// The initial 100 by 100 bounds are replaced by the control size in OnSizeChanged.
        /// </summary>
        private Trackball ball = new Trackball(100, 100);
        /// <summary>
        /// Both positions use a bottom-left origin, because the mouse handlers store Height - e.Y
        /// as y.
        /// </summary>
        private Vector2d currMousePosition;
        private Vector2d mouseDownPosition;
        /// <summary>
        /// Length of the shorter side of the control; pan positions are divided by it, so panning
        /// works in units of that side.
        /// </summary>
        private double scaleRatio;
        private bool isMouseDown;
        private OpenGLProjector glProjector;

        /// <summary>
        /// Graph drawn by OnPaint. ProcessWithDat sets it to the first graph, GetCurrentGraph to
        /// the graph at gindex, and ClearAllSubView clears it.
        /// </summary>
        private ComponentGraph currentComponentGraph;
        /// <summary>
        /// All graphs of the loaded category, in file order. A graph's position here is its
        /// processingIndex and the index used by gindex, finalPAs and finalConsistentArrangements.
        /// </summary>
        public List<ComponentGraph> currGraphs2Process;
        /// <summary>
        /// Must be set before ProcessWithDat, because UnpackData builds the data file name from
        /// opt.ModelCategory and picks MAXGRAPHNODESIZE from it.
        /// </summary>
        public GraphMatchOption opt;

        /// <summary>
        /// Work matrices of ExtractPattern: M1 is indexed by global SPA index, M2 by global PA
        /// index and M3 by global node index. They exist only during ExtractPattern, which sets
        /// them to null at its start and end, and FillMatrixEntry reads M1 while they exist.
        /// </summary>
        private double[,] M1;
        private double[,] M2;
        private double[,] M3;
        /// <summary>
        /// Filled by ExtractPattern with one entry per graph, in graph order. finalPAs holds the PA
        /// the MRF picked for that graph, and finalConsistentArrangements holds the same nodes
        /// regrouped by color. Both stay null when no clustering result was read.
        /// </summary>
        private List<PA> finalPAs;
        private List<PA> finalConsistentArrangements;
        /// <summary>
        /// Number of colors K of the winning clustering, or -1 until ExtractPattern finds one;
        /// FindPattern sizes its color arrays with it.
        /// </summary>
        private int numFinalColors = -1;

        /// <summary>
        /// Only Viewing routes mouse input to the trackball; NONE makes the handlers ignore it.
        /// </summary>
        public enum EnumOperationMode
        {
            Viewing,
            NONE,

        }
        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// The GL context must exist before InitOpenGL issues state calls, so InitializeContexts
        /// runs first, with AutoMakeCurrent switched on. The color table is filled here because
        /// every colorIndex, including DEFAULTCOLORINDEX, indexes it.
        /// </summary>
        public MeshView()
        {
            this.InitializeComponent();
            this.AutoMakeCurrent = true;
            this.InitializeContexts();
            InitOpenGL();

            HelperFunction.InitialRandomColors(53);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "MeshView";
            this.ResumeLayout(false);
        }
        #endregion

        #region PROPERTIES
        public EnumOperationMode CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }

        /// <summary>
        /// Index of the graph selected for display. GetCurrentGraph and OnPaint's final-arrangement
        /// branch index with it without range checks, so it must stay below the number of graphs.
        /// </summary>
        public int gindex;

        /// <summary>
        /// Call after changing gindex so OnPaint draws the matching graph; it does nothing before
        /// data is loaded.
        /// </summary>
        public void GetCurrentGraph()
        {
            if (currGraphs2Process != null)
                currentComponentGraph = currGraphs2Process[gindex];
        }
        #endregion

        #region METHODS
        /*
         * Windows Event Functions  
         */
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            Size size = Size;

            // A minimized or collapsed control reports zero size. Returning keeps scaleRatio from
            // becoming 0, because pan positions are divided by it.
            if (size.Width == 0 || size.Height == 0)
                return;

            // Picks the shorter side: at 800 by 600, scaleRatio is 600, so a pan point at (300,
            // 300) reaches the trackball as (0.5, 0.5).
            if (size.Width > size.Height)
                scaleRatio = size.Height;
            else
                scaleRatio = size.Width;
            ball.SetBounds(size.Width * 1.0, size.Height * 1.0);
            Refresh();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Marks this view as the one the rest of the program treats as active.
            Program.CurrentActiveView = this;

            // Flips y to a bottom-left origin: with Height 600, e.Y = 100 becomes y = 500.
            currMousePosition = new Vector2d(e.X, Height - e.Y);
            // Kept so OnMouseUp can tell a plain click from a drag.
            mouseDownPosition = currMousePosition;
            isMouseDown = true;
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    switch (e.Button)
                    {
                        case MouseButtons.Left:
                            // Left rotates, middle pans and right scales. The pan point is divided
                            // by scaleRatio both here and in OnMouseMove, and both places must use
                            // the same scaling.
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
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            currMousePosition = new Vector2d(e.X, Height - e.Y);
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    // A drag only counts while a press that started in this control is still held;
                    // OnMouseUp clears isMouseDown.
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

                        // Repaints with the live trackball matrix; nothing is committed to
                        // currTransformation until the button is released.
                        Refresh();
                    }
                    break;
                case EnumOperationMode.NONE:

                    break;

            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            currMousePosition = new Vector2d(e.X, Height - e.Y);
            isMouseDown = false;

            Matrix4d transformation;
            switch (currentMode)
            {
                case EnumOperationMode.Viewing:
                    // A release at exactly the press point is a click, not a drag. It returns
                    // before anything is folded into currTransformation and before the trackball
                    // is ended.
                    if (currMousePosition == mouseDownPosition)
                    {
                        return;
                    }
                    // Multiplies in the same order OnPaint uses, drag matrix on the left, so the
                    // committed view equals the one shown at release.
                    transformation = ball.GetMatrix();
                    currTransformation = transformation * currTransformation;
                    ball.End();
                    Refresh();

                    //SubView Refresh
                    RefreshSubViews();
                    break;
                case EnumOperationMode.NONE:
                    break;
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (DesignMode) // OnPaint for design mode is handled by SimpleOpenGlControl
            {
                base.OnPaint(e);
                return;
            }

            // Makes this control's GL context current before any GL call in the paint.
            MakeCurrent();

            // Viewport and projection are rebuilt every frame from the current size, replacing the
            // orthographic projection set in InitOpenGL.
            InitMatrix();
            Matrix4d matrix = ball.GetMatrix()*currTransformation  ;
            // Clears to white, overriding the clear colors set in InitOpenGL.
            Gl.glClearColor( 1, 1, 1, 0 );
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();

            // Passed transposed because glMultMatrixd reads its 16 values in column-major order.
            Gl.glMultMatrixd(matrix.Transpose().ToArray());
            // With the (1, 1) offset set in InitOpenGL, filled polygons are pushed slightly back
            // in depth, so lines drawn over them win the depth test.
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            if (currentComponentGraph != null)
            {
                if (showModel)
                {
                    // Iterates original_nodes rather than nodes, so parts stay on screen after
                    // simplification has merged or removed their graph nodes. Their colors still
                    // follow what AssignColor2Node wrote.
                    foreach (ComponentGraphNode node in currentComponentGraph.original_nodes)
                    {
                        CuboidMeshComponent cmc = node.cuboidMeshComponent;
                        if (cmc != null)
                        {
                            // The cluster view shows the clusterId written by AssignClassId2Node;
                            // otherwise the node's own colorIndex is used.
                            int colorIndex =(ShowClusterColor)? node.clusterId: node.colorIndex;
                            // A negative index aborts the paint with a bare Exception instead of
                            // indexing colorMall.
                            if (colorIndex < 0)
                            {
                                throw new System.Exception();
                            }
                            // Unlike the final-arrangement branch below, no modulo is applied
                            // here, so colorIndex must be below colorMall.Length.
                            DrawFlatShaded(cmc.mesh, HelperFunction.colorMall[colorIndex]);

                        }
                    }
                }

                if (showFinalArrangement && finalConsistentArrangements != null)
                {
                    // Relies on finalConsistentArrangements having one entry per graph in graph
                    // order, indexed by the same gindex as currentComponentGraph.
                    PA pa = finalConsistentArrangements[gindex];
                    foreach (ComponentGraphNode node in pa.nodes)
                    {
                        // The modulo wraps any color index into the table, so large indices still
                        // select a color.
                        DrawCuboid3D_Transparent(node.boundingBox,
                               HelperFunction.colorMall[node.colorIndex % HelperFunction.colorMall.Length], 1);

                    }
                }
            }

            Gl.glPopMatrix();

            // With double buffering, the frame appears only when the buffers are swapped.
            SwapBuffers();
        }

        [DllImport("opengl32", EntryPoint = "wglUseFontBitmaps")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool wglUseFontBitmaps(
            IntPtr hDC, [MarshalAs(UnmanagedType.U4)] UInt32 first, [MarshalAs(UnmanagedType.U4)] UInt32 count, [MarshalAs(UnmanagedType.U4)] UInt32 listBase);

        [DllImport("GDI32.DLL", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject([In()] IntPtr hDC, [In()] IntPtr font);

        /// <summary>
        /// Constructs the OpenGLProjector while the current view matrix is on the modelview stack,
        /// then pops it so the stack is left as it was.
        /// </summary>
        private void ObtainGLProjector()
        {
            Gl.glPushMatrix();
            Matrix4d matrix = ball.GetMatrix() * currTransformation;
            Gl.glMultMatrixd(matrix.Transpose().ToArray());

            glProjector = new OpenGLProjector();
            Gl.glPopMatrix();
        }

        #region Opengl methods

        /// <summary>
        /// Sets GL state once per context. Several values are overridden later: the clear color is
        /// set twice here and to white by OnPaint each frame, and InitMatrix replaces the
        /// orthographic projection on every paint.
        /// </summary>
        private void InitOpenGL()
        {
            Color c = SystemColors.Control;
            Gl.glClearColor(c.R / 255.0F, c.G / 255.0F, c.B / 255.0F, 0);

            // 设置阴影平滑模式
            Gl.glShadeModel(Gl.GL_SMOOTH);

            //Clear depth buffer
            Gl.glClearDepth(1);
            // Enables Depth Testing
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            // The Type Of Depth Test To Do
            Gl.glDepthFunc(Gl.GL_LEQUAL);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT,
            Gl.GL_NICEST);
            // Back faces are culled by default; DrawCuboid3D_Transparent turns culling off for its
            // faces and back on for its edges.
            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glPolygonOffset(1f, 1f);//for wireframe of mesh

            //平滑化
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_BLEND);


            // The array named light_ambient is passed as LIGHT0's diffuse color (full white), and
            // light_diffuse as its specular color (0.7 gray); no ambient term is set here.
            float[] light_ambient = { 1.0f, 1.0f, 1.0f, 0.0f };
            float[] light_diffuse = { 0.7f, 0.7f, 0.7f, 1.0f };



            // 设置光源
            float[] diffuseMaterial = { 0.5f, 0.5f, 0.5f, 1.0f };
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, light_ambient);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, light_diffuse);
            Gl.glEnable(Gl.GL_LIGHT0);

            // With color material on, each glColor call sets the front diffuse material, which is
            // how DrawFlatShaded's per-component color shows under lighting.
            Gl.glEnable(Gl.GL_COLOR_MATERIAL);
            //设置阴影效果
            Gl.glColorMaterial(Gl.GL_FRONT, Gl.GL_DIFFUSE);
            Gl.glMaterialfv(Gl.GL_FRONT, Gl.GL_SPECULAR, diffuseMaterial);
            // 128 is the highest shininess OpenGL accepts, giving the tightest highlight.
            Gl.glMateriali(Gl.GL_FRONT, Gl.GL_SHININESS, 128);

            Gl.glClearColor(0f, 0f, 0f, 0f);

            //投影矩阵
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Gl.glOrtho(0.0, 1.0,
                        0.0, 1.0,
                        -1.0, 1.0);

        }

        private void InitMatrix()
        {
            // The viewport covers the whole control.
            Gl.glViewport(0, 0, Size.Width, Size.Height);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            int width = Size.Width, height = Size.Height;

            // Uses a 60 degree vertical field of view with the control's aspect ratio. With the
            // eye at z = 1 looking at the origin, the visible half-height at the origin is
            // tan(30°) ≈ 0.58, so a model fits vertically when it spans about ±0.58 there.
            Glu.gluPerspective(60, width / (double)height, 0.01, 100.0);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            Glu.gluLookAt(0, 0, 1, 0, 0, 0, 0, 1, 0);
        }

        /// <summary>
        /// Draws every face as one flat-shaded, lit triangle with a single face normal. Face f uses
        /// the normal values FaceNormal[3f..3f+2] and the vertices FaceIndex[3f..3f+2], each vertex
        /// index scaled by 3 into VertexPos; for f = 2, j = 6.
        /// </summary>
        private void DrawFlatShaded(Mesh m, Color c)
        {
            if (m == null)
                return;

            Gl.glShadeModel(Gl.GL_FLAT);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);

            Gl.glColor3ub(c.R, c.G, c.B);

       
            unsafe
            {
                // fixed pins the arrays so the garbage collector cannot move them while GL reads
                // through the pointers.
                fixed (double* pPoint = m.VertexPos)
                fixed (double* pNorm = m.FaceNormal)
                fixed (int* pIndex = m.FaceIndex)
                {
                    Gl.glBegin(Gl.GL_TRIANGLES);

                    for (int i = 0, j = 0; i < m.FaceCount; i++, j += 3)
                    {
                        Gl.glNormal3dv(new IntPtr(pNorm + j));

                        Gl.glVertex3dv(new IntPtr(pPoint + pIndex[j] * 3));
                        Gl.glVertex3dv(new IntPtr(pPoint + pIndex[j + 1] * 3));
                        Gl.glVertex3dv(new IntPtr(pPoint + pIndex[j + 2] * 3));
                    }

                    Gl.glEnd();
                }
            }

            // Lighting is switched off again so line drawing that follows is not shaded.
            Gl.glDisable(Gl.GL_LIGHTING);
        }

        /// <summary>
        /// Draws each polygon's outline as separate line segments. The modulo closes each loop, so
        /// a 4-point face pairs point 3 with point 0. Lighting is off while drawing and switched on
        /// again at the end.
        /// </summary>
        private void DrawCuboid3D(PolyProxy cuboid, Color c,float width)
        {
            if (cuboid == null)
            {
                return;
            }

            Gl.glDisable(Gl.GL_LIGHTING);

            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            
            Gl.glLineWidth(width);
            Gl.glBegin(Gl.GL_LINES);

            foreach (var p in cuboid.polygons)
            {
                for (int i = 0; i < p.points3.Count; i++)
                {
                    Point3 p1 = p.points3[i],
                           p2 = p.points3[(i + 1) % p.points3.Count];
                    Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                    Gl.glVertex3d(p2.pos.x, p2.pos.y, p2.pos.z);

                }
            }

            Gl.glEnd();
            Gl.glLineWidth(1f);
            Gl.glEnable(Gl.GL_LIGHTING);
        }

        /// <summary>
        /// Draws the box faces filled with alpha 60 of 255, about 24% opacity, then the outlines in
        /// gray 92. Depth test and culling are off for the faces, so every face is drawn and
        /// blended whatever its order or facing; both come back on for the outlines.
        /// </summary>
        private void DrawCuboid3D_Transparent(PolyProxy cuboid, Color c, float width)
        {
            if (cuboid == null)
            {
                return;
            }
            Gl.glShadeModel(Gl.GL_FLAT);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            //fill
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
           
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glDisable(Gl.GL_CULL_FACE);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            var trans_color = Color.FromArgb(60, c.R, c.G, c.B);
            Gl.glColor4ub(trans_color.R, trans_color.G, trans_color.B, trans_color.A);
            // Faces are emitted in reverse list order.
            for (int j = cuboid.polygons.Count - 1;j>=0; j--)
            {
                Gl.glBegin(Gl.GL_POLYGON);

                Polygon p = cuboid.polygons[j];
                foreach (Point3 p1 in p.points3)
                {
                    Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                }

                Gl.glEnd();
            }

            //line

            Gl.glEnable(Gl.GL_CULL_FACE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glColor3ub(92, 92, 92);
            Gl.glLineWidth(width);
            Gl.glBegin(Gl.GL_LINES);

            foreach (var p in cuboid.polygons)
            {
                for (int i = 0; i < p.points3.Count; i++)
                {
                    Point3 p1 = p.points3[i],
                           p2 = p.points3[(i + 1) % p.points3.Count];
                    Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                    Gl.glVertex3d(p2.pos.x, p2.pos.y, p2.pos.z);

                }
            }

            Gl.glEnd();
            Gl.glLineWidth(1f);

            // Leaves line smoothing and lighting off on exit, while InitOpenGL had enabled line
            // smoothing.
            Gl.glDisable(Gl.GL_LINE_SMOOTH);
        }
        #endregion
        #endregion

        /// <summary>
        /// Splits a mesh into connected pieces by breadth-first search over the vertex adjacency
        /// AdjVV; marker makes each vertex join exactly one piece. Faces come from AdjVF of the
        /// piece's vertices and are collected in a Set, because each face is reached once per
        /// corner. Two disjoint triangles with vertices 0–2 and 3–5 give two components of three
        /// vertices and one face each, numbered 0 and 1 in order of their lowest vertex.
        /// </summary>
        List<MeshComponent> DividMeshIntoCompnents(Mesh m)
        {
           
            List<MeshComponent> components = new List<MeshComponent>();

            int vCount = m.VertexCount;
            bool[] marker = new bool[vCount];
            double[] pos = m.VertexPos;
            for (int i = 0; i < vCount; i++)
            {
                if (!marker[i])
                {
                    marker[i] = true;

                    List<int> indices = new List<int>();
                    Queue<int> q = new Queue<int>();
                    q.Enqueue(i);
                    while (q.Count > 0)
                    {
                        int ti = q.Dequeue();
                        indices.Add(ti);
                        int[] adj = m.AdjVV[ti];
                        foreach (var j in adj)
                        {
                            if (!marker[j])
                            {
                                marker[j] = true;
                                q.Enqueue(j);
                            }
                        }
                    }
                    Set<int> faceIndices = new Set<int>();
                    foreach (var ti in indices)
                    {
                        foreach (var f in m.AdjVF[ti])
                        {
                            faceIndices.Add(f);
                        }
                    }
                    // Positions are copied in breadth-first order, three doubles per vertex, so
                    // the k-th triple of ps belongs to indices[k].
                    List<double> ps = new List<double>();
                    foreach (var ti in indices)
                    {
                        int temp = ti * 3;
                        ps.Add(pos[temp]);
                        ps.Add(pos[temp + 1]);
                        ps.Add(pos[temp + 2]);
                    }


                    MeshComponent mc = new MeshComponent(indices.ToArray(), ps.ToArray(), faceIndices.ToArray());

                    mc.CreateMesh(m);

                    mc.FindBoundingBox();

                    components.Add(mc);

                }
            }

            // Index and color are assigned after all pieces exist, in discovery order; UnpackData
            // later overwrites colorIdx with values from the data file.
            AssignMeshComponnetIndex(components);
            AssignMeshComponnetColor(components);
            foreach (var c in components)
            {
                c.InitComponentGroupIndices();
            }
            return components;
   
           
        }

        void AssignMeshComponnetIndex(List<MeshComponent> components)
        {
            int i = 0;
            foreach (var c in components)
            {
                c.componentIndex = i++;
            }
        }

        void AssignMeshComponnetColor(List<MeshComponent> components)
        {
            int i = 0;
            foreach (var c in components)
            {
                // Colors cycle through the table: with a table of N colors, component N wraps back
                // to color 0.
                c.colorIdx = i++ % HelperFunction.colorMall.Length;
            }
        }

        /// <summary>
        /// Classifies the axis between a node and its symmetry partner by the unit direction
        /// between them: an x component above 0.5 in size gives 1, otherwise y gives 2, otherwise
        /// 3. A partner offset of (1, 0.2, 0) normalizes to about (0.98, 0.2, 0) and gives 1.
        /// Reaching 3 means |z| is at least 0.71, since the components of a unit vector square to
        /// 1. node.symmetry must be set.
        /// </summary>
        int GetSymmetryIndex(ComponentGraphNode node)
        {
            Vector3d dir = (node.symmetry.pos - node.pos).Normalize();
            if (Math.Abs(dir.x) > 0.5)
            {
                return 1;
            }
            else if (Math.Abs(dir.y) > 0.5)
            {
                return 2;
            }
            else
            {
                return 3;
            }
        }

        void SimplifyGraphs(List<ComponentGraph> graphs)
        {
            foreach (var g in graphs)
            {
                SimplifyGraph(g);
            }

        }

        /// <summary>
        /// Rewrites g in place, and the order matters. Symmetric runs are grouped while the
        /// symmetry links still exist, CollapseSymmetry then consumes those links, and ReduceGraph
        /// works on the merged nodes. Functionalities and node indices are computed last so they
        /// describe the final node list.
        /// </summary>
        public void SimplifyGraph(ComponentGraph g)
        {

            // remove disconected nodes
            RemoveDisconnectedNodes(g);

            // group symmetry
            GroupSymmetry(g);

            // collapse symmetric nodes
            CollapseSymmetry(g);

            // merge symmetric isolated components
            MergeSymmetryIsolatedParts(g);

            // reduce the graph size
            ReduceGraph(g);

            // re-compute the affordance of each node
            RecomputeFunctionalities(g);

            // set index
            g.SetNodeIndex();

        }

        /// <summary>
        /// Drops nodes with no edges of any type. They are gathered first because RemoveNode edits
        /// g.nodes, which cannot change while it is being enumerated.
        /// </summary>
        void RemoveDisconnectedNodes(ComponentGraph g)
        {
            List<ComponentGraphNode> toRemove = new List<ComponentGraphNode>();
            foreach (var n in g.nodes)
            {
                if (n.edges.Count < 1)
                {
                    toRemove.Add(n);
                }
            }

            foreach (var n in toRemove)
            {
                RemoveNode(n, g);
            }
        }

        /// <summary>
        /// Phase one repeatedly finds a run of nodes connected by non-Contact edges that all have
        /// partners on the same symmetry axis. It merges the run into one node and the partners
        /// into another, then links the two results as partners. Phase two merges the sets of
        /// symmetry triplets that IsMergeable accepts. tag marks nodes already placed in a run and
        /// is cleared before and after.
        /// </summary>
        void GroupSymmetry(ComponentGraph g)
        {
            foreach (var n in g.nodes)
            {
                n.tag = false;
            }

            while (true)
            {
                // The two lists stay parallel: entry k of _symmNodesSet is the partner of entry k
                // of _symmNodesRef.
                List<ComponentGraphNode> _symmNodesRef = new List<ComponentGraphNode>();
                List<ComponentGraphNode> _symmNodesSet = new List<ComponentGraphNode>();
                foreach (var n in g.nodes)
                {
                    if (!n.tag && n.symmetry != null)
                    {
                        int srcDirIdx = GetSymmetryIndex(n);

                        Queue<ComponentGraphNode> queue = new Queue<ComponentGraphNode>();
                        queue.Enqueue(n);
                        _symmNodesRef.Add(n);
                        _symmNodesSet.Add(n.symmetry);

                        n.tag = true;
                        while (queue.Count > 0)
                        {
                            var cur = queue.Dequeue();
                            foreach (var edge in cur.edges)
                            {
                                if (edge.type != ComponentEdgeType.Contact)
                                {
                                    var nb = edge.start == cur ? edge.end : edge.start;
                
                                    // The mirror of any node in the run is excluded, so a run
                                    // never merges a node with its partner.
                                    if ((!nb.tag) && nb.symmetry != null && nb!=cur.symmetry&& !_symmNodesRef.Contains(nb.symmetry) && GetSymmetryIndex(nb) == srcDirIdx)
                                    {
                                        queue.Enqueue(nb);
                                        _symmNodesRef.Add(nb);
                                        _symmNodesSet.Add(nb.symmetry);

                                        nb.tag = true;
                                    }
                                    
                                }
                            }
                        }

                        // The scan stops at the first run of two or more nodes, which also stops
                        // enumerating g.nodes before MergeNodes edits it. Single-node runs are
                        // dropped but keep their tag, so they are not started again.
                        if (_symmNodesRef.Count > 1)
                        {
                            break;
                        }
                        else
                        {
                            _symmNodesRef.Clear();
                            _symmNodesSet.Clear();
                        }
                    }
                }


                // A full scan without a run of two ends phase one.
                if (_symmNodesRef.Count <= 1)
                    break;

                var n1 = MergeNodes(_symmNodesRef, g);
                var n2 = MergeNodes(_symmNodesSet, g);
                n1.symmetry = n2;
                n2.symmetry = n1;
            }

            foreach (var n in g.nodes)
            {
                n.tag = false;
            }

            g.GetSymmetryTriplets();
            int len = g.symmtryTriplets.Count;

            // func, ground, up, down
            List<List<SymmetryTriplet>> _triplets = new List<List<SymmetryTriplet>>();
            // Each triplet i collects every later triplet that IsMergeable accepts against it, and
            // only sets of two or more are kept, so a triplet can appear in more than one set.
            for (int i = 0; i < len - 1; i++)
            {
                var t1 = g.symmtryTriplets[i];
                var _mergeset = new List<SymmetryTriplet>();
                _mergeset.Add(t1);
                for (int j = i + 1; j < len; j++)
                {
                    var t2 = g.symmtryTriplets[j];
                    if (IsMergeable(t1, t2))
                    {
                        _mergeset.Add(t2);
                    }
                }
                if (_mergeset.Count > 1) _triplets.Add(_mergeset);
            }

            foreach (var _mergeset in _triplets)
            {
                var a1 = new List<ComponentGraphNode>();
                var a2 = new List<ComponentGraphNode>();
                foreach (var comb in _mergeset)
                {
                    // First members are merged with first members and second members with second
                    // members, so the two sides of the symmetry stay separate.
                    a1.Add(comb.nodes[0]);
                    a2.Add(comb.nodes[1]);
                }
                // MergeNodes returns null once any input has left g.nodes, for example when an
                // earlier set already merged it, and that null carries through the rest of the
                // list. Such a set only has its triplets removed.
                ComponentGraphNode r1 = MergeNodes(a1, g), r2 = MergeNodes(a2, g);
                foreach (var c in _mergeset)
                {
                    g.symmtryTriplets.Remove(c);
                }
                if (r1 != null && r2 != null)
                {
                    // The rebuilt triplet keeps the third node and the functionality of the set's
                    // first triplet.
                    ComponentGraphNode parent = _mergeset[0].nodes[2];
                    r1.symmetry = r2;
                    r2.symmetry = r1;
                    SymmetryTriplet c = new SymmetryTriplet(r1, r2, parent, _mergeset[0].functionality);
                    g.symmtryTriplets.Add(c);
                }

            }

            // Triplets and node symmetry functions are recomputed from the merged graph.
            g.GetSymmetryTriplets();
            g.FindNodeSymmfuncs();
        }

        /// <summary>
        /// Repeatedly takes the last node in g.nodes that has a partner and merges the pair into
        /// one node. If the merge returns null, both links are cleared so the pair cannot be picked
        /// again, which lets the loop end.
        /// </summary>
        void CollapseSymmetry(ComponentGraph g)
        {
            while (true)
            {
                ComponentGraphNode ns = null, nst = null;
                foreach (var n in g.nodes)
                {
                    if (n.symmetry != null)
                    {
                        ns = n;
                        nst = n.symmetry;
                    }
                }
                ComponentGraphNode r = null;
                if (ns == null || nst == null)
                    break; //没有对称性了
                r = MergeNodes(ns, nst, g);
                if (r == null)
                {
                    ns.symmetry = null;
                    nst.symmetry = null;
                }
            }
        }

        /// <summary>
        /// Merges a node into its only non-Contact neighbor when that neighbor is itself a merged
        /// node (kids set) and IsMergable accepts. A rejected node is tagged and skipped. The scan
        /// restarts after every merge because g.nodes has changed.
        /// </summary>
        void MergeSymmetryIsolatedParts(ComponentGraph g)
        {
            //合并“孤立子物体”【与对称点或其它子物体都不接触，会被wireframe绘制出来】
            //如果有几个对称点在中间，那么其两边的子部分有可能被单独merge了，出现孤立的子部分
            foreach (var n in g.nodes)
            {
                n.tag = false;
            }
            // Graphs with three nodes or fewer are left as they are.
            while (g.nodes.Count > 3)
            {
                ComponentGraphNode src = null, tar = null;
                foreach (var n in g.nodes)
                {
                    if (!n.tag)
                    {
                        List<ComponentGraphNode> neighbors = new List<ComponentGraphNode>();
                        foreach (var edge in n.edges)
                        {
                            if (edge.type != ComponentEdgeType.Contact)
                            {
                                var nb = edge.start == n ? edge.end : edge.start;
                                neighbors.Add(nb);
                            }
                        }

                        if (neighbors.Count == 1 && neighbors[0].kids != null)
                        {
                            src = n;
                            tar = neighbors[0];
                            break;
                        }
                    }
                }

                if (src == null || tar == null) break;//没有了

                if (IsMergable(src, tar))
                {
                    MergeNodes(src, tar, g);
                }
                else
                {
                    src.tag = true;
                }
            }

            foreach (var n in g.nodes)
            {
                n.tag = false;
            }
        }

        /// <summary>
        /// Removes the node with the smallest bounding-box volume, one at a time, until at most
        /// MAXGRAPHNODESIZE nodes remain; with 13 nodes and a limit of 10, three scans remove the
        /// three smallest. Each removal connects the removed node's neighbors with Contact edges.
        /// </summary>
        void ReduceGraph(ComponentGraph g)
        {
            if (g.nodes.Count < MAXGRAPHNODESIZE)
            {
                return;
            }

            var size = MAXGRAPHNODESIZE;
            while (g.nodes.Count > size)
            {
                //find the smallest
                Double min = Double.MaxValue;
                ComponentGraphNode smallest = null;
                foreach (var n in g.nodes)
                {
                    var s = n.boundingBox.GetVolume();
                    if (s < min)
                    {
                        smallest = n;
                        min = s;
                    }
                }

                // If no volume is below double.MaxValue, as when all are NaN, nothing can be
                // picked, and returning avoids an endless loop.
                if (smallest == null) return;

                RemoveNode(smallest, g);
            }

        }

        /// <summary>
        /// Each node's functionalities come from a one-node list, so they describe the node on its
        /// own.
        /// </summary>
        void RecomputeFunctionalities(ComponentGraph g)
        {
            List<ComponentGraphNode> nodes = new List<ComponentGraphNode>();
            foreach (var n in g.nodes)
            {
                nodes = new List<ComponentGraphNode>();
                nodes.Add(n);
                n.functionalities = ComponentGraph.GetFunctionalities(nodes);
            }
        }

        /// <summary>
        /// Folds the list left to right into one node. A single-element list returns that node
        /// untouched; an empty list throws at nodes[0].
        /// </summary>
        ComponentGraphNode MergeNodes(List<ComponentGraphNode> nodes, ComponentGraph g)
        {
            int count = nodes.Count;
            ComponentGraphNode src = nodes[0];
            for (int i = 1; i < count; i++)
            {
                var tar = nodes[i];
                src = MergeNodes(src, tar, g);
            }
            return src;
        }
        /// <summary>
        /// Replaces two nodes of g with a new combined node. Every edge end that pointed at either
        /// node is moved to the new node, so an edge between node1 and node2 ends up with both ends
        /// on the merged node, and edges that have become equal are removed. Returns null and
        /// changes nothing when either node is not in g.nodes.
        /// </summary>
        ComponentGraphNode MergeNodes(ComponentGraphNode node1, ComponentGraphNode node2, ComponentGraph g)
        {

            if (!g.nodes.Contains(node1) || !g.nodes.Contains(node2))
            {
                return null;
            }
            var mergedNode = new ComponentGraphNode(node1, node2);

            foreach (var e in node1.edges)
            {
                if (e.start == node1)
                {
                    e.start = mergedNode;
                }
                else
                {
                    e.end = mergedNode;
                }
            }
            foreach (var e in node2.edges)
            {
                if (e.start == node2)
                {
                    e.start = mergedNode;
                }
                else
                {
                    e.end = mergedNode;
                }
            }

            // The merged node is appended, so it is the last node when CollapseSymmetry scans
            // next.
            g.nodes.Remove(node1);
            g.nodes.Remove(node2);
            g.nodes.Add(mergedNode);
            // Only node1's symmetry functions are copied.
            mergedNode.symmfuncs.AddRange(node1.symmfuncs);

            // Rewiring can make two edges identical, as when A–X and B–X both become M–X. The
            // pairwise scan keeps the first of each group that Equals treats as equal and removes
            // the rest.
            int count = g.edges.Count;
            var toRemove = new List<ComponentGraphEdge>();
            for (int i = 0; i < count - 1; i++)
            {
                var e1 = g.edges[i];
                if (!toRemove.Contains(e1))
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        var e2 = g.edges[j];
                        if (!toRemove.Contains(e2))
                        {
                            if (e1.Equals(e2))
                            {
                                toRemove.Add(e2);
                            }
                        }
                    }
                }

            }

            foreach (var e in toRemove)
            {
                g.edges.Remove(e);
            }

            // Adjacency is rebuilt only after the edge list is final.
            g.BuildAdjacency();

            // The merged node takes node2's color, which is then pushed to its cuboid components.
            mergedNode.color = node2.color;
            mergedNode.colorIndex = node2.colorIndex;
            mergedNode.AssignCuboidComponentsColor();

            return mergedNode;
        }

        /// <summary>
        /// Deletes node and its edges, then links every pair of its former non-Contact neighbors
        /// with a new Contact edge, so paths through it are kept: neighbors A, B and C get A–B, A–C
        /// and B–C unless g.edges already contains an equal edge. Each neighbor's own list keeps
        /// only its non-Contact edges that avoid node, so its earlier Contact edges leave that
        /// list. The removed node is recolored with DEFAULTCOLORINDEX.
        /// </summary>
        void RemoveNode(ComponentGraphNode node, ComponentGraph g)
        {
            if (!g.nodes.Contains(node))
                return;

            List<ComponentGraphNode> neighbors = new List<ComponentGraphNode>();
            foreach (var edge in node.edges)
            {
                if (edge.type != ComponentEdgeType.Contact)
                {
                    var nb = edge.start == node ? edge.end : edge.start;
                    neighbors.Add(nb);
                }
            }

            g.nodes.Remove(node);
            foreach (var edge in node.edges)
            {
                g.edges.Remove(edge);
            }

            foreach (var n in neighbors)
            {
                var newEdges = new List<ComponentGraphEdge>();
                foreach (var e in n.edges)
                {
                    if (e.type != ComponentEdgeType.Contact && e.start != node && e.end != node)
                    {
                        newEdges.Add(e);
                    }
                }
                n.edges = newEdges;
            }

            for (int i = 0, ie = neighbors.Count; i < ie - 1; i++)
            {
                var a = neighbors[i];
                for (int j = i + 1; j < ie; j++)
                {
                    var b = neighbors[j];
                    var edge = new ComponentGraphEdge(a, b, false);
                    edge.type = ComponentEdgeType.Contact;
                    if (!g.edges.Contains(edge))
                    {
                        g.edges.Add(edge);
                        a.edges.Add(edge);
                        b.edges.Add(edge);
                    }
                }
            }
            node.color = HelperFunction.colorMall[DEFAULTCOLORINDEX];
            node.colorIndex = DEFAULTCOLORINDEX;
            node.AssignCuboidComponentsColor();
            return;
        }


        /// <summary>
        /// Accepts when tar's box fills more than 95% of the box around both: volumes 0.96 and 1.0
        /// merge, while 0.90 and 1.0 do not.
        /// </summary>
        bool IsMergable(ComponentGraphNode src, ComponentGraphNode tar)
        {
            List<PolyProxy> boxes = new List<PolyProxy>();
            boxes.Add(src.boundingBox);
            boxes.Add(tar.boundingBox);

            PolyProxy p = HelperFunction.FindBoundingBox(boxes);

            double tv = tar.boundingBox.GetVolume();
            double pv = p.GetVolume();

            if (tv / pv > 0.95)
                return true;

            return false;

        }


        /// <summary>
        /// Two triplets merge only when their functionality, third node, ground-touching flag and
        /// up-triangle flag all match, and their first nodes lie on the same symmetry axis. Their
        /// surface areas must also be close, with |s - s2| / (s + s2) no more than 0.5: areas 3 and
        /// 1 pass at exactly 0.5, while 4 and 1 fail at 0.6. The 1e-6 keeps two zero areas from
        /// dividing by zero.
        /// </summary>
        bool IsMergeable(SymmetryTriplet t1, SymmetryTriplet t2)
        {
            bool ret = t1.functionality == t2.functionality
                && t1.nodes[2] == t2.nodes[2] 
                && t1.isgroundtouching == t2.isgroundtouching
                && t1.isuptriangle == t2.isuptriangle;
            if (!ret)
            {
                return false;
            }

            var n11 = t1.nodes[0];
            var n21 = t2.nodes[0];

            if (GetSymmetryIndex(n11) != GetSymmetryIndex(n21))
            {
                return false;
            }

            double s = n11.meshSurfaceArea;
            double s2 = n21.meshSurfaceArea;

            double ratio = Math.Abs(s - s2) / Math.Abs(s + s2 + 1e-6);
            if (ratio > 0.5)
                return false;

            return true;

        }

        /// <summary>
        /// Compares the color of each PA's first node, in order. The number of distinct colors the
        /// two sequences share must equal spa1.parrs.Count, so spa1's colors must all differ and
        /// all occur in spa2, which also makes seq2 at least as long as seq1 for the positional
        /// check. [3, 5] against [3, 5] passes, against [5, 3] it fails on order, and [3, 3]
        /// against [3, 3] fails because only one distinct color is shared.
        /// </summary>
        bool IsComparable(SPA spa1, SPA spa2)
        {
            List<int> seq1 = new List<int>();
            List<int> seq2 = new List<int>();
            foreach (PA p1 in spa1.parrs)
            {
                seq1.Add(p1.nodes[0].colorIndex);
            }
            foreach (PA p2 in spa2.parrs)
            {
                seq2.Add(p2.nodes[0].colorIndex);
            }

            int c = seq1.Intersect(seq2).Count();
            if (c != spa1.parrs.Count)
            {
                return false;
            }

            int n = seq1.Count;
            for (int i = 0; i < n; i++)
            {
                if (seq1[i] != seq2[i])
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// True when any non-Contact edge joins a node of pa1 to a node of pa2; Contact edges never
        /// count.
        /// </summary>
        bool IsConnected(PA pa1, PA pa2)
        {
            foreach (ComponentGraphNode node in pa1.nodes)
            {
                foreach (var edge in node.edges)
                {
                    if (edge.type != ComponentEdgeType.Contact)
                    {
                        var nb = edge.start == node ? edge.end : edge.start;
                        if (pa2.nodes.Contains(nb))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as the PA overload, on plain node lists.
        /// </summary>
        bool IsConnected(List<ComponentGraphNode> nodes1, List<ComponentGraphNode> nodes2)
        {
            foreach (ComponentGraphNode node in nodes1)
            {
                foreach (var edge in node.edges)
                {
                    if (edge.type != ComponentEdgeType.Contact)
                    {
                        var nb = edge.start == node ? edge.end : edge.start;
                        if (nodes2.Contains(nb))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only functionalities present on exactly one side are checked, and among them only
        /// ground_touching matters. {ground_touching, X} against {X} is incompatible;
        /// {ground_touching} against {ground_touching} and {A} against {B} are compatible.
        /// </summary>
        bool IsFunctionalCompatible(List<Functionality> funcs1, List<Functionality> funcs2)
        {
            var same = funcs1.Intersect(funcs2);
            var all = new List<Functionality>();
            all.AddRange(funcs1); 
            all.AddRange(funcs2);
            foreach (var f in same)
            {
                all.RemoveAll(func => func == f);
            }
            if (all.Contains(Functionality.ground_touching))
            {
                return false;
            }
            return true;
        }

        int[] DefaultCorrespondence(int K)
        {
            int[] corr = new int[K];
            for (int i = 0; i < K; i++)
            {
                corr[i] = i;
            }
            return corr;
        }

        /// <summary>
        /// Builds the inverse permutation with a linear search per value, so [2, 0, 1] maps to [1,
        /// 2, 0]. A value missing from corr leaves its slot at 0.
        /// </summary>
        int[] InverseCorrespodence(int[] corr)
        {
            int k = corr.Length;
            int[] inv_k = new int[k];
            for (int i = 0; i < k; i++)
            {
                for (int j = 0; j < k; j++)
                {
                    if (corr[j] == i)
                    {
                        inv_k[i] = j;
                        break;
                    }
                }
            }
            return inv_k;
        }

        /// <summary>
        /// Goes through AssignColor2Node, so merged nodes also recolor their leaves, and leaf nodes
        /// get tag set to true.
        /// </summary>
        void ResetAllNodeColors(List<ComponentGraph> graphs)
        {
            foreach (var g in graphs)
            {
                foreach (var n in g.nodes)
                {
                    AssignColor2Node(n, DEFAULTCOLORINDEX);
                }
            }
        }

        #region UI_REFRESH
        /// <summary>
        /// Thumbnail views kept across loads; new ones are created only when a load has more graphs
        /// than any earlier one.
        /// </summary>
        List<NailView> subviews = new List<NailView>();
        /// <summary>
        /// Clears the main form's flow layout and adds one thumbnail per graph in graph order,
        /// reusing views from subviews. Views beyond the graph count are not added to the layout
        /// but stay in the list, so RefreshSubViews still refreshes them.
        /// </summary>
        void SetSubViews(List<ComponentGraph> graphs)
        {
            if (subviews == null)
            {
                subviews = new List<NailView>();
            }
            FormMain f = Program.GetFormMain();
            f.ClearFLowLayoutViews();

            int gindex = 0;
            foreach (var g in graphs)
            {
                NailView tar = null;

                if (gindex < subviews.Count)
                {
                    tar = subviews[gindex];
                }
                else
                {
                    tar = new NailView();
                    subviews.Add(tar);
                }

                if (tar != null)
                {
                    tar.graph = g;
                    // finalConsistentArrangements has one entry per graph, in the same order as
                    // the graphs, or is null when no arrangement was found.
                    tar.finalArrangement = finalConsistentArrangements != null ? finalConsistentArrangements[gindex] : null;
                    tar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                    f.AddMeshView2FlowLayout(tar);
                }
                gindex++;
            }
            f.SetNViewLayout(graphs.Count);

        }

        public void RefreshSubViews()
        {
            foreach (var v in subviews)
            {
                v.Refresh();
            }
        }


        #endregion

        #region UNSUPERVISED_DISCOVERY

        /// <summary>
        /// Nothing here assigns it, so it stays false and MatchSPAs stops after the first
        /// compatible permutation in its list.
        /// </summary>
        bool useBestCorrespondence;

        #region PATTERN_PRIOR

        /// <summary>
        /// Colors a graph by comparing it with the colored results of the last ExtractPattern run,
        /// so that run must come first. Processed SPAs whose PAs are each uniformly colored form
        /// the reference set. Every SPA of graph is matched against them, the Gaussian of each
        /// distance becomes votes for node colors, and each node keeps its top few colors plus the
        /// default. Every combination of those choices is tried, and the one whose colored PA
        /// scores lowest against finalPAs is written to the nodes.
        /// </summary>
        void FindPattern(ComponentGraph graph)
        {
            if (currGraphs2Process==null || finalPAs==null)
            {
                Program.OutputText("run the algorithm on some data first ",true);
                return;
            }

            Program.OutputText(@"supervised learning -> graph: "+graph.objfilename,true);

            // Arrangements are built on demand when graph has not been processed before.
            if(graph.allPartArrangements==null)
                graph.GetAllPartArrangements();


            if (graph.allPairArrangements == null)
                graph.GetAllPairwiseArrangements();

            List<SPA> goodSPAs = new List<SPA>();
            foreach (ComponentGraph g in currGraphs2Process)
            {
                foreach (SPA spa in g.allPairArrangements)
                {
                    // An SPA qualifies when no PA uses the default color, every node of a PA
                    // shares the first node's color, and neighboring PAs in parrs differ in color.
                    bool flag = true;
                    int lastColor = -1;
                    foreach (PA p in spa.parrs)
                    {
                        int colorIndex = p.nodes[0].colorIndex;
                        if (colorIndex == DEFAULTCOLORINDEX || colorIndex==lastColor)
                        {
                            flag = false;
                            break;
                        }
                        foreach (ComponentGraphNode n in p.nodes)
                        {
                            if (n.colorIndex != colorIndex)
                            {
                                flag = false;
                                break;
                            }
                        }
                        lastColor = colorIndex;
                        if (!flag) break;
                    }
                    if (flag)
                    {
                        goodSPAs.Add(spa);
                    }
                }
            }

            // Indices are reset to list positions so they can address matSPADist and the prior
            // matrix. goodSPAs come from the processed graphs, so this overwrites the global
            // indices ExtractPattern gave those SPAs.
            NumberElement(graph.allPairArrangements);
            NumberElement(goodSPAs);
            NumberElement(graph.nodes);

            // Rows are graph's SPAs; columns are the reference SPAs.
            double[,] matSPADist = new double[graph.allPairArrangements.Count, goodSPAs.Count];

            bool userFuncFilter = true;
            foreach (SPA spa in graph.allPairArrangements)
            {
                foreach (SPA gspa in goodSPAs)
                {
                    int[] correspondence;

                    // Functionally incompatible pairs return double.MaxValue, whose Gaussian below
                    // is 0, so they add no votes; the returned correspondence is not used.
                    double d = MatchSPAs(spa, gspa, userFuncFilter, out correspondence);
                    matSPADist[spa.index, gspa.index] = d;
                }
            }

            //compute node-to-color distribution - prior
            double[,] nodeColorPriorDist = new double[graph.nodes.Count, numFinalColors];

            // Each pair votes with weight exp(-d²/0.02) for the i-th PA of graph's SPA to take the
            // color of the i-th reference PA, split evenly over that PA's nodes. d = 0.1 gives
            // about 0.61, so each node of a 3-node PA gains about 0.2.
            foreach (SPA spa in graph.allPairArrangements)
            {
                foreach (SPA gspa in goodSPAs)
                {
                    var d = matSPADist[spa.index, gspa.index];
                    var conv = GetConvolveScore(d);
                    for (int i = 0, ie = spa.parrs.Count; i < ie; i++)
                    {
                        PA pa = spa.parrs[i];
                        // PAs are paired by position, and colidx must be below numFinalColors.
                        var colidx = gspa.parrs[i].nodes[0].colorIndex;
                        foreach (ComponentGraphNode cn in pa.nodes)
                        {
                            nodeColorPriorDist[cn.index, colidx] += conv / pa.nodes.Count;
                        }
                    }
                }
            }

            HelperFunction.NormalizeData(nodeColorPriorDist);
            double[,] nodelikelyhood = new double[graph.nodes.Count, numFinalColors + 1];
            for (int i = 0; i < graph.nodes.Count; i++)
            {
                for (int j = 0; j < numFinalColors; j++)
                {
                    nodelikelyhood[i, j + 1] = nodeColorPriorDist[i, j];
                }
            }
            //calc posterial
            //multiple runs
            {
                int n = graph.nodes.Count;
                int L = numFinalColors;
                List<int>[] csSampled = new List<int>[n];

                // Each node's candidates are the default color followed by up to nsample colors
                // with a positive prior, taken from the end of the sorted list; a node with five
                // positive priors gets four candidates.
                int nsample = 3;
                for (int i = 0; i < n; i++)
                {
                    csSampled[i] = new List<int>();
                    csSampled[i].Add(DEFAULTCOLORINDEX);
                    List<IndexValuePair> vs = new List<IndexValuePair>();
                    for (int j = 0; j < L; j++)
                    {
                        double val = nodeColorPriorDist[i, j];
                        if (val > 0) vs.Add(new IndexValuePair(j, val));
                    }
                    vs.Sort();
                    for (int k = 0, ke = Math.Min(vs.Count, nsample); k < ke; k++)
                    {
                        csSampled[i].Add(vs[vs.Count - 1 - k].index);
                    }
                }


                // counts never drop below 1, because the default color is always a candidate. The
                // number of combinations is the product of counts: six nodes with four candidates
                // each give 4^6 = 4096 colorings to test.
                int[] counts = new int[n];
                for (int i = 0; i < n; i++)
                {
                    counts[i] = csSampled[i].Count;
                    if (counts[i] == 0) counts[i] = 1;
                }
                int[] row = new int[n];
                int rowindex = 0;
                List<int[]> permutations = new List<int[]>();
                // Each row pm picks, for node i, the candidate at position pm[i] in csSampled[i].
                HelperFunction.perms(row, counts, n, rowindex, permutations);

                // From here on, matSPADist holds similarities rather than distances, which is what
                // ComputeColoredPADistance is given below.
                Convert2SimilarityMat(matSPADist, Sigma2);
                double matdistmin = double.MaxValue;
                List<ComponentGraphNode> bestnodelist = null;
                List<int> colorIds = null;
                foreach (int[] pm in permutations)
                {
                    // Node colorIndex is the working state for each candidate, so it is reset to
                    // the default before the chosen colors are written.
                    foreach (var node in graph.nodes)
                    {
                        node.colorIndex = DEFAULTCOLORINDEX;
                    }
                    //adjacency
                    List<ComponentGraphNode>[] clusterNodes = new List<ComponentGraphNode>[numFinalColors];
                    for (int i = 0; i < numFinalColors; i++)
                    {
                        clusterNodes[i] = new List<ComponentGraphNode>();
                    }
                    List<ComponentGraphNode> allNodes = new List<ComponentGraphNode>();
                    List<int> clusterIds = new List<int>();

                    for (int i = 0; i < pm.Length; i++)
                    {
                        int colorIndex = csSampled[i][pm[i]];
                        if (csSampled[i].Count != 0 
                            && colorIndex != DEFAULTCOLORINDEX)
                        {
                            // colorIndex indexes clusterNodes, so it must be below numFinalColors.
                            clusterNodes[colorIndex].Add(graph.nodes[i]);
                            allNodes.Add(graph.nodes[i]);
                            graph.nodes[i].colorIndex = colorIndex;
                            clusterIds.Add(colorIndex);
                        }
                    }

                    // A candidate survives only if each color's nodes form a connected set, all
                    // colored nodes together are connected, and at least two nodes are colored.
                    bool check = true;
                    foreach (var cluster in clusterNodes)
                    {
                        if (!ComponentGraph.IsAConnectedComponent(cluster))
                        {
                            check = false;
                            break;
                        }
                    }
                    if (check && ComponentGraph.IsAConnectedComponent(allNodes) && allNodes.Count>=2)
                    {
                        // A candidate's score is its lowest ComputeColoredPADistance over
                        // finalPAs, and the lowest score over all candidates wins. That function
                        // returns 100 when nothing matches and exp(-sum²/2) otherwise, so a larger
                        // matched similarity sum lowers the score.
                        var pr = new PA(graph, allNodes);
                        double minscore = Double.MaxValue;
                        foreach (var fpa in finalPAs)
                        {
                            var s = ComputeColoredPADistance(pr, fpa, matSPADist, numFinalColors);
                            if (minscore > s)
                            {
                                minscore = s;
                            }
                        }
                        if (minscore < matdistmin)
                        {
                            matdistmin = minscore;
                            colorIds = clusterIds;
                            bestnodelist = allNodes;
                        }
                    }

                }

                // If no candidate passed, the nodes keep the colors written for the last
                // combination tried.
                if (bestnodelist != null)
                {
                    Program.OutputText("minscore = " + matdistmin, true);
                    foreach (var node in graph.nodes)
                    {
                        node.colorIndex = DEFAULTCOLORINDEX;
                    }

                    int nodeidx = 0;
                    foreach (var node in bestnodelist)
                    {
                        // colorIds and bestnodelist were filled together, so position nodeidx in
                        // one matches the same position in the other.
                        AssignColor2Node(node, colorIds[nodeidx]);
                        nodeidx++;
                    }
                }
                Program.OutputText("done ", true);
            }

        }


        /// <summary>
        /// Spreads val from a PA pair down to node pairs in nodelikelyhood. When either side is a
        /// single node, val is split over the other side's nodes by ComputeVolumeRatios. Otherwise
        /// the kid SPA pair with the smallest positive distance is chosen and val is split evenly
        /// over its PA pairs, recursively: 0.9 over kid SPAs of three PAs gives 0.3 per pair. With
        /// no positive-distance kid pair, the value is dropped.
        /// </summary>
        void DistributeScore(PA pa1, PA pa2, double val, double[,] nodelikelyhood, double[,] matSPADist)
        {
            //bakcoff to default distribution
            if (pa1.nodes.Count == 1 || pa2.nodes.Count == 1)
            {
                var p = pa2;
                int n = pa1.nodes[0].index;
                // Rows always index nodes from pa1's side, so flip swaps the indices when the
                // single node is in pa2. When both sides are single nodes, the pa2 branch wins and
                // the ratio is 1.
                bool flip = false;
                if (pa2.nodes.Count == 1)
                {
                    p = pa1;
                    n = pa2.nodes[0].index;
                    flip = true;
                }

                double[] ratios = ComputeVolumeRatios(p);
                int ratioCount = 0;
                foreach (ComponentGraphNode node in p.nodes)
                {
                    var rv = val * ratios[ratioCount++];
                    if (!flip)
                    {
                        nodelikelyhood[n, node.index] += rv;
                    }
                    else
                    {
                        nodelikelyhood[node.index, n] += rv;
                    }
                }
                return;
            }

            double minscore = double.MaxValue;
            SPA sr = null, st = null;
            foreach (SPA spa1 in pa1.kidSPAs)
            {
                foreach (SPA spa2 in pa2.kidSPAs)
                {
                    double d = matSPADist[spa1.index, spa2.index];
                    if (minscore > d && d > 0)
                    {
                        sr = spa1;
                        st = spa2;
                        minscore = d;
                    }
                }
            }
            //note: there is no compatible part pairs after user filter
            if (sr != null && st != null)
            {
                for (int i = 0, ie = sr.parrs.Count; i < ie; i++)
                {
                    DistributeScore(sr.parrs[i], st.parrs[i], val / ie, nodelikelyhood, matSPADist);
                }
            }
        }

        /// <summary>
        /// Same descent as DistributeScore, but the result goes into node-by-color entries. A
        /// single node in pa1 receives the full val under the color of each node of pa2. A single
        /// node in pa2 gives each node of pa1 its volume share of val under pa2's color.
        /// </summary>
        void DistributeColorScore(PA pa1, PA pa2, double val, double[,] colorlikelyhood, double[,] matSPADist, int colIndex)
        {
            //bakcoff to default distribution
            if (pa1.nodes.Count == 1 || pa2.nodes.Count == 1)
            {
                if (pa1.nodes.Count == 1)
                {
                    var rv = ComputeVolumeRatios(pa2);
                    int i = 0;
                    foreach (ComponentGraphNode node in pa2.nodes)
                    {
                        var r = rv[i++];
                        colorlikelyhood[pa1.nodes[0].index, node.colorIndex] += val;
                    }
                }
                else
                {
                    var rv = ComputeVolumeRatios(pa1);
                    int i = 0;
                    int colindex = pa2.nodes[0].colorIndex;
                    foreach (ComponentGraphNode node in pa1.nodes)
                    {
                        var r = val * rv[i++];
                        colorlikelyhood[node.index, colindex] += r;
                    }
                }

                return;
            }

            double minscore = double.MaxValue;
            SPA sr = null, st = null;
            foreach (SPA spa1 in pa1.kidSPAs)
            {
                foreach (SPA spa2 in pa2.kidSPAs)
                {
                    double d = matSPADist[spa1.index, spa2.index];
                    if (minscore > d && d > 0)
                    {
                        sr = spa1;
                        st = spa2;
                        minscore = d;
                    }
                }
            }
            //note: there is no compatible part pairs after user filter
            if (sr != null && st != null)
            {
                for (int i = 0, ie = sr.parrs.Count; i < ie; i++)
                {
                    DistributeColorScore(sr.parrs[i], st.parrs[i], val / ie, colorlikelyhood, matSPADist, colIndex);
                }
            }
        }

        /// <summary>
        /// Sets each index to its list position, and the two overloads below do the same for PAs
        /// and nodes; a matrix built with the previous numbering no longer lines up after a call.
        /// </summary>
        void NumberElement(List<SPA> spas)
        {
            int i = 0;
            foreach (var n in spas)
            {
                n.index = i++;
            }
        }
        void NumberElement(List<PA> pas)
        {
            int i = 0;
            foreach (var n in pas)
            {
                n.index = i++;
            }
        }

        void NumberElement(List<ComponentGraphNode> nodes)
        {
            int i = 0;
            foreach (var n in nodes)
            {
                n.index = i++;
            }
        }

        /// <summary>
        /// Covert the distance matrix to the similarity matrix
        /// </summary>
        /// <param name="distanceMat"></param>
        void Convert2SimilarityMat(double [,]distanceMat, double sigma2)
        {
            // Works in place: the matrix is normalized first, then each entry s becomes
            // exp(-s²/(2·sigma2)). With sigma2 = 0.01, s = 0.1 gives about 0.61 and s = 0 gives 1,
            // so unset zero entries become the highest similarity unless the caller resets them.
            HelperFunction.NormalizeData(distanceMat);

            int rows = distanceMat.GetLength(0), cols = distanceMat.GetLength(1);

            //Convert to similarity matrix using convolution

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    //distance near 0 -> similarity near 1
                    //distance -> near 1-> 0.
                    double s = distanceMat[i, j];
                    distanceMat[i, j] = Math.Exp(-s * s / sigma2 / 2);
                }
            }
        }

        /// <summary>
        /// Covert the distance matrix to the similarity matrix
        /// </summary>
        /// <param name="distanceMat"></param>
        void Convert2SimilarityMat(double[,] distanceMat)
        {
            // Linear variant of the conversion: after normalization, an entry of 0.25 becomes
            // 0.75.
            HelperFunction.NormalizeData(distanceMat);

            int rows = distanceMat.GetLength(0), cols = distanceMat.GetLength(1);

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    //distance near 0 -> similarity near 1
                    //distance -> near 1-> 0.
                    double s = distanceMat[i, j];
                    distanceMat[i, j] = 1-s;
                }
            }
        }

        /// <summary>
        /// Per element, computes 1 - |a - b| / (|a| + |b|), then the root mean square of those
        /// values. [1, 1] against [1, 3] gives about 1 and 0.5, so the result is sqrt(1.25 / 2) ≈
        /// 0.79. distri2 must be at least as long as distri1.
        /// </summary>
        double ComputeSimilarity(double[] distri1, double[] distri2)
        {
            int n = distri1.Length;
            double ret = 0;
            for (int i = 0; i < n; i++)
            {
                double sim = 1 - Math.Abs(distri1[i]-distri2[i]) / 
                    (Math.Abs(distri1[i]) + Math.Abs(distri2[i]) + 1e-6);
                ret += sim * sim;
            }

            return Math.Sqrt(ret/n);

        }
        /// <summary>
        /// Euclidean distance over distri1's length: [0, 0] against [3, 4] gives 5.
        /// </summary>
        double ComputeDistance(double[] distri1, double[] distri2)
        {
            int n = distri1.Length;
            double ret = 0;
            for (int i = 0; i < n; i++)
            {
                double delta = Math.Abs(distri1[i] - distri2[i]);
                ret += delta * delta; 

            }

            return Math.Sqrt(ret );

        }

        /// <summary>
        /// For each node of p, averages its similarity to the same-colored nodes of q, sums those
        /// averages and returns the reciprocal, so higher similarity gives a smaller distance: a
        /// sum of 2 gives 0.5. A sum near 0, including when no colors match, returns 100.
        /// </summary>
        double ComputePADistance(PA p, PA q, double[,] matNodeSimilarity)
        {
            double minscore = 100;
            double simsum = 0;
            foreach (ComponentGraphNode n1 in p.nodes)
            {
                double min = 0;
                int matches = 0;
                foreach (ComponentGraphNode n2 in q.nodes)
                {
                    if (n2.colorIndex == n1.colorIndex)
                    {
                        min += matNodeSimilarity[n1.index, n2.index];
                        matches++;
                    }

                }
                if (matches > 0)
                {
                    simsum += min / matches;
                }
            }

            if (Math.Abs(simsum) < 0.00001)
                return minscore;

            simsum = 1 / (simsum + 1e-8);
            return simsum;
        }

        /// <summary>
        /// Compares the colored SPAs of both host graphs. For every comparable pair it adds the
        /// similarity at their indices plus a size term of 1e-5 per node, then returns
        /// exp(-sum²/2): one pair with similarity 0.8 and four nodes gives exp(-0.32) ≈ 0.73, and a
        /// larger sum gives a smaller value. When either side has no colored SPAs or the sum is
        /// near 0, it returns 100. The SPA indices must match the rows and columns of
        /// matSPASimilarity.
        /// </summary>
        double ComputeColoredPADistance(PA p, PA q, double[,] matSPASimilarity, int numcolors)
        {
            double minscore = 100;
            double epsilon = 0.00001;

            var pa_spas = p.hostgraph.GetColoredSPAs(p, numcolors);
            var qa_spas = q.hostgraph.GetColoredSPAs(q, numcolors);

            if (pa_spas == null || qa_spas == null)
            {
                return minscore;
            }
            double matsum = 0;
            foreach (SPA pa in pa_spas)
            {
           
                double sum1 = 0;
                int matches = 0;
                foreach (SPA qa in qa_spas)
                {
                    //only consider the consistent matche
                    if (IsComparable(pa, qa))
                    {
                        int weightpq = pa.nodes.Count + qa.nodes.Count;
                        sum1 += matSPASimilarity[pa.index, qa.index] + weightpq * epsilon;
                        matches++;
                    }

                }
                if (matches > 0)
                {
                    matsum += sum1;
                }
            }

            if (Math.Abs(matsum) < 0.00001)
                return minscore;

            matsum = Math.Exp(-matsum * matsum / 2 );
            return matsum;
        }

        /// <summary>
        /// Groups both PAs' non-default nodes by color. For each color present in both, every node
        /// on each side contributes its best similarity to the other side, the contributions are
        /// averaged, and the averages are summed across colors; the result is 1 / sum, or 100 when
        /// the sum is near 0. With P = {a}, Q = {b, c}, a–b at 0.9 and a–c at 0.4, the
        /// contributions are 0.9, 0.9 and 0.4, averaging 0.73, so a single such color gives about
        /// 1.36. Non-default colorIndex values must be below kcluster.
        /// </summary>
        double ComputePADistance(PA p, PA q, double[,] matNodeSimilarity, int kcluster)
        {
            double minscore = 100;
            List<ComponentGraphNode>[] nodeClustersP = new List<ComponentGraphNode>[kcluster];
            List<ComponentGraphNode>[] nodeClustersQ = new List<ComponentGraphNode>[kcluster];
            for (int i = 0; i < kcluster; i++)
            {
                nodeClustersP[i] = new List<ComponentGraphNode>();
                nodeClustersQ[i] = new List<ComponentGraphNode>();
            }

            foreach (ComponentGraphNode n in p.nodes)
            {
                if (n.colorIndex != DEFAULTCOLORINDEX)
                    nodeClustersP[n.colorIndex].Add(n);
            }

            foreach (ComponentGraphNode n in q.nodes)
            {
                if (n.colorIndex != DEFAULTCOLORINDEX)
                    nodeClustersQ[n.colorIndex].Add(n);
            }

            //sum each cluster
            double finalScore = 0;

            for (int i = 0; i < kcluster; i++)
            {
                if (nodeClustersP[i].Count != 0 && nodeClustersQ[i].Count != 0)
                {
                    double curClusterScore = 0;
                    int count = 0;
                    foreach (ComponentGraphNode n1 in nodeClustersP[i])
                    {
                        double curMaxScore = double.MinValue;
                        foreach (ComponentGraphNode n2 in nodeClustersQ[i])
                        {
                            //note: using similarity rather than distance here
                            double match = matNodeSimilarity[n1.index, n2.index];
                            if (match > curMaxScore)
                            {
                                curMaxScore = match;
                            }
                        }
                        curClusterScore += curMaxScore;
                        count++;
                    }

                    //final check
                    foreach (ComponentGraphNode n2 in nodeClustersQ[i])
                    {
                        double curMaxScore = double.MinValue;
                        foreach (ComponentGraphNode n1 in nodeClustersP[i])
                        {
                            double match = matNodeSimilarity[n1.index, n2.index];
                            if (match > curMaxScore)
                            {
                                curMaxScore = match;
                            }
                        }
                        curClusterScore += curMaxScore;
                        count++;
                    }

                    if (count == 0)
                        throw new System.Exception();

                    curClusterScore /= count;
                    finalScore += curClusterScore;
                }

            }


            if (Math.Abs(finalScore) < 0.00001)
                return minscore;

            finalScore = 1 / (finalScore + 1e-8);
            return finalScore;
        }

        /// <summary>
        /// distance matrix (V x V) -> similarity matrix
        /// </summary>
        /// <param name="matDist"></param>
        void ConvertDistanceMat2Similarity(double[,] matDist)
        {
            // Normalizes in place, then applies GetConvolveScore, the same Gaussian as a sigma2 of
            // 0.01.
            HelperFunction.NormalizeData(matDist);

            int rows = matDist.GetLength(0), cols = matDist.GetLength(1);

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    double s = matDist[i, j];
                    matDist[i, j] = GetConvolveScore(s);
                }
            }
        }

        #endregion

        #region CONSISTENCY_EXPLORATION

        /// <summary>
        /// Finds colors that recur across all graphs. Distances between SPAs of different graphs go
        /// into M1 and are pushed down to PA pairs in M2 and to node pairs in M3. Strongly linked
        /// nodes are written out as a weighted graph and clustered by an external program for each
        /// K from 2 to the largest node count minus one. Each clustering is scored by
        /// MRFExtractConsistentPA, and the lowest cost sets numFinalColors, the node colors and
        /// cluster ids, finalPAs and finalConsistentArrangements. Returns that cost.
        /// </summary>
        double ExtractPattern(List<ComponentGraph> graphs)
        {
            M2 = M3 = M1 = null;//release memory

            //obtain full part configuration
            int counter = 0;
            foreach (ComponentGraph g in graphs)
            {
                g.processingIndex = counter++;
            }

            // PAs get one index across all graphs in list order, so each index equals the PA's
            // position in allPartArrangements: a first graph with five PAs gets 0–4, and the next
            // graph starts at 5. SPAs and nodes below are numbered the same way.
            List<PA> allPartArrangements = new List<PA>();
            int paIndex = 0;
            foreach (ComponentGraph g in graphs)
            {
                if (g.allPartArrangements == null)
                    g.GetAllPartArrangements();

                allPartArrangements.AddRange(g.allPartArrangements);
                foreach (PA pa in g.allPartArrangements)
                {
                    pa.index = paIndex++;
                }
            }

            //step - 2 : find equivalence classes
            //list spairwise arrangement with their bigram combinatorial descriptor
            List<SPA> allPairwiseArrangements = new List<SPA>();

            int spaIndex = 0;
            foreach (ComponentGraph g in graphs)
            {
                if (g.allPairArrangements == null)
                    g.GetAllPairwiseArrangements();

                allPairwiseArrangements.AddRange(g.allPairArrangements);
                foreach (SPA spa in g.allPairArrangements)
                {
                    spa.index = spaIndex++;
                }
            }


            //before matching, we need to clear the color information
            foreach (ComponentGraph g in graphs)
            {
                g.ResetNodesTags();
            }

            List<ComponentGraphNode> allNodes = new List<ComponentGraphNode>();
            int nodeIndex = 0;
            foreach (ComponentGraph g in graphs)
            {
                foreach (ComponentGraphNode n in g.nodes)
                {
                    allNodes.Add(n);
                    n.index = nodeIndex++;
                }
            }



            // Only SPA pairs from different graphs are compared. Same-graph entries, and
            // functionally incompatible pairs with distance double.MaxValue, stay 0, so 0 means no
            // match in the steps that follow.
            int MN = allPairwiseArrangements.Count;
            M1 = new double[MN, MN];

            for (int m = 0; m < MN - 1; m++)
            {
                SPA spa1 = allPairwiseArrangements[m];
                for (int n = m + 1; n < MN; n++)
                {
                    SPA spa2 = allPairwiseArrangements[n];
                    //cross object matching only
                    if (spa1.hostgraph != spa2.hostgraph)
                    {
                        double dist = MatchSPAs(spa1, spa2, true);

                        if (dist < MRFBIGCONSTANT)
                        {
                            M1[spa1.index, spa2.index] = dist;
                            M1[spa2.index, spa1.index] = dist;
                        }
                    }
                }
            }

            //construct prosivimity matrix between individual part pair
            int numPairs = allPairwiseArrangements.Count;
            MN = allPartArrangements.Count;
            M2 = new double[MN, MN];

            // For every matched SPA pair, the Gaussian of its distance is added to M2 between the
            // PAs at equal positions, in both directions; a distance of 0.1 adds about 0.61.
            for (int m = 0; m < numPairs - 1; m++)
            {
                SPA spa1 = allPairwiseArrangements[m];
                for (int n = m + 1; n < numPairs; n++)
                {
                    SPA spa2 = allPairwiseArrangements[n];
                    double spaMatch = M1[spa1.index, spa2.index];
                    // Zero means no match, so those pairs are skipped.
                    if (Math.Abs(spaMatch) < 0.000001)
                    {
                        continue;
                    }

                    double conv = GetConvolveScore(spaMatch);

                    //for second-order relations
                    for (int i = 0; i < spa1.parrs.Count; i++)
                    {
                        int parr1 = spa1.parrs[i].index;
                        int parr2 = spa2.parrs[i].index;
                        M2[parr1, parr2] += conv;
                        M2[parr2, parr1] += conv;
                    }
                }
            }

            MN = allNodes.Count;
            M3 = new double[MN, MN];

            int pmatchnum = 0;

            // Scale for turning M3 into integer edge weights: entries are multiplied by 500 and
            // truncated, so 0.0105 becomes 5 and anything below 0.002 becomes 0 and drops out.
            double pmatch = 500;

            // Loop positions m and n equal the PAs' global indices, so M2[m, n] belongs to p and
            // q. FillMatrixEntry pushes each positive score down to node pairs in M3 and reads the
            // raw distances still held in M1.
            for (int m = 0; m < allPartArrangements.Count - 1; m++)
            {
                var p = allPartArrangements[m];
                for (int n = m + 1; n < allPartArrangements.Count; n++)
                {
                    double mv = M2[m, n];
                    if (mv > 0)
                    {
                        var q = allPartArrangements[n];
                        FillMatrixEntry(p, q, mv, M3);
                    }
                }

            }
            HelperFunction.NormalizeData(M3);

            int nums = MN;
            bool[] marker = new bool[nums];
            int newNums = 0;

            // A node is kept when it has at least one weight of 1 or more after scaling; nodes
            // without one get no cluster label.
            for (int i = 0; i < nums; i++)
            {
                marker[i] = false;
                for (int j = 0; j < nums; j++)
                {
                    if ((int)(pmatch * M3[i, j]) > 0)
                    {
                        newNums++;
                        marker[i] = true;
                        break;
                    }
                }
            }

            // delta and nodelist keep the kept nodes in their original order. After the
            // reassignment below, row i of the compacted matrix and line i of the clustering
            // output both refer to allNodes[i].
            List<ComponentGraphNode> nodelist = new List<ComponentGraphNode>();
            double[,] delta = new double[newNums, newNums];
            int ntemp = 0;
            for (int i = 0; i < nums; i++)
            {
                if (marker[i])
                {
                    nodelist.Add(allNodes[i]);
                    int prtemp = 0;
                    for (int j = 0; j < nums; j++)
                    {
                        if (marker[j])
                        {
                            delta[ntemp, prtemp++] = M3[i, j];
                        }
                    }
                    ntemp++;
                }
            }
            nums = newNums;
            allNodes = nodelist;
            M3 = delta;

            // Counts only the upper triangle, which gives the edge count for the file header. The
            // file itself lists each edge from both ends, because M3 receives every value in both
            // directions.
            pmatchnum = 0;
            for (int i = 0; i < nums - 1; i++)
            {
                for (int j = i + 1; j < nums; j++)
                {
                    if ((int)(pmatch * M3[i, j]) > 0)
                    {
                        pmatchnum++;
                    }
                }
            }

            double minmrfcost = double.MaxValue;
            int[] mrflabels = null;
            int[] clusterLabels = null;

            // K runs from 2 to the largest node count minus one, so graphs with 6, 8 and 7 nodes
            // give K = 2 through 7.
            int maxk = -1;
            foreach (ComponentGraph g in graphs)
            {
                if (maxk < g.nodes.Count)
                {
                    maxk = g.nodes.Count;
                }
            }
            int mink = 2;

            //write the node graph for spectral clustering
            StreamWriter sw = new StreamWriter(datadir + "_mygraph");
            // The header holds the vertex count, the edge count and a format flag of 1. Each
            // following line lists 1-based neighbor indices with their integer weights.
            sw.WriteLine(nums + " " + pmatchnum + " 1");
            for (int i = 0; i < nums; i++)
            {
                for (int j = 0; j < nums; j++)
                {
                    int weight = (int)(pmatch * M3[i, j]);
                    if (weight > 0)
                    {
                        sw.Write((j + 1) + " " + weight + " ");
                    }
                }
                sw.WriteLine();
            }
            sw.Close();

            // After M1 has fed M2, it is turned in place from distances into similarities, so the
            // MRF receives similarities. Entries of 0 (same-model or incompatible pairs) stay 0.
            double[,] M1Dist = (double[,])M1.Clone();
            // The clone keeps the raw distances, so zero entries, which the Gaussian would raise
            // to exp(0) = 1, can be found and reset.
            Convert2SimilarityMat(M1, Sigma2);
            for (int i = 0; i < numPairs; i++)
            {
                for (int j = 0; j < numPairs; j++)
                {
                    if (M1Dist[i, j] == 0)
                    {
                        M1[i, j] = 0;
                    }
                }
            }
            HelperFunction.NormalizeData(M1);

            numFinalColors = -1;
            // Cleared before the search, so a run where no part file appears leaves them null,
            // which FindPattern treats as having no results.
            finalConsistentArrangements = finalPAs = null;
            for (int k = mink; k < maxk; k++)
            {
                // Runs the external clustering on the graph file with the current K; the part file
                // is then looked for in the current directory.
                HelperFunction.ExecuteCommand(datadir + "spectral.exe", " -o ncut " + datadir + "_mygraph " + k);
                string partfile = ".\\_mygraph.part." + k;
                if (File.Exists(partfile))
                {
                    StreamReader sr = new StreamReader(partfile);
                    char[] separators = { ' ', '\t' };
                    string line = "";
                    List<int> labels = new List<int>();
                    int nodeidx = 0;
                    // Line i holds the label of allNodes[i] in its first token. Colors are applied
                    // at once, so the node colors match this K while MRFExtractConsistentPA runs.
                    while (sr.Peek() > -1)
                    {
                        line = sr.ReadLine();
                        string[] tokens = line.Split(separators);
                        int label = int.Parse(tokens[0]);
                        labels.Add(label);
                        AssignColor2Node(allNodes[nodeidx++], label);
                    }
                    sr.Close();
                    // Deleting the file keeps a stale result from being read for the same K in a
                    // later run.
                    File.Delete(partfile);

                    double mrfcost = -1;
                    int[] outlabels = null;
                    // M1 is passed as matSPASimilarity and at this point holds normalized
                    // similarities.
                    MRFExtractConsistentPA(graphs, allPartArrangements, M1, k, out outlabels, out mrfcost);
                    // A strictly lower cost wins, so a tie keeps the smaller K.
                    if (minmrfcost > mrfcost)
                    {
                        numFinalColors = k;
                        clusterLabels = labels.ToArray();
                        minmrfcost = mrfcost;
                        mrflabels = outlabels;
                    }
                }
            }

            Program.OutputText("[min mrf cost = " + minmrfcost + "]   [final K = " + numFinalColors + "]", true);

            // Node colors still hold the last K tried, so the winning labels are applied again,
            // both as colors and as cluster ids.
            if (clusterLabels != null)
            {
                finalConsistentArrangements = new List<PA>();
                finalPAs = new List<PA>();

                int nodeidx = 0;
                foreach (int label in clusterLabels)
                {
                    AssignColor2Node(allNodes[nodeidx], label + iCOLORINDEX);
                    AssignClassId2Node(allNodes[nodeidx], label + iCOLORINDEX);
                    nodeidx++;
                }

                // mrflabels has one entry per graph, in graph order, holding the global index of
                // the PA chosen for that graph. Nodes of the host outside that PA are reset to the
                // default color, so only the chosen PA stays colored.
                if (mrflabels != null)
                {
                    for (int j = 0; j < mrflabels.Length; j++)
                    {
                        int ci = mrflabels[j];
                        var pr = allPartArrangements[ci];
                        ComponentGraph host = pr.hostgraph;
                        finalPAs.Add(pr);

                        foreach (ComponentGraphNode n in host.nodes)
                        {
                            if (!pr.nodes.Contains(n))
                            {
                                AssignColor2Node(n, DEFAULTCOLORINDEX);
                            }
                        }

                        PA consistent = GetConsistentColoredPA(pr);
                        finalConsistentArrangements.Add(consistent);
                    }
                }
            }

            // After this, FillMatrixEntry can no longer be used, since it reads M1.
            M1 = null;
            M2 = null;
            M3 = null;
            GC.Collect();
            // Stays double.MaxValue when no K produced a result.
            return minmrfcost;
        }

        /// <summary>
        /// Sets up an MRF with one site per graph, whose labels are all PAs of all graphs. The
        /// unary cost is 1 for the graph's own PAs and MRFBIGCONSTANT for the rest, so each graph
        /// picks one of its own PAs. The pairwise cost between two labels is MRFBIGCONSTANT within
        /// a graph and ComputeColoredPADistance across graphs, with the diagonal left at 0. Every
        /// pair of graphs is linked with weight 1.
        /// </summary>
        private void MRFExtractConsistentPA(List<ComponentGraph> graphs, 
            List<PA> _allPartArrangements, double[,] matSPASimilarity, int kcluster, out int[] outlabels, out double _mrf_cost)
        {
            //initial with infinite
            int nPatches = _allPartArrangements.Count;
            // Row-major nPatches by nPatches table, where the entry for a pair is patch1 *
            // nPatches + patch2; 2000 PAs already need 4,000,000 doubles, about 32 MB.
            double[] pairwiseCost = new double[nPatches * nPatches];
            for (int patch1 = 0; patch1 < nPatches - 1; patch1++)
            {
                PA pa1 = _allPartArrangements[patch1];
                for (int patch2 = patch1 + 1; patch2 < nPatches; patch2++)
                {
                    PA pa2 = _allPartArrangements[patch2];
                    int idx1 = patch1 * nPatches + patch2;
                    int idx2 = patch2 * nPatches + patch1;
                    if (pa1.hostgraph == pa2.hostgraph)
                    {
                        pairwiseCost[idx1] = pairwiseCost[idx2]
                            = MRFBIGCONSTANT;
                    }
                    else
                    {
                        double val = ComputeColoredPADistance(pa1, pa2, matSPASimilarity, kcluster);
                        pairwiseCost[idx1] = pairwiseCost[idx2] = val;
                    }
                }
            }

            int ng = graphs.Count;
            // Row-major by graph: the entry is gidx * nPatches + pidx.
            double[] unaryCost = new double[nPatches * ng];
            for (int gidx = 0; gidx < ng; gidx++)
            {
                ComponentGraph graph = graphs[gidx];
                for (int pidx = 0; pidx < nPatches; pidx++)
                {
                    PA pr = _allPartArrangements[pidx];
                    if (pr.hostgraph != graph)
                    {
                        unaryCost[gidx * nPatches + pidx] = MRFBIGCONSTANT;
                    }
                    else
                    {
                        unaryCost[gidx * nPatches + pidx] = 1;
                    }
                }
            }

            // Lists every graph pair, so 4 graphs give 6 pairs, stored as (0,1), (0,2), (0,3),
            // (1,2), (1,3), (2,3).
            int npairs = ng * (ng - 1) / 2;
            int[] pairs = new int[npairs * 2];
            int k = 0;
            for (int gidx = 0; gidx < ng - 1; gidx++)
            {
                for (int gidx2 = gidx + 1; gidx2 < ng; gidx2++)
                {
                    pairs[k] = gidx;
                    pairs[k + 1] = gidx2;
                    k += 2;
                }
            }

            double[] distanceWeights = new double[npairs];
            for (int i = 0; i < npairs; i++)
            {
                distanceWeights[i] = 1;
            }

            int[] labeling = new int[ng];
            const int nMRFIterations = 100;

            // Cumulative last PA index of each graph: PA counts of 4, 3 and 5 give 3, 6 and 11.
            // This matches the global numbering because ExtractPattern appends PAs graph by graph,
            // in the same order as graphs.
            int[] numNodes = new int[ng];
            int numNodesSum = 0;
            for (int i = 0; i < ng; i++)
            {
                numNodesSum += graphs[i].allPartArrangements.Count;
                numNodes[i] = numNodesSum - 1;
            }

            MarkovRandomField mrf = new MarkovRandomField();
            double cost = 0;

            unsafe
            {
                // The arrays stay pinned for the duration of the native call.
                fixed (int* _pairs = pairs, _numNodes = numNodes, _labeling = labeling)
                fixed (double* _pairwiseCost = pairwiseCost, _unaryCost = unaryCost, _weights = distanceWeights)
                {
                    cost = mrf.run(ng, nPatches,
                        _unaryCost,
                        npairs, _pairs, _pairwiseCost,
                        nMRFIterations, _weights, _numNodes,
                        _labeling);
                }
            }

            outlabels = labeling;
            _mrf_cost = cost;
        }

        /// <summary>
        /// Returns double.MaxValue when the filter rejects the SPAs as a whole or any pair of PAs
        /// at equal positions; otherwise returns the Euclidean distance between the two idescriptor
        /// arrays.
        /// </summary>
        double MatchSPAs(SPA p1, SPA p2, bool userFuncFilter)
        {
            int n = p1.parrs.Count;
            double minDist = double.MaxValue;
            bool compatible = true;
            if (userFuncFilter)
            {
                if (!IsFunctionalCompatible(p1.functionalities, p2.functionalities))
                {
                    return double.MaxValue;
                }
                for (int i = 0; i < n; i++)
                {
                    PA pa1 = p1.parrs[i];
                    PA pa2 = p2.parrs[i];
                    if (!IsFunctionalCompatible(pa1.functionalities, pa2.functionalities))
                    {
                        compatible = false;
                        break;
                    }
                }
            }
            if (!compatible)
            {
                return double.MaxValue;
            }

            double[] descriptor1 = p1.idescriptor;
            double[] descriptor2 = p2.idescriptor;
            double dist = ComputeDistance(descriptor1, descriptor2);
            if (dist < minDist)
            {
                minDist = dist;
            }
            return minDist;
        }

        /// <summary>
        /// Tries orderings of p1's PAs against p2's. For each ordering it collects the
        /// point-to-point distances between the bounding boxes of consecutive PAs on both sides,
        /// normalizes each list separately and compares the lists by Euclidean distance. Two boxes
        /// of 8 points each give 64 distances per consecutive pair, so three PAs give 128. The
        /// functional checks compare PAs at equal positions whatever perm is. When no ordering is
        /// compatible, _perm stays the identity and double.MaxValue is returned.
        /// </summary>
        double MatchSPAs(SPA p1, SPA p2, bool userFuncFilter, out int[] _perm)
        {
            int n = p1.parrs.Count;
            int[] corr = DefaultCorrespondence(n);
            _perm = corr;
            List<int[]> perms = new List<int[]>();
            HelperFunction.permutation(corr, 0, perms);
            double minDist = double.MaxValue;
            foreach (int[] perm in perms)
            {
                bool compatible = true;
                if (userFuncFilter)
                {
                    if (!IsFunctionalCompatible(p1.functionalities, p2.functionalities))
                    {
                        return double.MaxValue;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        PA pa1 = p1.parrs[i];
                        PA pa2 = p2.parrs[i];
                        if (!IsFunctionalCompatible(pa1.functionalities, pa2.functionalities))
                        {
                            compatible = false;
                            break;
                        }
                    }
                }
                if (compatible)
                {
                    List<double> dists1 = new List<double>();
                    List<double> dists2 = new List<double>();
                    for (int i = 0; i < n - 1; i++)
                    {
                        PA a1 = p1.parrs[perm[i]];
                        PA b1 = p2.parrs[i];
                        PA a2 = p1.parrs[perm[i + 1]];
                        PA b2 = p2.parrs[i + 1];
                        foreach (Point3 q1 in a1.boundingBox.points3)
                        {
                            foreach (Point3 q2 in a2.boundingBox.points3)
                            {
                                dists1.Add((q2.pos - q1.pos).Length());
                            }
                        }
                        foreach (Point3 q1 in b1.boundingBox.points3)
                        {
                            foreach (Point3 q2 in b2.boundingBox.points3)
                            {
                                dists2.Add((q2.pos - q1.pos).Length());
                            }
                        }
                    }
                    double[] arr1 = dists1.ToArray();
                    double[] arr2 = dists2.ToArray();
                    HelperFunction.NormalizeData(arr1);
                    HelperFunction.NormalizeData(arr2);
                    double dist = ComputeDistance(arr1, arr2);
                    if (dist < minDist)
                    {
                        _perm = perm;
                        minDist = dist;
                    }
                    if (!useBestCorrespondence)
                    {
                        break;
                    }
                }
            }
            return minDist;
        }

        /// <summary>
        /// Gaussian weight exp(-s²/0.02): s = 0 gives 1, 0.1 about 0.61, 0.2 about 0.14 and 0.3
        /// about 0.011, while double.MaxValue gives 0.
        /// </summary>
        double GetConvolveScore(double s)
        {
            return Math.Exp(-s * s / 0.02);
        }

        /// <summary>
        /// Links parrs[0] with each later PA, using parrValues[i] times weight. parrValues[0] is
        /// not read, and parrValues must be at least as long as parrs.
        /// </summary>
        void DistributeScore(List<PA> parrs, List<double> parrValues, double weight, double[,] mat)
        {
            int n = parrs.Count;
            PA src = parrs[0];
            for (int i = 1; i < n; i++)
            {
                PA tar = parrs[i];
                double val = parrValues[i] * weight;
                FillMatrixEntry(src, tar, val, mat);
            }
        }

        /// <summary>
        /// Adds val for a PA pair into mat at node level, in both directions. A single node on
        /// either side takes val split over the other side by volume share: with shares 0.7 and 0.3
        /// and val 1, mat[n, a] and mat[a, n] gain 0.7, and mat[n, b] and mat[b, n] gain 0.3.
        /// Otherwise the kid SPA pair with the smallest positive M1 distance is chosen and val is
        /// split evenly over its PA pairs, recursively; with no such pair the value is dropped. M1
        /// must still hold distances here.
        /// </summary>
        void FillMatrixEntry(PA pa1, PA pa2, double val, double[,] mat)
        {
            //bakcoff to default distribution
            if (pa1.nodes.Count == 1 || pa2.nodes.Count == 1)
            {
                var p = pa2;
                int n = pa1.nodes[0].index;
                if (pa2.nodes.Count == 1)
                {
                    p = pa1;
                    n = pa2.nodes[0].index;
                }

                double[] ratios = ComputeVolumeRatios(p);
                int ratioCount = 0;
                foreach (ComponentGraphNode node in p.nodes)
                {
                    var rv = val * ratios[ratioCount++];
                    mat[n, node.index] += rv;
                    mat[node.index, n] += rv;
                }
                return;
            }

            double minscore = double.MaxValue;
            SPA sr = null, st = null;
            foreach (SPA spa1 in pa1.kidSPAs)
            {
                foreach (SPA spa2 in pa2.kidSPAs)
                {
                    double d = M1[spa1.index, spa2.index];
                    if (minscore > d && d > 0)
                    {
                        sr = spa1;
                        st = spa2;
                        minscore = d;
                    }
                }
            }
            if (sr != null && st != null)
            {
                for (int i = 0, ie = sr.parrs.Count; i < ie; i++)
                {
                    FillMatrixEntry(sr.parrs[i], st.parrs[i], val / ie, mat);
                }
            }
        }

        /// <summary>
        /// A node's share is how much the PA box shrinks without it, 1 - volume(box of the others)
        /// / volume(PA box), and the shares are then normalized to sum to 1. For two nodes in a PA
        /// box of volume 10 with box volumes 5 and 4, this gives 1 - 4/10 = 0.6 and 1 - 5/10 = 0.5,
        /// normalized to about 0.545 and 0.455. A single node gets 1. When no removal shrinks the
        /// box, the sum is 0 and the method throws.
        /// </summary>
        double[] ComputeVolumeRatios(PA parr)
        {
            int n = parr.nodes.Count;
            if (n < 2)
            {
                return new double[] { 1 };
            }
            double[] ratios = new double[n];
            double volume = parr.boundingBox.GetVolume();
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                List<PolyProxy> boxes = new List<PolyProxy>();
                for (int j = 0; j < n; j++)
                {
                    if (j != i)
                    {
                        boxes.Add(parr.nodes[j].boundingBox);
                    }
                }
                double rest = HelperFunction.FindBoundingBox(boxes).GetVolume();
                ratios[i] = 1 - rest / volume;
                sum += ratios[i];
            }
            if (Math.Abs(sum) < 0.000001)
            {
                throw new ArgumentException("volume sum = 0!");
            }
            for (int i = 0; i < n; i++)
            {
                ratios[i] /= sum;
            }
            return ratios;
        }

        /// <summary>
        /// Paints every node of every PA with colorIndex, then advances colorIndex when the last
        /// AssignColor2Node call reported an assignment.
        /// </summary>
        void ExtractCommonPattern(List<PA> parrs, ref int colorIndex)
        {
            bool assigned = false;
            foreach (PA pa in parrs)
            {
                foreach (ComponentGraphNode node in pa.nodes)
                {
                    assigned = AssignColor2Node(node, colorIndex);
                }
            }
            if (assigned)
            {
                colorIndex++;
            }
        }

        /// <summary>
        /// Sets the node's color and index. A merged node (kids set) passes both to every leaf node
        /// and the leaf's mesh component, and returns false only when it has no leaves. A leaf
        /// colors its own mesh component, sets tag and returns true. colorIndex must index
        /// colorMall, and a leaf needs its cuboidMeshComponent.
        /// </summary>
        bool AssignColor2Node(ComponentGraphNode node, int colorIndex)
        {
            Color c = HelperFunction.colorMall[colorIndex];
            node.colorIndex = colorIndex;
            node.color = c;
            bool assigned = false;
            if (node.kids != null)
            {
                List<ComponentGraphNode> leaves = node.GetLeafNodes();
                foreach (ComponentGraphNode leaf in leaves)
                {
                    leaf.cuboidMeshComponent.color = c;
                    leaf.colorIndex = colorIndex;
                    leaf.color = c;
                    assigned = true;
                }
            }
            else
            {
                node.cuboidMeshComponent.color = c;
                node.tag = true;
                assigned = true;
            }
            return assigned;
        }

        /// <summary>
        /// OnPaint reads the cluster id when ShowClusterColor is set; it is copied to all leaf
        /// nodes so that drawn parts follow it.
        /// </summary>
        void AssignClassId2Node(ComponentGraphNode node, int classId)
        {
            node.clusterId = classId;
            List<ComponentGraphNode> leaves = node.GetLeafNodes();
            foreach (ComponentGraphNode leaf in leaves)
            {
                leaf.clusterId = classId;
            }
        }

        /// <summary>
        /// Groups pr's nodes by colorIndex, in order of first appearance, and wraps each group in a
        /// new combined node, so colors [2, 5, 2, 10] give the groups {n0, n2}, {n1} and {n3}.
        /// Default-colored nodes form a group too.
        /// </summary>
        PA GetConsistentColoredPA(PA pr)
        {
            List<ComponentGraphNode> nodes = new List<ComponentGraphNode>();
            int n = pr.nodes.Count;
            bool[] visited = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!visited[i])
                {
                    int colorIndex = pr.nodes[i].colorIndex;
                    List<ComponentGraphNode> group = new List<ComponentGraphNode>();
                    group.Add(pr.nodes[i]);
                    visited[i] = true;
                    for (int j = i + 1; j < n; j++)
                    {
                        if (pr.nodes[j].colorIndex == colorIndex)
                        {
                            group.Add(pr.nodes[j]);
                            visited[j] = true;
                        }
                    }
                    if (group.Count > 0)
                    {
                        nodes.Add(new ComponentGraphNode(group));
                    }
                }
            }
            return new PA(pr.hostgraph, nodes);
        }

        #region MRF_ENERGY

        /// <summary>
        /// Adds each node's unary cost at its label to labelDist for the labels of each listed
        /// pair, with both tables in row-major order. Two nodes labeled [1, 0] with two labels cost
        /// labelCost[1] + labelCost[2] + labelDist[2].
        /// </summary>
        double ComputeMRFCost(int[] labels, double[] labelCost, double[] labelDist, int[] pairs, int npairs, int numlabels, int numnodes)
        {
            double cost = 0;
            for (int i = 0; i < numnodes; i++)
            {
                int label = labels[i];
                cost += labelCost[i * numlabels + label];
            }
            for (int i = 0, j = 0; i < npairs; i++, j += 2)
            {
                int l1 = labels[pairs[j]];
                int l2 = labels[pairs[j + 1]];
                cost += labelDist[l1 * numlabels + l2];
            }
            return cost;
        }

        /// <summary>
        /// Builds a labeling problem over every node of parrs and writes it to a binary file at a
        /// fixed path; nothing is read back. The file holds three int32 counts (nodes, pairs,
        /// labels), then unary costs that are all 1, the pair list, node-to-node similarities, pair
        /// weights that are all 1, and each node's PA position. Values are written in
        /// BitConverter's byte order.
        /// </summary>
        void MRFNodeColorig(List<PA> parrs, double[,] matNodeSimilarity, int numlables)
        {
            int nnodes = 0;
            foreach (PA pa in parrs)
            {
                nnodes += pa.nodes.Count;
            }

            int[] nodeToParr = new int[nnodes];
            int parrIdx = 0;
            int k = 0;
            foreach (PA pa in parrs)
            {
                foreach (ComponentGraphNode node in pa.nodes)
                {
                    nodeToParr[k++] = parrIdx;
                }
                parrIdx++;
            }

            List<ComponentGraphNode> nodes = new List<ComponentGraphNode>();
            foreach (PA pa in parrs)
            {
                nodes.AddRange(pa.nodes);
            }

            double[] labelDist = new double[nnodes * nnodes];
            for (int i = 0; i < nnodes; i++)
            {
                ComponentGraphNode n1 = nodes[i];
                for (int j = 0; j < nnodes; j++)
                {
                    ComponentGraphNode n2 = nodes[j];
                    labelDist[i * nnodes + j] = matNodeSimilarity[n1.index, n2.index];
                }
            }

            double[] labelCost = new double[numlables * nnodes];
            for (int i = 0; i < nnodes; i++)
            {
                for (int j = 0; j < numlables; j++)
                {
                    labelCost[i * numlables + j] = 1;
                }
            }

            // Lists every node pair, so 4 nodes give 6 pairs stored as 0,1 0,2 0,3 1,2 1,3 2,3.
            int npairs = nnodes * (nnodes - 1) / 2;
            int[] pairs = new int[npairs * 2];
            int p = 0;
            for (int i = 0; i < nnodes - 1; i++)
            {
                for (int j = i + 1; j < nnodes; j++)
                {
                    pairs[p] = i;
                    pairs[p + 1] = j;
                    p += 2;
                }
            }

            double[] weights = new double[npairs];
            for (int i = 0; i < npairs; i++)
            {
                weights[i] = 1;
            }

            BinaryWriter bw = new BinaryWriter(File.Open(@"D:\Code\FastPD_DemoVersion\src\test.bin", FileMode.Create));
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(nnodes));
            bytes.AddRange(BitConverter.GetBytes(npairs));
            bytes.AddRange(BitConverter.GetBytes(numlables));
            foreach (double v in labelCost)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
            }
            foreach (int v in pairs)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
            }
            foreach (double v in labelDist)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
            }
            foreach (double v in weights)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
            }
            foreach (int v in nodeToParr)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
            }
            bw.Write(bytes.ToArray());
            bw.Close();
        }

        #endregion

        #endregion

        #endregion

        #region DATA_LOADING

        /// <summary>
        /// Full reload: drops the previous graphs, reads the category file, simplifies every graph
        /// and runs ExtractPattern, then shows the first graph and rebuilds the thumbnails. Colors
        /// are reset before simplification and again after it, since merged nodes inherit a
        /// member's color; the second reset hands ExtractPattern uniform defaults.
        /// </summary>
        public void ProcessWithDat()
        {
            ClearAllSubView();
            if (currGraphs2Process != null)
            {
                foreach (ComponentGraph g in currGraphs2Process)
                {
                    g.Dispose();
                }
                for (int i = 0; i < currGraphs2Process.Count; i++)
                {
                    currGraphs2Process[i] = null;
                }
                currGraphs2Process = null;
                // Collects right after the old graphs are released and before the new data is
                // read.
                GC.Collect();
            }

            if (!UnpackData())
                return;

            if (currGraphs2Process == null)
                return;

            List<ComponentGraph> graphs = currGraphs2Process;
            int index = 0;
            foreach (ComponentGraph g in graphs)
            {
                g.processingIndex = index++;
            }
            ResetAllNodeColors(graphs);
            SimplifyGraphs(graphs);
            ResetAllNodeColors(graphs);
            ExtractPattern(graphs);
            currentComponentGraph = graphs[0];
            currGraphs2Process = graphs;
            SetSubViews(graphs);
            gindex = 0;
        }

        /// <summary>
        /// Reads the category file in one pass with BinaryReader, which is little-endian. The order
        /// is component meshes, model meshes, each graph's model mesh index with its nodes and
        /// edges, and finally, after all graphs, one color index per mesh component of each graph.
        /// Each mesh stores vertex and face counts, which are multiplied by 3 to get the number of
        /// doubles and ints that follow, so 4 vertices and 2 faces mean 12 doubles and 6 ints.
        /// Returns false only when the file is missing.
        /// </summary>
        bool UnpackData()
        {
            string filename = datadir + opt.ModelCategory + ".dat";
            if (!File.Exists(filename))
            {
                Program.OutputText("no dat file available @" + filename, true);
                return false;
            }

            Program.OutputText("-----------------------------------------------------------", true);
            Program.OutputText(opt.ModelCategory.ToString() + "::GET_COMPONENTS()", true);

            BinaryReader br = new BinaryReader(File.Open(filename, FileMode.Open));

            List<Mesh> componentMeshes = new List<Mesh>();
            int meshCount = br.ReadInt32();
            for (int i = 0; i < meshCount; i++)
            {
                int nv = br.ReadInt32() * 3;
                int nf = br.ReadInt32() * 3;
                List<double> vertices = new List<double>();
                for (int j = 0; j < nv; j++)
                {
                    vertices.Add(br.ReadDouble());
                }
                List<int> faces = new List<int>();
                for (int j = 0; j < nf; j++)
                {
                    faces.Add(br.ReadInt32());
                }
                componentMeshes.Add(new Mesh(vertices, faces, true));
            }

            List<Mesh> modelMeshes = new List<Mesh>();
            meshCount = br.ReadInt32();
            for (int i = 0; i < meshCount; i++)
            {
                int nv = br.ReadInt32() * 3;
                int nf = br.ReadInt32() * 3;
                List<double> vertices = new List<double>();
                for (int j = 0; j < nv; j++)
                {
                    vertices.Add(br.ReadDouble());
                }
                List<int> faces = new List<int>();
                for (int j = 0; j < nf; j++)
                {
                    faces.Add(br.ReadInt32());
                }
                modelMeshes.Add(new Mesh(vertices, faces, true));
            }

            List<ComponentGraph> graphs = new List<ComponentGraph>();
            int graphCount = br.ReadInt32();
            for (int i = 0; i < graphCount; i++)
            {
                ComponentGraph graph = new ComponentGraph();
                int meshIndex = br.ReadInt32();
                graph.mesh = modelMeshes[meshIndex];

                int nodeCount = br.ReadInt32();
                // Per node, the file holds the index of its component mesh, then position and
                // scale as three doubles each.
                for (int j = 0; j < nodeCount; j++)
                {
                    int nodeMeshIndex = br.ReadInt32();
                    double px = br.ReadDouble();
                    double py = br.ReadDouble();
                    double pz = br.ReadDouble();
                    double sx = br.ReadDouble();
                    double sy = br.ReadDouble();
                    double sz = br.ReadDouble();
                    ComponentGraphNode node = new ComponentGraphNode(j);
                    node.pos = new Vector3d(px, py, pz);
                    node.scale = new Vector3d(sx, sy, sz);
                    node.colorIndex = DEFAULTCOLORINDEX;
                    node.meshIndex = nodeMeshIndex;
                    graph.nodes.Add(node);
                }

                int edgeCount = br.ReadInt32();
                for (int j = 0; j < edgeCount; j++)
                {
                    int from = br.ReadInt32();
                    int to = br.ReadInt32();
                    int type = br.ReadInt32();
                    // from and to index this graph's nodes in the order read. A type other than 0,
                    // 1 or 2 leaves the edge's default type.
                    ComponentGraphEdge edge = new ComponentGraphEdge(graph.nodes[from], graph.nodes[to], false);
                    switch (type)
                    {
                        case 0:
                            edge.type = ComponentEdgeType.Contact;
                            break;
                        case 1:
                            edge.type = ComponentEdgeType.Underneath;
                            break;
                        case 2:
                            edge.type = ComponentEdgeType.Symmetry;
                            break;
                    }
                    // Duplicate edges, as judged by Contains, are kept only once.
                    if (!graph.edges.Contains(edge))
                    {
                        graph.edges.Add(edge);
                    }
                }
                graph.BuildAdjacency();
                graphs.Add(graph);
            }

            // Components are computed after all graphs are read and before the color table. The
            // table's per-graph counts refer to these components and must not exceed how many were
            // found.
            foreach (ComponentGraph graph in graphs)
            {
                graph.meshComponents = DividMeshIntoCompnents(graph.mesh);
            }

            for (int i = 0; i < graphCount; i++)
            {
                ComponentGraph graph = graphs[i];
                int componentCount = br.ReadInt32();
                for (int j = 0; j < componentCount; j++)
                {
                    graph.meshComponents[j].colorIdx = br.ReadInt32();
                }
            }
            br.Close();

            int graphIndex = 0;
            foreach (ComponentGraph graph in graphs)
            {
                graph.graphIndex = graphIndex++;
                foreach (ComponentGraphNode node in graph.nodes)
                {
                    // hostgraph is set before getSymmetry, and RemoveSymmetryEdges runs only after
                    // every node of the graph has called getSymmetry, so the Symmetry edges are
                    // still in place during those calls.
                    node.hostgraph = graph;
                    node.getSymmetry();
                }
                graph.RemoveSymmetryEdges();
            }

            foreach (ComponentGraph graph in graphs)
            {
                foreach (ComponentGraphNode node in graph.nodes)
                {
                    // Each node's cuboid component is built from the component mesh named by its
                    // meshIndex, before StoreOriginalNodes runs.
                    node.cuboidMeshComponent = new CuboidMeshComponent(node, componentMeshes[node.meshIndex], false);
                }
                graph.StoreOriginalNodes();
            }

            currGraphs2Process = graphs;
            // The node limit for ReduceGraph depends on the category.
            if (opt.ModelCategory == ClassName.TOY_PLANE)
            {
                MAXGRAPHNODESIZE = 8;
            }
            else
            {
                MAXGRAPHNODESIZE = 10;
            }
            Program.OutputText("NUM_OF_MODELS = " + graphs.Count, true);
            return true;
        }

        /// <summary>
        /// Detaches the graphs from every thumbnail and clears the current graph, so OnPaint draws
        /// nothing while the graphs are disposed and reloaded.
        /// </summary>
        void ClearAllSubView()
        {
            if (subviews != null)
            {
                foreach (var v in subviews)
                {
                    v.graph = null;
                }
            }
            currentComponentGraph = null;
        }

        #endregion
    }
}
