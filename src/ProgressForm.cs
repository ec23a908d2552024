/*
 * Shows a non-blocking progress dialog with a bar scaled from 0 to 1000. Callers set Label, call
 * UpdateCount in their work loop, and stop when it returns true, which happens once Cancel is
 * clicked and the form hides.
 */
using System;
using System.Windows.Forms;

namespace CalreDex
{
    public partial class ProgressForm : Form
    {
        int m_maxCount;
        bool m_isCancelled;
        public string Label
        {
            private get
            {
                return this.ddProgressLabel.Text;
            }
            set
            {
                this.ddProgressLabel.Text = value;
                // Repaints at once, because the caller's busy loop would otherwise delay painting.
                this.ddProgressLabel.Refresh();
            }
        }

        public ProgressForm(int maxCount)
        {
            InitializeComponent();
            this.m_maxCount = maxCount;
            this.m_isCancelled = false;
            UseWaitCursor = false;
            Cursor = Cursors.Arrow;
            ddProgressCancel.Click += CancelClicked;
            ddProgressCancel.UseWaitCursor = false;
            ddProgressBar.Minimum = 0;
            ddProgressBar.Maximum = 1000;
        }

        public bool UpdateCount(int count)
        {
            // Scales count to thousandths of m_maxCount and rounds it; count 1 of 3 gives 333.83,
            // which becomes 333.
            int pct = (int)((double)count / m_maxCount * 1000.0 + 0.5);
            ddProgressBar.Value = pct;
            ddProgressBar.Refresh();
            // Pumps pending messages so a Cancel click is handled inside the caller's loop and can
            // set the flag returned below.
            Application.DoEvents();
            return m_isCancelled;
        }

        void CancelClicked(object sender, System.EventArgs args)
        {
            m_isCancelled = true;
            Hide();
        }

        /// <summary>
        /// Wraps a raw window handle so it can be passed to Show as the owner.
        /// </summary>
        class WindowHandle : IWin32Window
        {
            IntPtr _hwnd;

            public WindowHandle(IntPtr h)
            {
                _hwnd = h;
            }

            public IntPtr Handle
            {
                get { return _hwnd; }
            }
        }

        /// <summary>
        /// Shows the form without blocking, owned by the host process's main window so it stays
        /// above that window; with no main window handle (Mono reports none) it has no owner.
        /// </summary>
        public void ShowModeless()
        {
            System.Diagnostics.Process p
              = System.Diagnostics.Process.GetCurrentProcess();

            IntPtr h = p.MainWindowHandle;
            WindowHandle hwnd = new WindowHandle(h);
            Show(h == IntPtr.Zero ? null : hwnd);
        }
    }
}
