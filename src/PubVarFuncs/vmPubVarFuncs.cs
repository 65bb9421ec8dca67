using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using OBDAFEN.ActivationControls;

namespace OBDAFEN.PubVarFuncs
{
    /// <summary>
    /// Shared helpers of the OBDAFEN controls: designer detection, the licence check, hex text.
    /// </summary>
    public static class vmPubVarFuncs
    {
        /// <summary>
        /// True inside a forms designer: the control or one of its parents is sited in design mode.
        /// </summary>
        public static bool IsDesignerHosted(Control control)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return true;
            for (Control c = control; c != null; c = c.Parent)
                if (c.Site != null && c.Site.DesignMode)
                    return true;
            return false;
        }

        /// <summary>
        /// 0: a USB dongle is present; 2: an activated licence; 1: the trial runs, with days set to
        /// the days left; -1: the trial is over or the licence file cannot be read.
        /// </summary>
        public static int IsLegalSoftware(ref int days)
        {
            if (StandIns.UsbDongle.IsPresent)
                return 0;
            return vmLicenseVerification.Check(ref days);
        }

        public static string HexByte(byte b) => b.ToString("X2");

        public static string HexWord(ushort w) => w.ToString("X4");

        /// <summary>
        /// Each comma-separated element as 4 hex digits ("-2,10" gives "FFFE,000A"); an element that
        /// is no number stays as it is.
        /// </summary>
        public static string Int16ToHexString(string value) => Convert(value, v => ((ushort)v).ToString("X4"));

        public static string Int32ToHexString(string value) => Convert(value, v => ((uint)v).ToString("X8"));

        public static string StringValuesToHexString(string value) => Convert(value, v => v.ToString("X"));

        public static string HexStringValuesToString(string value) =>
            string.Join(",", (value ?? "").Split(',').Select(e =>
                long.TryParse(e.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long v) ? v.ToString() : e));

        static string Convert(string value, Func<long, string> format) =>
            string.Join(",", (value ?? "").Split(',').Select(e => long.TryParse(e.Trim(), out long v) ? format(v) : e));

        /// <summary>
        /// Releases the USB dongle.
        /// </summary>
        public static void CloseUsbDog() => StandIns.UsbDongle.Close();
    }
}
