/*
 * A fixed OK dialog that shows a LicenseInfo as four lines of text, or a fallback message when it
 * is given null.
 */
using System;
using System.Windows.Forms;
using OBDAFEN.License;

namespace OBDAFEN.ActivationControls
{
    /// <summary>
    /// Shows the licence record and the trial days left.
    /// </summary>
    public class LicenseInfoForm : Form
    {
        public LicenseInfoForm(LicenseInfo license)
        {
            Text = "License";
            ClientSize = new System.Drawing.Size(320, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Label info = new Label { Dock = DockStyle.Fill, Padding = new Padding(10) };
            // Null is tested first because every other part reads from license. A negative
            // DaysLeft shows as 0, so -3 prints "Days left: 0".
            info.Text = license == null ? "No readable licence file."
                : "Machine code: " + license.MachineCode + "\r\nTrial started: " + license.StartDate.ToShortDateString()
                  + "\r\nActivated: " + license.Activated + "\r\nDays left: " + Math.Max(0, license.DaysLeft);
            Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(info);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
