/*
 * Checks that a vmS7Client's settings survive a save and load through the ini and bak files in the
 * startup folder. It also checks that loading picks the larger of the two files, taking the backup
 * when their sizes match, and that a malformed value is logged while earlier keys keep what they
 * loaded. Each test deletes both files before it starts and again in a finally block, so no run
 * sees files left by another.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBDAFEN.SiemensPlc;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Builds a settings path, e.g. name "vmS7SettingsPick" with ext "ini" gives
    /// vmS7SettingsPick_Settings.ini under the startup folder.
    /// </summary>
    static string File(string name, string ext) => Path.Combine(Application.StartupPath, name + "_Settings." + ext);

    static void Clean(string name)
    {
        // File.Delete does not throw for a missing file, so this also works before anything has
        // been saved.
        System.IO.File.Delete(File(name, "ini"));
        System.IO.File.Delete(File(name, "bak"));
    }

    [Fact]
    public void SavedSettingsLoadIntoASecondControl()
    {
        vmS7Client a = new vmS7Client { Name = "vmS7SettingsA", IpAddr = "127.0.0.5", Rack = 1, Slot = 3, CycleTime = 300, AutoRecover = true, CurCpuType = "S7-400" };
        a.AddVariable("DataBlock", 1, 2, "Speed", Variable.DataType.Int16, 0, 1, "line speed");
        a.AddVariable("DataBlock", 2, 0, "Flags", Variable.DataType.Bit, 3, 2, "");
        a.AddVariable("Memory", 0, 4, "Marker", Variable.DataType.UInt16, 0, 1, "");
        Clean(a.Name);
        try
        {
            a.SaveSettings();
            // A save writes the same text to both files, so the backup matches the ini right
            // afterwards.
            Assert.Equal(System.IO.File.ReadAllText(File(a.Name, "ini")), System.IO.File.ReadAllText(File(a.Name, "bak")));
            // Loaded before the form shows, as the example does, then reloaded while it shows.
            vmS7Client b = H.Host(x => { x.Name = a.Name; x.LoadSettings(); });
            try
            {
                // The second load must replace the first load's rows rather than add to them,
                // which the row count below checks.
                b.LoadSettings();
                H.Pump(() => false, 300);
                Assert.Equal(4, H.F<SourceGrid.Grid>(b, "variableGrid").RowsCount);
                Assert.Equal(("127.0.0.5", (short)1, (short)3, 300, true, "S7-400"), (b.IpAddr, b.Rack, b.Slot, b.CycleTime, b.AutoRecover, b.CurCpuType));
                // Variables must come back in the order they were added.
                Assert.Equal(new[] { "Speed", "Flags", "Marker" }, b.Variables.Keys);
                Assert.Equal("line speed", b.Variables["Speed"].Desc);
                Variable flags = b.Variables["Flags"];
                Assert.Equal(("DataBlock", 2, Variable.DataType.Bit, (byte)3, 2, 2), (flags.Device, flags.DB, flags.Type, flags.BitAddr, flags.Size, flags.Priority));
            }
            finally { H.Close(b); }
        }
        finally { Clean(a.Name); }
    }

    [Fact]
    public void LoadPicksTheLargerFileAndTheBackupOnEqualSizes()
    {
        const string name = "vmS7SettingsPick";
        Clean(name);
        try
        {
            vmS7Client a = new vmS7Client { Name = name, IpAddr = "127.0.0.1" };
            a.SaveSettings();
            string ini = System.IO.File.ReadAllText(File(name, "ini"));
            System.IO.File.WriteAllText(File(name, "bak"), ini.Replace("127.0.0.1", "127.0.0.2"));
            vmS7Client b = new vmS7Client { Name = name };
            b.LoadSettings();
            Assert.Equal("127.0.0.2", b.IpAddr);
            System.IO.File.WriteAllText(File(name, "ini"), ini.Replace("127.0.0.1", "127.0.0.33"));
            b.LoadSettings();
            Assert.Equal("127.0.0.33", b.IpAddr);
            // With the ini gone, only the backup remains to load.
            System.IO.File.Delete(File(name, "ini"));
            b.LoadSettings();
            Assert.Equal("127.0.0.2", b.IpAddr);
        }
        finally { Clean(name); }
    }

    [Fact]
    public void ABadValueIsReportedAndTheKeysBeforeItStay()
    {
        const string name = "vmS7SettingsBad";
        Clean(name);
        try
        {
            new vmS7Client { Name = name, IpAddr = "127.0.0.7" }.SaveSettings();
            string ini = System.IO.File.ReadAllText(File(name, "ini"));
            // The saved slot is 2, and "two" makes the ini longer than the unchanged backup, so
            // the file with the bad value is the one loaded.
            System.IO.File.WriteAllText(File(name, "ini"), ini.Replace("Slot = 2", "Slot = two") + "\n");
            vmS7Client b = H.Host(x => { x.Name = name; x.EnableLog = true; });
            try
            {
                b.LoadSettings();
                Assert.Equal("127.0.0.7", b.IpAddr);
                Assert.Equal(2, b.Slot);
                ListBox log = H.F<ListBox>(b, "logListBox");
                // On failure, the assertion message shows every log line joined by "|".
                Assert.True(H.Pump(() => log.Items.Cast<object>().Any(i => i.ToString().Contains("format"))), string.Join("|", log.Items.Cast<object>()));
            }
            finally { H.Close(b); }
        }
        finally { Clean(name); }
    }
}
