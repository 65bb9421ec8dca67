/*
 * Runs the PLC client control against a loopback PLC whose data block bytes the tests set
 * directly. The tests cover polling, change events, reads and writes with read-back, value
 * parsing, how variables are grouped into read blocks, simulation mode, ping, and automatic
 * reconnection after the link drops. Values go in through Poke and are read back either from the
 * same bytes or through Get and the variable grid. A grid cell at [row, 2] is the shown value of
 * the variable in that row.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OBDAFEN.SiemensPlc;
using Xunit;

public class S7Tests
{
    /// <summary>
    /// Setup runs after the loopback address and a 20 ms cycle are set, so a test can override
    /// either; tab 1 is the connection tab.
    /// </summary>
    static vmS7Client Connected(Action<vmS7Client> setup)
    {
        var sim = H.Sim;
        vmS7Client c = H.Host(x => { x.IpAddr = "127.0.0.1"; x.CycleTime = 20; setup(x); });
        c.ShowTabPage(1);
        return c;
    }

    static void Poke(int db, int start, params byte[] bytes)
    {
        byte[] mem = H.Sim.DB(db);
        // The lock on the array keeps a poll from reading a half-written value while bytes are
        // copied in at the given start.
        lock (mem) bytes.CopyTo(mem, start);
    }

    [Fact]
    public void ConnectPollsAndRaisesChanges()
    {
        // Speed at byte 0 is zero, and Counts, two UInt16 values at byte 2, reads as "1,2".
        Poke(1, 0, 0, 0, 0, 1, 0, 2);
        var changes = new ConcurrentQueue<string>();
        vmS7Client c = Connected(x =>
        {
            x.ShowVariableContent = true;
            x.AddVariable("DataBlock", 1, 0, "Speed", Variable.DataType.Int16, 0, 1, "");
            x.AddVariable("DataBlock", 1, 2, "Counts", Variable.DataType.UInt16, 0, 2, "");
            x.OnDataChanged += (s, e) => { foreach (var v in e.ChangedVariables) changes.Enqueue(v.Name + "=" + v.Value); };
        });
        try
        {
            Button action = H.F<Button>(c, "actionButton");
            H.Call(c, "OnConnectClick", null, EventArgs.Empty);
            Assert.Equal("Stop", action.Text);
            Assert.True(c.IsConnected);
            Assert.True(H.Pump(() => changes.Contains("Counts=1,2")));
            // Writing 0,42 to bytes 0 and 1 makes the big-endian Int16 Speed 42; the next poll
            // raises a change with that value.
            Poke(1, 0, 0, 42);
            Assert.True(H.Pump(() => changes.Contains("Speed=42")));
            Assert.Equal("42", c.Get("Speed", true));
            // The lookup by "ount" finds Counts, so a name fragment can match, while an unknown
            // name returns "".
            Assert.Equal("1,2", c.Get("ount"));
            Assert.Equal("", c.Get("Missing"));
            Assert.True(H.Pump(() => "42".Equals(H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value)));
            H.F<CheckBox>(c, "hexCheckBox").Checked = true;
            // With hex on, 42 shows as 002A, four digits for an Int16.
            Assert.Equal("002A", H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value);
            H.F<CheckBox>(c, "showValuesCheckBox").Checked = false;
            Assert.False(c.ShowVariableContent);
            // Turning show values off clears the cell and sets ShowVariableContent to false.
            Assert.Equal("", H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value);
            // The same button toggles: a second click stops the connection and changes its text
            // back to Start.
            H.Call(c, "OnConnectClick", null, EventArgs.Empty);
            Assert.False(c.IsConnected);
            Assert.Equal("Start", action.Text);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void WritesAreReadBackAndParsed()
    {
        vmS7Client c = Connected(x =>
        {
            // A one-minute cycle means polling does not refresh values during the test, so the
            // values checked come from the writes and their read-back.
            x.CycleTime = 60000;
            x.ShowVariableContent = true;
            x.AddVariable("DataBlock", 1, 20, "Counts", Variable.DataType.UInt16, 0, 2, "");
            x.AddVariable("DataBlock", 1, 24, "Flag", Variable.DataType.Bit, 3, 1, "");
            x.AddVariable("DataBlock", 1, 26, "Temp", Variable.DataType.Float, 0, 1, "");
            x.AddVariable("DataBlock", 1, 30, "Label", Variable.DataType.String, 0, 8, "");
        });
        try
        {
            H.F<CheckBox>(c, "verifyWritesCheckBox").Checked = true;
            Assert.True(c.Start());
            // Counts holds two elements; with verify on, Set returns true only after the value is
            // read back.
            Assert.True(c.Set("Counts", "1,40000", true));
            Assert.Equal("1,40000", c.Get("Counts"));
            Assert.True(H.Pump(() => "1,40000".Equals(H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value)));
            Assert.True(c.Set("Flag", "True", true));
            Assert.Equal("True", c.Get("Flag"));
            Assert.True(c.Set("Temp", 1.5f, true));
            Assert.True(c.Set("Label", "abc", true));
            // Bytes from 20 upward: Counts 1 and 40000 as 00 01 9C 40; Flag bit 3 of byte 24 set
            // gives 8; 1.5f as a big-endian float is 3F C0 00 00; Label begins with its maximum
            // length 8, its current length 3, then 'a'.
            Assert.Equal(new byte[] { 0, 1, 0x9C, 0x40, 8, 0, 0x3F, 0xC0, 0, 0, 8, 3, (byte)'a' }, H.Sim.DB(1).Skip(20).Take(13));
            H.F<TextBox>(c, "valueTextBox").Text = "7,9";
            c._strSelectedVariableName = "Counts";
            // Return in the value box writes the box text to the selected variable, here 7 and 9
            // into Counts.
            H.Call(c, "HandleKeyDown", null, new KeyEventArgs(Keys.Return));
            Assert.Equal(new byte[] { 0, 7, 0, 9 }, H.Sim.DB(1).Skip(20).Take(4));
            Assert.True(H.Pump(() => "7,9".Equals(H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value)));
            // A value that no longer fits its type reads as empty.
            c.Variables["Counts"].Type = Variable.DataType.UInt32;
            Assert.Equal("", c.Get("Counts"));
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void SetRejectsBadElementsAndUnknownNames()
    {
        // Speed's two Int16 values are 5 and 6, and the failed writes below must leave them as
        // they are.
        Poke(1, 40, 0, 5, 0, 6);
        vmS7Client c = Connected(x =>
        {
            x.AddVariable("DataBlock", 1, 40, "Speed", Variable.DataType.Int16, 0, 2, "");
            x.AddVariable("DataBlock", 1, 44, "Level", Variable.DataType.Int16, 0, 1, "");
        });
        try
        {
            Assert.True(c.Start());
            // One element that does not parse rejects the whole value, so nothing is written.
            Assert.False(c.Set("Speed", "7,x"));
            Assert.False(c.Set("Speed", "abc"));
            // Written only after everything queued before it.
            Assert.True(c.Set("Level", "3", true));
            // Bytes 40 to 43 still hold 5 and 6, and Level at 44 now holds 3.
            Assert.Equal(new byte[] { 0, 5, 0, 6, 0, 3 }, H.Sim.DB(1).Skip(40).Take(6));
            Assert.False(c.Set("Nope", "1"));
            // An unknown name puts its error text into ErrMsg.
            Assert.Equal("can not find variable name: Nope", c.ErrMsg);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void VariablePastItsDbEndIsInvalidAndNotRead()
    {
        Poke(2, 0, 0, 5);
        vmS7Client c = Connected(x =>
        {
            x.ShowVariableContent = true;
            x.AddVariable("DataBlock", 2, 0, "Inside", Variable.DataType.Int16, 0, 1, "");
            // Outside, an Int32 at byte 14 of DB 2, does not fit in that DB as served here, so it
            // is marked invalid while Inside is still read.
            x.AddVariable("DataBlock", 2, 14, "Outside", Variable.DataType.Int32, 0, 1, "");
        });
        try
        {
            Assert.True(c.Start());
            Assert.True(H.Pump(() => c.Get("Inside") == "5"));
            Assert.False(c.Variables["Outside"].IsValid);
            Assert.Equal("", c.Get("Outside"));
            // The invalid variable's row, row 2, is painted red in the grid.
            Assert.True(H.Pump(() => H.F<SourceGrid.Grid>(c, "variableGrid")[2, 2].View.ForeColor == System.Drawing.Color.Red));
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void BlocksSpanFromTheLowestStartToTheFurthestEnd()
    {
        vmS7Client c = new vmS7Client();
        c.AddVariable("DataBlock", 1, 20, "Total", Variable.DataType.Int32, 0, 1, "");
        c.AddVariable("DataBlock", 1, 10, "Speed", Variable.DataType.Int16, 0, 1, "");
        c.AddVariable("DataBlock", 1, 30, "Text", Variable.DataType.String, 0, 8, "");
        c.AddVariable("DataBlock", 2, 40, "Level", Variable.DataType.Int16, 0, 1, "");
        c.AddVariable("Input", 0, 0, "Switch", Variable.DataType.Byte, 0, 1, "");
        c.AddVariable("Memory", 0, 4, "Marker", Variable.DataType.Int16, 0, 1, "");
        // The variables are grouped into blocks per device and DB, and a test can call this
        // grouping without a connection.
        H.Call(c, "RebuildDeviceGroups");
        Func<string, int, object> block = (device, db) => H.F<IDictionary>(H.F<IDictionary>(c, "deviceAreas")[device], "VarsPerDB")[db];
        // DB 1 spans from its lowest start, 10, to its furthest end: the string at 30 with size 8
        // takes 10 bytes and ends at 40, so the length is 30 and the block holds all three
        // variables.
        Assert.Equal((10, 30, 3), (H.F<int>(block("DataBlock", 1), "Offset"), H.F<int>(block("DataBlock", 1), "Length"), H.F<IList>(block("DataBlock", 1), "Variables").Count));
        // Each DB and each device has a block of its own, from its own lowest start.
        Assert.Equal((40, 2), (H.F<int>(block("DataBlock", 2), "Offset"), H.F<int>(block("DataBlock", 2), "Length")));
        // The Input byte gives a block of length 1 at 0, and the Memory Int16 at 4 gives a block
        // of length 2.
        Assert.Equal((0, 1), (H.F<int>(block("Input", 0), "Offset"), H.F<int>(block("Input", 0), "Length")));
        Assert.Equal((4, 2, "Marker"), (H.F<int>(block("Memory", 0), "Offset"), H.F<int>(block("Memory", 0), "Length"), H.F<IList<Variable>>(block("Memory", 0), "Variables").Single().Name));
    }

    [Fact]
    public void StartFailsWhereNoPlcAnswers()
    {
        vmS7Client c = H.Host(x => x.IpAddr = "127.0.0.2");
        try
        {
            Button action = H.F<Button>(c, "actionButton");
            H.Call(c, "OnConnectClick", null, EventArgs.Empty);
            // After two clicks the status shows Start(Failed) and the control is not connected, so
            // a failed start leaves the control disconnected.
            H.Call(c, "OnConnectClick", null, EventArgs.Empty);
            Assert.Equal("Start(Failed)", H.F<ToolStripStatusLabel>(c, "statusLabel").Text);
            Assert.False(c.IsConnected);
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void SimulateShowsAndRaisesWritesWithoutAPlc()
    {
        var changes = new ConcurrentQueue<string>();
        vmS7Client c = H.Host(x =>
        {
            // With Simulate on, reads and writes succeed although nothing answers at the
            // configured address.
            x.IpAddr = "127.0.0.2"; x.CycleTime = 20; x.Simulate = true; x.ShowVariableContent = true;
            x.AddVariable("DataBlock", 1, 0, "Speed", Variable.DataType.Int16, 0, 1, "");
            x.AddVariable("DataBlock", 1, 2, "Mode", Variable.DataType.Byte, 0, 1, "");
            x.OnDataChanged += (s, e) => { foreach (var v in e.ChangedVariables) changes.Enqueue(v.Name + "=" + v.Value); };
        });
        try
        {
            Assert.True(c.Start());
            Assert.True(c.Set("Mode", "7", true));
            Assert.Equal("7", c.Get("Mode"));
            Assert.True(c.IsConnected);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(c.Set("Speed", (short)5, true));
            // A simulated write with read-back must finish within 900 ms, well below a real
            // connection timeout.
            Assert.True(watch.ElapsedMilliseconds < 900, watch.ElapsedMilliseconds + " ms");
            Assert.Equal("5", c.Get("Speed"));
            // Writing 5 again is not a change, so exactly one change event carries Speed=5, while
            // 6 raises another.
            Assert.True(c.Set("Speed", (short)5, true));
            Assert.True(c.Set("Speed", (short)6, true));
            Assert.True(H.Pump(() => changes.Contains("Speed=6") && "6".Equals(H.F<SourceGrid.Grid>(c, "variableGrid")[1, 2].Value)));
            Assert.Single(changes, "Speed=5");
        }
        finally { H.Close(c); }
    }

    [Fact]
    public void PingAnswersOnlyForAnAddress()
    {
        vmS7Client c = new vmS7Client { IpAddr = "127.0.0.1" };
        Assert.True(c.Ping(out long t));
        Assert.True(t >= 0);
        // An address with a part above 255 and only three parts is not a valid IPv4 address, so
        // Ping returns false.
        c.IpAddr = "300.1.1";
        Assert.False(c.Ping(out t));
    }

    [Fact]
    public void LineMonitorBringsTheLinkBack()
    {
        // AutoRecover with a 100 ms monitor interval lets the line monitor reconnect soon after
        // the PLC returns.
        vmS7Client c = Connected(x => { x.AutoRecover = true; x.MonitorInterval = 100; x.AddVariable("DataBlock", 1, 0, "Speed", Variable.DataType.Int16, 0, 1, ""); });
        Form host = c.FindForm();
        try
        {
            Assert.True(c.Start());
            H.Sim.Stop();
            // Once the PLC stops answering, the control reports the link as down within five
            // seconds.
            Assert.True(H.Pump(() => !c.IsConnected, 5000));
            H.Sim.Start();
            Assert.True(H.Pump(() => c.IsConnected, 15000));
            // After reconnecting, polling resumes and Speed reads a value again.
            Assert.True(H.Pump(() => c.Get("Speed") != "", 3000));
            Thread poll = H.F<Thread>(c, "pollThread"), monitor = H.F<Thread>(c, "monitorThread");
            // Disposing the host ends both the poll thread and the monitor thread, and the control
            // stays disconnected afterwards.
            host.Dispose();
            Assert.True(poll.Join(2000) && monitor.Join(2000));
            H.Pump(() => false, 500);
            Assert.False(c.IsConnected);
        }
        finally { host.Dispose(); }
    }
}
