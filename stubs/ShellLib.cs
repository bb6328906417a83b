// Stand-in for ShellLib, an outside shell library that no registry serves, whose
// ApplicationDesktopToolbar registers a form as a Windows app bar. Here the form is only docked to
// the bottom of the primary screen, the one Edge that MainForm sets, and kept on top.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShellLib
{
    public enum AppBarEdges
    {
        Bottom
    }

    public class ApplicationDesktopToolbar : Form
    {
        public AppBarEdges Edge { get; set; }

        /// <summary>
        /// Leaves out WS_EX_DLGMODALFRAME (set by ShowIcon = false), for which Mono draws a frame
        /// inside a borderless form; an app bar has none.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ExStyle &= ~0x1;
                return createParams;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Bounds = new Rectangle(screen.Left, screen.Bottom - Height, screen.Width, Height);
            base.OnLoad(e);
        }
    }
}
