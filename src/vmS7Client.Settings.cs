/*
 * Stores the control's connection and logging settings, handles the option controls on its
 * settings tab, and holds the ping, connection-monitor and logging helpers. LoadSettings picks one
 * of two INI files, and LoadIniFile fills the fields and then calls RefreshControlsFromSettings to
 * push them into the controls. The change handlers write edits back into the same fields, and
 * SaveSettings writes those fields to both files. MonitorConnection loops until cancellationSource
 * is cancelled, using Ping, Stop and Start to restore a dropped link while autoRecoverEnabled is
 * set. TryMapVariableType turns a Variable's memory area and data type into an S7.Net VarType.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using S7.Net;

namespace OBDAFEN.SiemensPlc
{
    public partial class vmS7Client : UserControl
    {
        //--- Eigene Events -----------------------------------------------
        #region Ping Timeout Handler
        private void OnPingTimerTick(object sender, EventArgs e)
        {
            // Ping fills retVal with the round-trip time, which is shown in milliseconds.
            long retVal;

            if (!Ping(out retVal))
            {
                statusLabel.Text = "No answer (send/receive timeout error)";
            }
            else
            {
                statusLabel.Text = "Answered after " + retVal.ToString() + " ms";
            }
            // The timer stops after one tick unless repeatPing is set, after the 1000th tick, or
            // on any tick while autoRecoverEnabled is set. With repeatPing set and auto recovery
            // off, it runs 1000 ticks and the count is then reset to 0.
            pingTickCount++;
            if ((!repeatPing || pingTickCount == 1000) || autoRecoverEnabled)
            {
                pingTimer.Stop();
                pingTickCount = 0;
            }
            // On the tick that stops the timer the count has already been reset, so the suffix
            // reads "/0".
            if (repeatPing)
            {
                statusLabel.Text += "/" + pingTickCount;
            }
        }
        private void OnRestartPingTimer(object sender, EventArgs e)
        {
            // The count is reset so that a restarted repeat run again gets the full 1000 ticks.
            pingTickCount = 0;
            pingTimer.Start();
        }
        private void OnRepeatPingChanged(object sender, EventArgs e)
        {
            // The checkbox feeds repeatPing, which keeps OnPingTimerTick from stopping the
            // timer.
            repeatPing = repeatPingCheckBox.Checked;
        }
		#endregion
		//--- Daten sonstiger Controls in Dialog schreiben -------
		#region Changed event handlers
        private void RefreshControlsFromSettings()
        {
            // Reverse lookup in CpuTypes from the enum value to its display name. SingleOrDefault
            // yields null when no name maps to cpuType and throws when more than one does.
            cpuComboBox.Text = CpuTypes.Where(item => item.Value == cpuType).Select(item => item.Key).SingleOrDefault();
            ipTextBox.Text = ipAddress;
            rackBox.Text = rack.ToString();
            slotBox.Text = slot.ToString();
            cycleTimeBox.Text = pollCycleMs.ToString();
            logToFileCheck.Checked = saveToLogFile;
            enableLogCheck.Checked = enableLog;
            logFolderBox.Text = logFilePath;
            maxLogLinesBox.Text = maxLogShownLines.ToString();
            verifyWritesCheckBox.Checked = verifyWrites;
            autoRecoverCheck.Checked = autoRecoverEnabled;
            showValuesCheckBox.Checked = showVariableContent;
            // The grids are redrawn after the fields have been copied into the controls.
            RefreshVariableGrid();
            RefreshGrid();
        }
		#endregion
		//--- Load Settings -----------------------------------------------
		#region Load Settings
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadSettings()
        {
            // The file names come from the control's Name, so each named instance has its own
            // pair; a control named "plc1" uses plc1_Settings.ini and plc1_Settings.bak.
            string settingsFile = Application.StartupPath + @"\" + this.Name + "_Settings.ini";
            string backupFile = Application.StartupPath + @"\" + this.Name + "_Settings.bak";

            // If only one of the two files exists, that one is loaded. If neither exists, nothing
            // is loaded and every field keeps its current value.
            if (!System.IO.File.Exists(settingsFile) || !System.IO.File.Exists(backupFile))
            {
                if (System.IO.File.Exists(settingsFile))
                    LoadIniFile(settingsFile);
                else if (System.IO.File.Exists(backupFile))
                    LoadIniFile(backupFile);
            }
            else
            {
                // Beide Dateien vorhanden: die größere wird geladen
                System.IO.FileInfo settingsInfo = new System.IO.FileInfo(settingsFile);
                System.IO.FileInfo backupInfo = new System.IO.FileInfo(backupFile);
                // When both files have the same length the backup is loaded. SaveSettings writes
                // identical content to both, so that is the usual case.
                if (settingsInfo.Length > backupInfo.Length)
                    LoadIniFile(settingsFile);
                else
                    LoadIniFile(backupFile);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool LoadIniFile(string fileName)
        {
            try
            {
                // Any failure here, including a missing section (config is then null), lands in
                // the catch below. Fields assigned before the failure keep their new values.
                Nini.Config.IConfigSource source = new Nini.Config.IniConfigSource(fileName);
                Nini.Config.IConfig config = source.Configs["Connection"];
                // An empty or missing CpuType falls back to "S7 300". A name that is not a
                // CpuTypes key falls back to CpuType.S7300 further down.
                string cpuName = config.Get("CpuType");
                if (string.IsNullOrEmpty(cpuName))
                    cpuName = "S7 300";
                ipAddress = config.Get("IpAddress");
                rack = (short)config.GetInt("Rack");
                slot = (short)config.GetInt("Slot");
                pollCycleMs = config.GetInt("CycleTime");
                saveToLogFile = config.GetBoolean("WriteLogFile");
                logFilePath = config.Get("LogFolder");
                enableLog = config.GetBoolean("ShowErrors");
                maxLogShownLines = config.GetInt("MaxLogFiles");
                autoRecoverEnabled = config.GetBoolean("AutoReconnect");
                monitorInterval = config.GetInt("MonitorInterval");
                // ShowDetails and PingTimeout are optional keys; when they are absent,
                // verifyWrites and pingTimeoutMs keep their previous values.
                if (config.GetKeys().Contains("ShowDetails"))
                    verifyWrites = config.GetBoolean("ShowDetails");
                if (config.GetKeys().Contains("PingTimeout"))
                    pingTimeoutMs = config.GetInt("PingTimeout");

                config = source.Configs["Variables"];
                // The list is cleared first, so a load replaces the variable set instead of
                // merging into it.
                variables.Clear();
                string[] keys = config.GetKeys();
                // Priority follows key order in the section: the first key gets 1, the second 2,
                // and so on. A repeated key is skipped, so the first entry wins and does not use
                // up a priority number.
                int priority = 1;
                foreach (string key in keys)
                {
                    if (variables.ContainsKey(key))
                        continue;
                    Variable variable = new Variable(config.Get(key));
                    variable.Priority = priority++;
                    variables.Add(key, variable);
                }
                // cpuType is set only after the variables are read, just before the controls are
                // refreshed.
                cpuType = CpuTypes.ContainsKey(cpuName) ? CpuTypes[cpuName] : CpuType.S7300;
                RefreshControlsFromSettings();
                // Creating the log folder is the last step; if it throws, the method returns false
                // even though the settings are already applied.
                if (!System.IO.Directory.Exists(logFilePath))
                    System.IO.Directory.CreateDirectory(logFilePath);
            }
            catch (Exception e)
            {
                ShowError(e.Message);
                return false;
            }
            return true;
        }
		#endregion
		//--- Save Settings -----------------------------------------------
		#region Save Settings
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSettings()
        {
            string settingsFile = Application.StartupPath + @"\" + this.Name + "_Settings.ini";
            string backupFile = Application.StartupPath + @"\" + this.Name + "_Settings.bak";
            // Both files receive the same content, so either one can stand in for the other when
            // LoadSettings runs.
            WriteIniFile(settingsFile);
            WriteIniFile(backupFile);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteIniFile(string fileName)
        {
            Nini.Config.IniConfigSource source = new Nini.Config.IniConfigSource();
            Nini.Config.IConfig config = source.AddConfig("Connection");
            // Written under the display name; LoadIniFile maps the name back to the enum through
            // CpuTypes.
            config.Set("CpuType", CpuTypes.Where(item => item.Value == cpuType).Select(item => item.Key).SingleOrDefault());
            config.Set("IpAddress", ipAddress);
            config.Set("Rack", rack);
            config.Set("Slot", slot);
            config.Set("CycleTime", pollCycleMs);
            config.Set("WriteLogFile", saveToLogFile);
            config.Set("LogFolder", logFilePath);
            config.Set("ShowErrors", enableLog);
            config.Set("MaxLogFiles", maxLogShownLines);
            config.Set("AutoReconnect", autoRecoverEnabled);
            config.Set("MonitorInterval", monitorInterval);
            config.Set("ShowDetails", verifyWrites);
            config.Set("PingTimeout", pingTimeoutMs);

            config = source.AddConfig("Variables");
            foreach (KeyValuePair<string, Variable> entry in variables)
            {
                // Each variable is stored as its ToString text, which LoadIniFile parses back with
                // new Variable(string).
                config.Set(entry.Key, entry.Value.ToString());
            }
            // Save overwrites any existing file of that name.
            source.Save(fileName);
        }
		#endregion
		//--- Methoden ----------------------------------------------------
		#region Methoden

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnIpTextChanged(object sender, EventArgs e)
        {
            ipAddress = ipTextBox.Text;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnRackTextChanged(object sender, EventArgs e)
        {
            // TryParse leaves 0 on non-numeric text, and negative values are raised to 0, so rack
            // is never below 0.
            short.TryParse(rackBox.Text, out rack);
            if (rack < 0)
                rack = 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnSlotTextChanged(object sender, EventArgs e)
        {
            // Same rule as for rack: unparsable or negative text gives slot 0.
            short.TryParse(slotBox.Text, out slot);
            if (slot < 0)
                slot = 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnCycleTimeTextChanged(object sender, EventArgs e)
        {
            // Unparsable text gives 0, which is then raised to 20, so the poll cycle is at least
            // 20 ms; "5" and "abc" both give 20.
            int.TryParse(cycleTimeBox.Text, out pollCycleMs);
            if (pollCycleMs < 20)
                pollCycleMs = 20;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnLogToFileChanged(object sender, EventArgs e)
        {
            saveToLogFile = logToFileCheck.Checked;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnableLogChanged(object sender, EventArgs e)
        {
            enableLog = enableLogCheck.Checked;
            // The other log controls are usable only while enableLogCheck is checked.
            logToFileCheck.Enabled = enableLog;
            logFolderBox.Enabled = enableLog;
            maxLogLinesBox.Enabled = enableLog;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnLogDirectoryChanged(object sender, EventArgs e)
        {
            logFilePath = logFolderBox.Text;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnMaxLogLinesChanged(object sender, EventArgs e)
        {
            // Unparsable or non-positive input gives 1, so at least one line is kept.
            int.TryParse(maxLogLinesBox.Text, out maxLogShownLines);
            if (maxLogShownLines < 1)
                maxLogShownLines = 1;
        }
        #region Minimize buttons handling
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnTabLayoutChanged(object sender, EventArgs e)
        {
            Rectangle tabRect = mainTabs.GetTabRect(0);
            // A 10×10 square whose left edge sits 14 px from the control's right edge, vertically
            // centred on the first tab header. A tab with Top 2 and Height 20 gives y = 2 + (20 -
            // 10) / 2 = 7.
            collapseButtonBounds = new Rectangle(this.Width - 14, tabRect.Top + (tabRect.Height - 10) / 2, 10, 10);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnCollapseButtonPaint(object sender, PaintEventArgs e)
        {
            // Hovering paints the button green, otherwise dark goldenrod. The full square shows
            // while expandedHeight is 0; otherwise a flat bar shows.
            if (collapseButtonBounds.Contains(mouseLocation))
            {
                if (expandedHeight == 0)
                    e.Graphics.FillRectangle(Brushes.Green, collapseButtonBounds);
                else
                {
                    Rectangle rect = collapseButtonBounds;
                    // Shrinking 3 px top and bottom turns the 10×10 square into a 10×4 bar while
                    // expandedHeight is nonzero.
                    rect.Inflate(0, -3);
                    e.Graphics.FillRectangle(Brushes.Green, rect);
                }
            }
            else
            {
                if (expandedHeight == 0)
                    e.Graphics.FillRectangle(Brushes.DarkGoldenrod, collapseButtonBounds);
                else
                {
                    Rectangle rect = collapseButtonBounds;
                    rect.Inflate(0, -3);
                    e.Graphics.FillRectangle(Brushes.DarkGoldenrod, rect);
                }
            }
            // The border is drawn in the control's own client coordinates.
            Rectangle ControlBorder = new Rectangle(Point.Empty, this.Size);
            // Shrinking by one pixel on every side keeps the outline inside the client area.
            ControlBorder.Inflate(-1, -1);
            e.Graphics.DrawRectangle(Pens.LightBlue, ControlBorder);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnCollapseButtonMouseMove(object sender, MouseEventArgs e)
        {
            mouseLocation = e.Location;
            // Only the button area (and children under it) is repainted, so the hover colour
            // follows the mouse without redrawing the whole control.
            this.Invalidate(collapseButtonBounds, true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnCollapseButtonClick(object sender, MouseEventArgs e)
        {
            // Clicks outside the button square are ignored.
            if (collapseButtonBounds.Contains(e.Location))
                Collapse = !Collapse;
        }
        #endregion
		#region * * * * * * * * * * * * C Y C L I C * * * * * * * * * * * * * * * * * * * * *

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void MonitorConnection()
        {
            DateTime lastCheck = DateTime.Now;
            // CheckCounter counts 50 ms sleeps between checks; monitorInterval 1000 gives 20
            // sleeps, about one second. Below 50 the reload value is 0, so every pass runs a
            // check.
            int CheckCounter = monitorInterval / 50;

            // Cancellation is tested once per 50 ms pass, so the loop ends within one sleep plus
            // any Ping, Stop or Start still running.
            while (!cancellationSource.Token.IsCancellationRequested)
            {
                Thread.Sleep(50);
                --CheckCounter;
                if (CheckCounter > 0)
					continue;
				CheckCounter = monitorInterval / 50;

				// lastCheck is set only once, so this guard only holds off checks during the first
				// 3 seconds of the loop.
				if ((DateTime.Now - lastCheck).TotalMilliseconds < 3000)
                    continue;

                // The loop keeps running while auto recovery is off, so switching it on later
                // takes effect without restarting the loop.
                if (!autoRecoverEnabled)
                    continue;       // Soll nicht automatisch verbinden

                long retVal; 
                // A failed ping stops the connection. A successful ping restarts the link only while
                // disconnected, so a live connection is left alone; a dropped link is stopped first,
                // since Start does nothing while the previous start is still active.
                if (!Ping(out retVal))
                    Stop();
                else
                {
                    if (!IsConnected)
                    {
                        Stop();
                        Start();
                    }
                }
            }
            // threadEndedSignal is set once the loop ends after cancellation.
            threadEndedSignal.Set();
            Console.WriteLine("Thread beendet");
        }
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		void WriteLogEntry(string msg)
        {
            // saveToLogFile alone decides whether entries reach a file.
            if (!saveToLogFile)
                return;     // Ausgabe in Datei nicht gewünscht

            try // Evt. Verzeichnis anlegen
            {
                // The folder is checked on every entry, so a folder deleted at run time is created
                // again.
                if (!System.IO.Directory.Exists(logFilePath))
                    System.IO.Directory.CreateDirectory(logFilePath);
            }
            catch (Exception e)
            {
                // A folder that cannot be created is reported straight into the log list, and the
                // entry is dropped.
                logListBox.Items.Add(DateTime.Now.ToString() + " DataFolderMissing. Creation failed: " + e.Message);
                return;
            }

            DateTime now = DateTime.Now;
            // One file per calendar day; a control named "plc1" writes to plc1_Tagging_ followed
            // by the yyyyMMdd date and ".log".
            string fileName = this.Name + "_Tagging_" + now.ToString("yyyyMMdd");
            fileName = logFilePath + @"\" + fileName + ".log";

            // syncRoot serializes writers, so entries from concurrent callers do not clash when
            // opening the same file.
            lock (syncRoot)
            {
                try
                {
                    // true opens in append mode, creating the file when missing.
                    // The writer is closed also when the write throws.
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, true))
                        sw.WriteLine(msg);
                }
                catch (Exception e)
                {
                    // Write errors go only to the console; the entry is lost.
                    Console.WriteLine(this.Name + "(Write msg) " + e.Message);
                }
            }

        }
        //-----------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowError(string msg)
        {
            // When enableLog is false, the message is dropped entirely.
            ErrorMessageInvoker BIM = new ErrorMessageInvoker();
            BIM.Owner = this;
            BIM.msg = msg;
            if (!enableLog)
                return;

            // Messages are prefixed with the local time in long format.
            BIM.msg = System.DateTime.Now.ToLongTimeString() + " : " + BIM.msg;
            // BeginInvoke queues AppendLogMessage on the control's UI thread and returns at once.
            // Before the handle exists the message is not shown.
            if (this.IsHandleCreated)
                this.BeginInvoke(new Action(BIM.AppendLogMessage));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnBrowseFileClick(object sender, EventArgs e)
        {
            // The dialog of the last click (or of InitializeComponent) is released first.
            fileDialog.Dispose();
            fileDialog = new OpenFileDialog();
            // Each new dialog starts in the folder currently typed into the log folder box.
            fileDialog.InitialDirectory = logFolderBox.Text;
            fileDialog.RestoreDirectory = true;
            fileDialog.FilterIndex = 1;

            if (fileDialog.ShowDialog() != DialogResult.OK)
                return;

            string fileName = fileDialog.FileName;

            string TempFolder = System.Environment.GetEnvironmentVariable("Temp");

            TempFolder = TempFolder + @"\" + System.IO.Path.GetFileName(fileName);
            // The chosen file is copied into the Temp folder, overwriting an earlier copy of the
            // same name, and Notepad opens the copy, so the chosen file itself is not edited.
            System.IO.File.Copy(fileName, TempFolder, true);
            System.Diagnostics.Process.Start("notepad.exe", TempFolder);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TruncateChildTextAccordingToControlWidth(ToolStripStatusLabel child, Control parent, bool appendEllipsis)
        {
            if (child.Size.Width > parent.Size.Width)
            {
                // The character count is scaled down by the width ratio times 1.1. A 300 px label
                // in a 200 px parent gives a ratio of 1.5; 66 characters become 66 / 1.65 = 40, or
                // 37 plus "..." with the ellipsis.
                decimal widthRatio = (decimal)child.Size.Width / (decimal)parent.Size.Width;
				const decimal FontPointToPixelRatio = 1.1m;
                int charsInClient = (int)((decimal)child.Text.Length / (FontPointToPixelRatio * widthRatio));
                if (appendEllipsis)
                    charsInClient -= 3;
                // Very short text with an ellipsis could go negative; clamping keeps Substring's
                // length valid.
                if (charsInClient < 0)
                    charsInClient = 0;
                child.Text = child.Text.Substring(0, charsInClient);
                if (appendEllipsis)
                    child.Text += "...";
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnReconnectChanged(object sender, EventArgs e)
        {
            autoRecoverEnabled = autoRecoverCheck.Checked;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnClearLogClick(object sender, EventArgs e)
        {
            logListBox.Items.Clear();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnActivateClick(object sender, EventArgs e)
        {
            // The button's caption decides which dialog opens: activation while it reads "Activate
            // Product", licence details otherwise.
            if (activateButton.Text == "Activate Product")
            {
                ActivationControls.ActivationForm aldng = new ActivationControls.ActivationForm();
                aldng.ShowDialog();
            }
            else
            {
                ActivationControls.LicenseInfoForm ldng = new ActivationControls.LicenseInfoForm(ActivationControls.vmLicenseVerification.License);
                ldng.ShowDialog();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCpuSelectionChanged(object sender, EventArgs e)
        {
            // The indexer throws KeyNotFoundException if the combo text is not a CpuTypes key.
            cpuType = CpuTypes[cpuComboBox.Text];
            switch (cpuType)
            {
                // S7-200 and Logo 0BA8 disable the rack and slot boxes; the other listed types
                // enable them. The stored rack and slot values are not changed.
                case CpuType.S7200:
                case CpuType.Logo0BA8:
                    rackBox.Enabled = false;
                    slotBox.Enabled = false;
                    break;
                case CpuType.S7300:
                case CpuType.S7400:
                    rackBox.Enabled = true;
                    slotBox.Enabled = true;
                    break;
                case CpuType.S71200:
                case CpuType.S71500:
                    rackBox.Enabled = true;
                    slotBox.Enabled = true;
                    break;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryMapVariableType(Variable v, out VarType S71200type)
        {
            // Byte is preset so the out value is defined even on a false return.
            S71200type = VarType.Byte;
            DataType datatype = DataType.DataBlock;
            // v.Device must name a DataType member; Enum.TryParse is case-sensitive here, and any
            // other text returns false.
            if (!Enum.TryParse<DataType>(v.Device, out datatype))
                return false;

            switch (datatype)
            {
				// Only data blocks accept Float and String. Input, Output and Memory allow just
				// bit and integer types, and anything else breaks out to the final false.
				case DataType.DataBlock:
					switch (v.Type)
                    {
                        case Variable.DataType.Byte:
							S71200type = VarType.Byte;
							return true;
                        case Variable.DataType.UInt16:
							S71200type = VarType.Word;
							return true;
                        case Variable.DataType.Int16:
							S71200type = VarType.Int;
							return true;
                        case Variable.DataType.UInt32:
							S71200type = VarType.DWord;
							return true;
                        case Variable.DataType.Int32:
							S71200type = VarType.DInt;
							return true;
                        case Variable.DataType.Bit:
							S71200type = VarType.Bit;
							return true;
                        case Variable.DataType.Float:
							S71200type = VarType.Real;
							return true;
                        case Variable.DataType.String:
							S71200type = VarType.StringEx;
							return true;
                        default:
                            // ErrMsg is set only on this path; other false returns leave it
                            // unchanged.
                            ErrMsg = "Cannot set data block/memory to this type: ";
                            return false;
                    }

                case DataType.Input:
					datatype = DataType.Input;
					switch (v.Type)
					{
						case Variable.DataType.Bit:
							S71200type = VarType.Bit;
							return true;
						case Variable.DataType.Byte:
							S71200type = VarType.Byte;
							return true;
						case Variable.DataType.UInt16:
							S71200type = VarType.Word;
							return true;
						case Variable.DataType.UInt32:
							S71200type = VarType.DWord;
							return true;
						case Variable.DataType.Int16:
							S71200type = VarType.Int;
							return true;
						case Variable.DataType.Int32:
							S71200type = VarType.DInt;
							return true;
					}
					break;
				case DataType.Output:
					datatype = DataType.Output;
					switch (v.Type)
					{
						case Variable.DataType.Bit:
							S71200type = VarType.Bit;
							return true;
						case Variable.DataType.Byte:
							S71200type = VarType.Byte;
							return true;
						case Variable.DataType.UInt16:
							S71200type = VarType.Word;
							return true;
						case Variable.DataType.UInt32:
							S71200type = VarType.DWord;
							return true;
						case Variable.DataType.Int16:
							S71200type = VarType.Int;
							return true;
						case Variable.DataType.Int32:
							S71200type = VarType.DInt;
							return true;
					}
					break;
				case DataType.Memory:
					datatype = DataType.Memory;
					switch (v.Type)
					{
						case Variable.DataType.Bit:
							S71200type = VarType.Bit;
							return true;
						case Variable.DataType.Byte:
							S71200type = VarType.Byte;
							return true;
						case Variable.DataType.UInt16:
							S71200type = VarType.Word;
							return true;
						case Variable.DataType.UInt32:
							S71200type = VarType.DWord;
							return true;
						case Variable.DataType.Int16:
							S71200type = VarType.Int;
							return true;
						case Variable.DataType.Int32:
							S71200type = VarType.DInt;
							return true;
					}
					break;
                // Timer and Counter map without looking at v.Type.
                case DataType.Timer:
                    datatype = DataType.Timer;
                    S71200type = VarType.Timer;
                    return true;
                case DataType.Counter:
                    datatype = DataType.Counter;
                    S71200type = VarType.Counter;
                    return true;

			}

            // Reached by unsupported types in Input, Output or Memory, and by any area the switch
            // does not list.
            return false;
        }
		#endregion

	}
}
