/*
 * A fixed dialog that shows the read-only machine code from vmLicenseVerification and takes a key
 * from the user. On the Activate click it passes the trimmed key to vmLicenseVerification.Activate
 * and shows whether that returned true.
 */
using System;
using System.Windows.Forms;

namespace OBDAFEN.ActivationControls
{
    /// <summary>
    /// Shows this machine's code, takes an activation key and asks the licence server.
    /// </summary>
    public class ActivationForm : Form
    {
        readonly TextBox keyBox = new TextBox { Dock = DockStyle.Top };
        readonly Label result = new Label { Dock = DockStyle.Fill };

        public ActivationForm()
        {
            Text = "Activate Product";
            ClientSize = new System.Drawing.Size(320, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Button activate = new Button { Text = "Activate", Dock = DockStyle.Bottom };
            activate.Click += OnActivateClick;
            // Docked controls are laid out from the last added to the first. The last top-docked
            // control ends up highest, so from the top they read: machine code label, machine
            // code, key label, key box. The fill label takes what is left.
            Controls.Add(result);
            Controls.Add(keyBox);
            Controls.Add(new Label { Text = "Key:", Dock = DockStyle.Top });
            Controls.Add(new TextBox { Text = vmLicenseVerification.MachineCode, ReadOnly = true, Dock = DockStyle.Top });
            Controls.Add(new Label { Text = "Machine code:", Dock = DockStyle.Top });
            Controls.Add(activate);
        }

        void OnActivateClick(object sender, EventArgs e)
        {
            result.Text = vmLicenseVerification.Activate(keyBox.Text.Trim())
                ? "Activated." : "The licence server refused the activation.";
        }
    }
}
