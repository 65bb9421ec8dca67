using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBDAFEN.FloatControl
{
    /// <summary>
    /// A control that can leave its place for a floating tool window and come back.
    /// </summary>
    public interface IFloaty
    {
        bool DockOnInside { get; set; }
        bool DockOnHostOnly { get; set; }
        void MakeFloatable(int x, int y, int width, int height);
    }

    /// <summary>
    /// Lets controls of a host float in their own window; closing the window docks them back.
    /// </summary>
    public class DockExtender
    {
        readonly Control host;

        public DockExtender(Control host)
        {
            this.host = host;
        }

        public IFloaty Attach(Control container, Control handle, Splitter splitter) => new Floaty(host, container);

        class Floaty : IFloaty
        {
            readonly Control host;
            readonly Control container;
            Form window;

            public Floaty(Control host, Control container)
            {
                this.host = host;
                this.container = container;
            }

            public bool DockOnInside { get; set; }
            public bool DockOnHostOnly { get; set; }

            public void MakeFloatable(int x, int y, int width, int height)
            {
                if (window != null) { window.Activate(); return; }
                Control parent = container.Parent;
                int index = parent.Controls.GetChildIndex(container);
                Rectangle bounds = container.Bounds;
                DockStyle dock = container.Dock;
                window = new Form
                {
                    Text = container.Text,
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = new Rectangle(x, y, width, height),
                    ShowInTaskbar = false,
                };
                container.Dock = DockStyle.Fill;
                window.Controls.Add(container);
                window.FormClosing += (s, e) =>
                {
                    // The window stops laying out, so the container's former bounds reach its
                    // native window before its dock and parent come back.
                    window.SuspendLayout();
                    window = null;
                    container.Bounds = bounds;
                    container.Dock = dock;
                    parent.Controls.Add(container);
                    parent.Controls.SetChildIndex(container, index);
                };
                window.Show(host.FindForm());
            }
        }
    }
}
