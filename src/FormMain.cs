/*
 * Builds the main window by hand and routes tool-strip actions to the MeshView: Process runs the
 * processing for the chosen category, Previous and Next move through currGraphs2Process, and three
 * toggles copy their state into static MeshView display flags. The right-hand panel holds only
 * NailView thumbnails. The Sketch mode and chosen stroke colour are pushed to all of them and to
 * each one added later, so every thumbnail shares the same mode and colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartArrangement
{
    /// <summary>
    /// The main window: the 3D view, the thumbnails, the output box and the tool strip.
    /// </summary>
    public class FormMain : Form
    {
        #region MEMBER VARIABLES
        public MeshView meshView;
        internal TextBox outputBox;
        private FlowLayoutPanel flowLayoutPanel;
        private ToolStrip toolStrip;
        private ToolStripComboBox categoryBox;
        private ToolStripButton processButton;
        private ToolStripButton previousButton;
        private ToolStripButton nextButton;
        private ToolStripButton modelButton;
        private ToolStripButton clusterColorButton;
        private ToolStripButton finalArrangementButton;
        private ToolStripButton sketchButton;
        private ToolStripButton clearStrokesButton;
        private ToolStripButton strokeColorButton;
        /// <summary>
        /// Null until a colour is picked; until then thumbnails keep their own stroke colour.
        /// </summary>
        private Color? strokeColor;
        #endregion

        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each display toggle starts with its static MeshView flag's value, so the buttons match
        /// the view when the window opens.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.meshView = new MeshView();
            this.meshView.Dock = DockStyle.Fill;

            this.flowLayoutPanel = new FlowLayoutPanel();
            this.flowLayoutPanel.Dock = DockStyle.Right;
            this.flowLayoutPanel.Width = 420;
            this.flowLayoutPanel.AutoScroll = true;

            this.outputBox = new TextBox();
            this.outputBox.Dock = DockStyle.Bottom;
            this.outputBox.Height = 120;
            this.outputBox.Multiline = true;
            this.outputBox.ReadOnly = true;
            this.outputBox.ScrollBars = ScrollBars.Vertical;

            this.categoryBox = new ToolStripComboBox();
            this.categoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (ClassName c in Enum.GetValues(typeof(ClassName)))
            {
                this.categoryBox.Items.Add(c);
            }
            this.categoryBox.SelectedIndex = 0;
            this.processButton = new ToolStripButton("Process", null, processButton_Click);
            this.previousButton = new ToolStripButton("Previous", null, (s, e) => ShowModel(meshView.gindex - 1));
            this.nextButton = new ToolStripButton("Next", null, (s, e) => ShowModel(meshView.gindex + 1));
            this.modelButton = new ToolStripButton("Model", null, displayButton_Click);
            this.modelButton.CheckOnClick = true;
            this.modelButton.Checked = MeshView.showModel;
            this.clusterColorButton = new ToolStripButton("Cluster colours", null, displayButton_Click);
            this.clusterColorButton.CheckOnClick = true;
            this.clusterColorButton.Checked = MeshView.ShowClusterColor;
            this.finalArrangementButton = new ToolStripButton("Final arrangement", null, displayButton_Click);
            this.finalArrangementButton.CheckOnClick = true;
            this.finalArrangementButton.Checked = MeshView.showFinalArrangement;
            this.sketchButton = new ToolStripButton("Sketch", null, sketchButton_Click);
            this.sketchButton.CheckOnClick = true;
            this.clearStrokesButton = new ToolStripButton("Clear strokes", null, (s, e) => ForEachNailView(v => v.ClearStrokes()));
            this.strokeColorButton = new ToolStripButton("Stroke colour", null, strokeColorButton_Click);

            this.toolStrip = new ToolStrip();
            this.toolStrip.Items.AddRange(new ToolStripItem[] {
                this.categoryBox, this.processButton, new ToolStripSeparator(),
                this.previousButton, this.nextButton, new ToolStripSeparator(),
                this.modelButton, this.clusterColorButton, this.finalArrangementButton, new ToolStripSeparator(),
                this.sketchButton, this.clearStrokesButton, this.strokeColorButton });

            // The fill view is added first, so it takes the space the docked controls leave.
            this.Controls.Add(this.meshView);
            this.Controls.Add(this.flowLayoutPanel);
            this.Controls.Add(this.outputBox);
            this.Controls.Add(this.toolStrip);
            this.ClientSize = new Size(1200, 800);
            this.Name = "FormMain";
            this.Text = "SmartArrangement";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region EVENTS
        private void processButton_Click(object sender, EventArgs e)
        {
            // The category must be set in opt before processing, which reads it.
            meshView.opt = new GraphMatchOption { ModelCategory = (ClassName)categoryBox.SelectedItem };
            meshView.ProcessWithDat();
            meshView.Refresh();
        }

        /// <summary>
        /// The model number stays within 0..count-1.
        /// </summary>
        private void ShowModel(int index)
        {
            if (meshView.currGraphs2Process == null) return;
            // Example: with 5 graphs, index 7 becomes 4 and -1 becomes 0; with none loaded, gindex
            // becomes 0.
            meshView.gindex = Math.Max(0, Math.Min(index, meshView.currGraphs2Process.Count - 1));
            meshView.GetCurrentGraph();
            meshView.Refresh();
        }

        /// <summary>
        /// One handler serves all three toggles and copies every toggle's state, so the flags
        /// cannot drift apart from the buttons.
        /// </summary>
        private void displayButton_Click(object sender, EventArgs e)
        {
            MeshView.showModel = modelButton.Checked;
            MeshView.ShowClusterColor = clusterColorButton.Checked;
            MeshView.showFinalArrangement = finalArrangementButton.Checked;
            meshView.Refresh();
            meshView.RefreshSubViews();
        }

        private void sketchButton_Click(object sender, EventArgs e)
        {
            ForEachNailView(ApplySketchState);
        }

        private void strokeColorButton_Click(object sender, EventArgs e)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                // On cancel the colour and the thumbnails stay unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    strokeColor = dialog.Color;
                    ForEachNailView(ApplySketchState);
                }
            }
        }

        /// <summary>
        /// A thumbnail takes the current Sketch state and, once one is chosen, the stroke colour.
        /// </summary>
        private void ApplySketchState(NailView view)
        {
            // Without Sketch checked, the view goes back to Viewing mode.
            view.CurrentMode = sketchButton.Checked ? NailView.EnumOperationMode.Sketching : NailView.EnumOperationMode.Viewing;
            if (strokeColor.HasValue) view.SetMainStrokeColor(strokeColor.Value);
        }

        private void ForEachNailView(Action<NailView> action)
        {
            foreach (Control c in flowLayoutPanel.Controls)
            {
                // Every control in the panel is cast to NailView, so adding any other control type
                // makes this throw.
                action((NailView)c);
            }
        }
        #endregion

        #region THUMBNAILS
        public void ClearFLowLayoutViews()
        {
            flowLayoutPanel.Controls.Clear();
        }

        public void AddMeshView2FlowLayout(NailView view)
        {
            // Applied before the view is added, so a new thumbnail starts in the current mode and
            // colour.
            ApplySketchState(view);
            flowLayoutPanel.Controls.Add(view);
        }

        /// <summary>
        /// Sizes the n thumbnails as squares, in as many columns as a square grid needs.
        /// </summary>
        public void SetNViewLayout(int n)
        {
            if (n < 1) return;
            // Example: 5 thumbnails need 3 columns; with a client width of 420 and a 17-pixel
            // scroll bar, each side is 403 / 3 − 6 = 128 pixels, and never less than 60.
            int columns = (int)Math.Ceiling(Math.Sqrt(n));
            int side = Math.Max(60, (flowLayoutPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth) / columns - 6);
            // Only views already in the panel are resized, so call this after adding them.
            foreach (Control c in flowLayoutPanel.Controls)
            {
                c.Size = new Size(side, side);
            }
        }
        #endregion
    }
}
