// The example host: a form with one vmS7Client at its top, pointed at the PLC address given as the
// first argument (127.0.0.1 for stubs/PlcSim).
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBDAFEN.SiemensPlc;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Form form = new Form { Text = "vmS7Client example", ClientSize = new System.Drawing.Size(420, 480) };
        vmS7Client plc = new vmS7Client { Name = "vmS7Client1", Dock = DockStyle.Top };
        form.Controls.Add(plc);
        // The address and the five DB 1 variables are set up only when no file named after the
        // control, here vmS7Client1_Settings.ini, exists in the start folder; when that file is
        // there, this whole block is skipped.
        if (!File.Exists(Path.Combine(Application.StartupPath, plc.Name + "_Settings.ini")))
        {
            plc.IpAddr = args.Length > 0 ? args[0] : "127.0.0.1";
            plc.AddVariable("DataBlock", 1, 0, "Speed", Variable.DataType.Int16, 0, 1, "");
            plc.AddVariable("DataBlock", 1, 2, "Counts", Variable.DataType.UInt16, 0, 2, "");
            plc.AddVariable("DataBlock", 1, 6, "Total", Variable.DataType.Int32, 0, 1, "");
            plc.AddVariable("DataBlock", 1, 10, "Temperature", Variable.DataType.Float, 0, 1, "");
            plc.AddVariable("DataBlock", 1, 14, "Running", Variable.DataType.Bit, 0, 1, "");
        }
        plc.LoadSettings();
        // This runs after LoadSettings, so an address given on the command line replaces whatever
        // IpAddr holds after loading, on every run and not only the first.
        if (args.Length > 0) plc.IpAddr = args[0];
        plc.OnDataChanged += (sender, e) =>
            Console.WriteLine("changed: " + string.Join("; ", e.ChangedVariables.Select(v => v.Name + "=" + v.Value)));
        // If SaveSettings writes the file checked above, later runs skip the setup block.
        form.FormClosing += (s, e) => plc.SaveSettings();
        Application.Run(form);
    }
}
