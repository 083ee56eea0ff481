using System;
using System.Windows.Forms;

namespace SmartArrangement
{
    public static class Program
    {
        private static FormMain formMain;

        /// <summary>
        /// The view that last got a mouse press.
        /// </summary>
        public static MeshView CurrentActiveView;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(GetFormMain());
        }

        /// <summary>
        /// The one main form, made on first use.
        /// </summary>
        public static FormMain GetFormMain()
        {
            if (formMain == null || formMain.IsDisposed)
            {
                formMain = new FormMain();
            }
            return formMain;
        }

        public static void OutputText(string text, bool newLine)
        {
            GetFormMain().outputBox.AppendText(newLine ? text + Environment.NewLine : text);
        }
    }
}
