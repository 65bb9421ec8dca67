/*
 * Drives the PLC client control through its hosting form and checks what a user would see: the
 * tabs, the settings boxes, the log list and log file, the status bar, collapsing, and the trial
 * licence ending. Private controls and handlers are reached by field and method name, so renaming
 * a private member of the control breaks these tests. Each test closes its control in a finally
 * block, so a failed assert never leaves a live control or its threads behind for the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OBDAFEN.FloatControl;
using OBDAFEN.PubVarFuncs;
using OBDAFEN.SiemensPlc;
using Xunit;

public class ControlTests
{
    [Fact]
    public void HostedControlShowsItsTabsAndFillsTheSettingsTab()
    {
        // Every value set before hosting should appear in the matching settings box, so this setup
        // checks the copy from properties to boxes that happens when the control is shown.
        vmS7Client c = H.Host(x => { x.IpAddr = "10.1.2.3"; x.Rack = 1; x.Slot = 3; x.CycleTime = 250; x.CurCpuType = "S7-1200"; });
        try
        {
            // The licence file must sit beside the control's assembly; the licence test below
            // rewrites this same file and restores it afterwards.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(vmS7Client).Assembly.Location), "uce.license")));
            // The tab texts and their order are fixed; other tests rely on this order, as index 1
            // is the connection tab and index 2 the settings tab.
            Assert.Equal(new[] { "S7Client", "VPLC Connection", "CONNECTION SET", "About" },
                H.F<TabControl>(c, "mainTabs").TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.Equal("10.1.2.3", H.F<TextBox>(c, "ipTextBox").Text);
            Assert.Equal("1", H.F<TextBox>(c, "rackBox").Text);
            Assert.Equal("3", H.F<TextBox>(c, "slotBox").Text);
            Assert.Equal("250", H.F<TextBox>(c, "cycleTimeBox").Text);
            Assert.Equal("S7-1200", H.F<ComboBox>(c, "cpuComboBox").Text);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void PropertiesSetOnAShownControlLandInTheirOwnBoxes()
    {
        vmS7Client c = H.Host();
        try
        {
            // These properties are set after the control is already shown, unlike the previous
            // test, so they take the path that updates live boxes.
            c.IpAddr = "127.0.0.9"; c.Slot = 4; c.CycleTime = 5; c.LogFilePath = "/tmp/plclog"; c.SaveToLogFile = true; c.EnableLog = false;
            H.Pump(() => false, 300);
            Assert.Equal("127.0.0.9", H.F<TextBox>(c, "ipTextBox").Text);
            Assert.Equal("4", H.F<TextBox>(c, "slotBox").Text);
            // A cycle time of 5 shows as 20, so a value that low is raised to 20 rather than kept.
            Assert.Equal("20", H.F<TextBox>(c, "cycleTimeBox").Text);
            Assert.Equal("/tmp/plclog", H.F<TextBox>(c, "logFolderBox").Text);
            Assert.True(H.F<CheckBox>(c, "logToFileCheck").Checked);
            Assert.False(H.F<CheckBox>(c, "enableLogCheck").Checked);
            // The properties still read back what was set, so setting them and updating the boxes
            // do not undo each other.
            Assert.Equal(4, c.Slot);
            Assert.Equal("127.0.0.9", c.IpAddr);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void ChoosingACpuSetsTheTypeAndLocksRackAndSlotForTheSmallOnes()
    {
        vmS7Client c = H.Host();
        try
        {
            ComboBox cpu = H.F<ComboBox>(c, "cpuComboBox");
            // Choosing an item in the combo box alone sets CurCpuType, with no other call.
            cpu.SelectedItem = "S7-200";
            Assert.Equal("S7-200", c.CurCpuType);
            // For S7-200 the rack box is disabled; choosing S7-1500 enables it again, checked here
            // through the slot box.
            Assert.False(H.F<TextBox>(c, "rackBox").Enabled);
            cpu.SelectedItem = "S7-1500";
            Assert.Equal("S7-1500", c.CurCpuType);
            Assert.True(H.F<TextBox>(c, "slotBox").Enabled);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void LogKeepsItsLimitWritesTheDailyFileAndClears()
    {
        // A fresh folder name per run keeps log files from earlier runs out of the line count, and
        // the folder is deleted in the finally block.
        string dir = Path.Combine(Path.GetTempPath(), "vmS7log" + Guid.NewGuid().ToString("N"));
        vmS7Client c = H.Host(x => { x.EnableLog = true; x.SaveToLogFile = true; x.LogFilePath = dir; x.MaxLogShownLines = 5; });
        try
        {
            ListBox log = H.F<ListBox>(c, "logListBox");
            for (int i = 0; i < 5; i++) c.ErrMsg = "message " + i;
            Assert.True(H.Pump(() => log.Items.Count == 5));
            // Lowering the limit from 5 to 3 takes effect on the next message: after message 5 the
            // list holds 3 items, and the newest is last.
            c.MaxLogShownLines = 3;
            c.ErrMsg = "message 5";
            Assert.True(H.Pump(() => log.Items.Count == 3 && log.Items[2].ToString().EndsWith("message 5")));
            // Comparing only the first two characters of the time avoids failing when the clock
            // ticks between logging and the check, unless the hour itself changes.
            Assert.StartsWith(DateTime.Now.ToLongTimeString().Substring(0, 2), H.F<ToolStripStatusLabel>(c, "statusLabel").Text);
            // The daily file is named after the control, then "_Tagging_", then today's date as
            // yyyyMMdd.
            string file = Path.Combine(dir, c.Name + "_Tagging_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // All six messages are in the file, including the three that were trimmed from the
            // list, so the shown-lines limit applies only to the list.
            Assert.Equal(6, File.ReadAllLines(file).Count(l => l.Contains(" : message ")));
            H.Call(c, "OnClearLogClick", null, EventArgs.Empty);
            Assert.Empty(log.Items);
            c.EnableLog = false;
            // With EnableLog off, a new ErrMsg adds nothing to the list.
            c.ErrMsg = "hidden";
            H.Pump(() => false, 200);
            Assert.Empty(log.Items);
        }
        finally { H.Close(c); Directory.Delete(dir, true); }
    }

    [Fact]
    public void PingButtonReportsTheAnswer()
    {
        vmS7Client c = H.Host(x => x.IpAddr = "127.0.0.1");
        try
        {
            c.PingInterval = 100;
            // With PingInterval at 100 the ping runs shortly after the timer restarts, and its
            // reply text goes to the status label.
            H.Call(c, "OnRestartPingTimer", null, EventArgs.Empty);
            ToolStripStatusLabel status = H.F<ToolStripStatusLabel>(c, "statusLabel");
            Assert.True(H.Pump(() => status.Text.StartsWith("Answered after")), status.Text);
            // The ping timer is off again after one answer, so a ping fires once per restart
            // rather than repeating.
            Assert.False(H.F<Timer>(c, "pingTimer").Enabled);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void CollapseShrinksToTheTabHeaderAndRestores()
    {
        // Dock is set to None because a docked control's height is set by its parent and could not
        // shrink.
        vmS7Client c = H.Host(x => x.Dock = DockStyle.None);
        try
        {
            int height = c.Height;
            c.Collapse = true;
            Assert.True(c.Collapse);
            // The collapsed height is the bottom of the first tab header plus the status bar, so
            // only the headers and status bar stay visible.
            Assert.Equal(H.F<TabControl>(c, "mainTabs").GetTabRect(0).Bottom + H.F<StatusStrip>(c, "statusBar").Height, c.Height);
            // Collapsing twice must not replace the saved full height with the collapsed one; the
            // restore below proves the first height was kept.
            c.Collapse = true;
            c.Collapse = false;
            Assert.Equal(height, c.Height);
            Assert.False(c.Collapse);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void AboutPageAndTabSelection()
    {
        vmS7Client c = H.Host();
        try
        {
            c.ShowAboutPage = false;
            Assert.True(H.Pump(() => !c.ShowAboutPage));
            c.ShowAboutPage = true;
            Assert.True(H.Pump(() => c.ShowAboutPage));
            Assert.Equal(4, H.F<TabControl>(c, "mainTabs").TabCount);
            // An index past the last tab is ignored, so selecting 7 after 2 leaves tab 2 selected.
            c.ShowTabPage(2);
            c.ShowTabPage(7);
            Assert.Equal(2, H.F<TabControl>(c, "mainTabs").SelectedIndex);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void TrialLicenceRunsAndEnds()
    {
        string path = Path.Combine(Path.GetDirectoryName(typeof(vmS7Client).Assembly.Location), "uce.license");
        // The licence file is kept in memory and written back in the outer finally block, so other
        // tests still find it as it was.
        string kept = File.ReadAllText(path);
        try
        {
            int days = 0;
            OBDAFEN.ActivationControls.vmLicenseVerification.ResetLicenseDate(path);
            // After the date is reset, IsLegalSoftware returns 1 and reports 30 days left.
            Assert.Equal(1, vmPubVarFuncs.IsLegalSoftware(ref days));
            Assert.Equal(30, days);
            // Moving today's date in the file back 31 days makes the trial expired, so
            // IsLegalSoftware returns -1.
            File.WriteAllText(path, File.ReadAllText(path).Replace(DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd")));
            Assert.Equal(-1, vmPubVarFuncs.IsLegalSoftware(ref days));
            var sim = H.Sim;
            vmS7Client c = H.Host(x => x.IpAddr = "127.0.0.1");
            Form host = c.FindForm();
            try
            {
                // When expired, the control still starts, but its activate button asks for
                // activation.
                Assert.Equal("Activate Product", H.F<Button>(c, "activateButton").Text);
                Assert.True(c.Start());
                System.Threading.Thread poll = H.F<System.Threading.Thread>(c, "pollThread"), monitor = H.F<System.Threading.Thread>(c, "monitorThread");
                // The 30-minute countdown, shortened to a few ticks: when it runs out the host's form closes.
                c.GetType().GetField("licenseCheckDelay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, -100);
                // Once the countdown runs out, the form that hosts the control is disposed within
                // five seconds.
                Assert.True(H.Pump(() => host.IsDisposed, 5000));
                // Both worker threads must end after the host closes, so an expired trial leaves
                // no thread running.
                Assert.True(poll.Join(2000) && monitor.Join(2000));
            }
            finally { host.Dispose(); }
            // A file that is not a licence also reads as not legal, and activation with an
            // arbitrary key is refused.
            File.WriteAllText(path, "not a licence");
            Assert.Equal(-1, vmPubVarFuncs.IsLegalSoftware(ref days));
            Assert.False(OBDAFEN.ActivationControls.vmLicenseVerification.Activate("ANY-KEY"));
        }
        finally { File.WriteAllText(path, kept); }
    }

    [Fact]
    public void HexTextAsTheGridShowsIt()
    {
        // Each comma-separated value becomes two's-complement hex of a fixed width: -2 as 16 bits
        // is FFFE and 10 is 000A; as 32 bits -1 is FFFFFFFF and 65536 is 00010000.
        Assert.Equal("FFFE,000A", vmPubVarFuncs.Int16ToHexString("-2,10"));
        Assert.Equal("FFFFFFFF,00010000", vmPubVarFuncs.Int32ToHexString("-1,65536"));
        // Byte values are two hex digits each, and HexStringValuesToString reverses this, turning
        // FF,10 back into 255,16.
        Assert.Equal("FF,10", vmPubVarFuncs.StringValuesToHexString("255,16"));
        Assert.Equal("255,16", vmPubVarFuncs.HexStringValuesToString("FF,10"));
    }

    [Fact]
    public void GridFloatsInItsOwnWindowAndDocksBack()
    {
        Form host = new Form { ClientSize = new System.Drawing.Size(420, 460) };
        Panel grid = new Panel { Bounds = new System.Drawing.Rectangle(4, 100, 299, 270) };
        host.Controls.Add(new Button());
        host.Controls.Add(grid);
        host.Show();
        try
        {
            // Attaching the grid panel as its own drag handle lets MakeFloatable move it into a
            // separate window.
            IFloaty f = new DockExtender(host).Attach(grid, grid, null);
            // The window width of 300 comes from the third argument.
            f.MakeFloatable(10, 20, 300, 200);
            Form window = grid.FindForm();
            Assert.NotSame(host, window);
            Assert.Equal(300, window.Width);
            // Closing the floating window returns the panel to the host with the Dock and Bounds
            // it had before it floated.
            window.Close();
            H.Pump(() => grid.Parent == host);
            Assert.Same(host, grid.Parent);
            Assert.Equal((DockStyle.None, new System.Drawing.Rectangle(4, 100, 299, 270)), (grid.Dock, grid.Bounds));
        }
        finally { host.Dispose(); }
    }
}
