using System.Drawing;
using System.Windows.Forms;

namespace solvonix
{
    /// <summary>
    /// The "please wait" window shown while the card terminal works.
    /// </summary>
    public class WaitForm : Form
    {
        public Label lblInfo;

        public WaitForm()
        {
            lblInfo = new Label();
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.TextAlign = ContentAlignment.MiddleCenter;
            lblInfo.Font = new Font(FontFamily.GenericSansSerif, 14F);
            lblInfo.Text = "Please Wait";
            Controls.Add(lblInfo);
            ClientSize = new Size(420, 120);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Text = "Please Wait";
        }

        // Shown on a thread of its own: showing or hiding it from another thread is done on that thread.
        protected override void SetVisibleCore(bool value)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate { SetVisibleCore(value); }));
                return;
            }
            base.SetVisibleCore(value);
        }
    }
}
