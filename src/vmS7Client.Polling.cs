/*
 * Connects a user control to an S7 controller through S7.Net and Sharp7, shows the registered
 * variables in a SourceGrid table, and keeps their values current from a background poll thread.
 * Start opens the Plc connection, hands its TcpClient to a Sharp7 client and launches PollLoop.
 * Stop and CloseThreads cancel that loop and wait on threadEndedSignal before closing. On each 20
 * ms tick PollLoop drains the write queue, and every pollCycleMs/20 ticks it reads all data
 * blocks, or applies simulated writes, while holding the deviceAreas lock. Changed values reach
 * the grid through BeginInvoke and reach OnDataChanged handlers through pool tasks, and readSignal
 * and writeDoneSignal mark finished read and write passes for callers that wait on them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using System.Diagnostics;
using System.ComponentModel;

using SourceGrid;
using SourceGrid.Cells;
using SourceGrid.Cells.Controllers;

using Sharp7;
using S7.Net;
namespace OBDAFEN.SiemensPlc
{
	#region S7 Client
	/// <summary>
	/// S7プロトコルでデバイスとやりとりするコンポーネント OBDAFEN.SiemensPlc.vmS7Client クラスです
	/// </summary>
	public partial class vmS7Client : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// 指定ブロックの情報を取得し、MC7サイズを返します。
		/// </summary>
		/// <param name="block">ブロック種別</param>
		/// <param name="index">ブロック番号</param>
		/// <returns>MC7サイズ、失敗時は -1</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int GetBlockInfo(int block, int index) {
			// Simulation leaves s7Client null, so in that mode this returns -1, the same value a
			// failed GetAgBlockInfo produces.
			if (s7Client == null || !s7Client.Connected) return -1;
			byte[] dbBuf = new byte[100];
			s7Client.DBRead(1, 0, 2, dbBuf);

			S7Client.S7BlockInfo bInfo = new S7Client.S7BlockInfo ();

			// GetAgBlockInfo fills bInfo by reference. Its code goes to ReportError before it is
			// tested, so a nonzero code is reported and then yields -1.
			int Result = s7Client.GetAgBlockInfo (block, index, ref bInfo);
			ReportError (Result);
			if (Result == 0) {
				string Info = "";
				Info += "Block type: " + OBDAFEN.PubVarFuncs.vmPubVarFuncs.HexByte ((Byte)bInfo.BlkType) + " \r\n";
				Info += "Block number: " + Convert.ToString (bInfo.BlkNumber)+" \r\n";
				Info += "Block language: " + OBDAFEN.PubVarFuncs.vmPubVarFuncs.HexByte ((Byte)bInfo.BlkLang) + " \r\n";
				Info += "Block flags: " + OBDAFEN.PubVarFuncs.vmPubVarFuncs.HexByte ((Byte)bInfo.BlkFlags) + " \r\n";
				Info += "MC7 size: " + Convert.ToString (bInfo.MC7Size) + " bytes \r\n";
				Info += "Load memory size: " + Convert.ToString (bInfo.LoadSize) + " byte \r\n";
				Info += "Local data: " + Convert.ToString (bInfo.LocalData) + " byte \r\n";
				Info += "SBB length: " + Convert.ToString (bInfo.SBBLength) + " byte \r\n";
				Info += "Checksum: " + OBDAFEN.PubVarFuncs.vmPubVarFuncs.HexWord ((UInt16)bInfo.CheckSum) + " \r\n";
				Info += "Version: " + Convert.ToString (bInfo.Version) + " \r\n";
				Info += "Code date: " + bInfo.CodeDate + " \r\n";
				Info += "Interface date: " + bInfo.IntfDate + " \r\n";
				Info += "Author: " + bInfo.Author + " \r\n";
				Info += "Family: " + bInfo.Family + " \r\n";
				Info += "Header: " + bInfo.Header + " \r\n";
				return bInfo.MC7Size;
			} else
				return -1;
		}

		#region REQUEST

		/// <summary>
		/// 変数一覧をグリッドに再表示します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RefreshVariableGrid()
		{
			// RebuildDeviceGroups and UpdateVariableValidity run under the deviceAreas lock, which
			// PollLoop also holds while reading, so a poll pass never walks a half-rebuilt set of
			// areas.
			lock (deviceAreas)
			{
				RebuildDeviceGroups();

				UpdateVariableValidity();
			}

			// Old rows go first, and new rows are appended at RowsCount, so the grid follows the
			// enumeration order of variables.
			RemoveVariableRows();

			// One controller instance is shared by every cell created below.
			GridRowController rowController = new GridRowController (this);

			foreach (var kvp in variables) {
				int i = variableGrid.RowsCount;
				variableGrid.Rows.Insert (i);
				Variable v = kvp.Value;

				string var = BuildAddressString (v);

				// Column 0 gets the address text, column 1 the name and column 2 the value. All
				// three are read-only in the grid.
				variableGrid [i, 0] = new SourceGrid.Cells.Cell ("", typeof(string));
				variableGrid [i, 0].Value = var;
				variableGrid [i, 0].Editor.EnableEdit = false;
				variableGrid [i, 0].AddController(rowController);                      // event command by user

				variableGrid [i, 1] = new SourceGrid.Cells.Cell ("", typeof(string));
				variableGrid [i, 1].Value = v.Name;
				variableGrid [i, 1].Editor.EnableEdit= false;
				variableGrid [i, 1].AddController(rowController);

				variableGrid [i, 2] = new SourceGrid.Cells.Cell ("", typeof(string));
				variableGrid [i, 2].Editor.EnableEdit = false;
				variableGrid [i, 2].AddController(rowController);
				// Only the value column gets the shared tooltip and value controllers.
				variableGrid [i, 2].AddController(cellToolTip);
				variableGrid [i, 2].AddController(cellValueController);
			}
		}

		#endregion

		#region Behave



		/// <summary>
		/// PLCに接続し、監視スレッドを起動します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Start()
		{
			long Time = 0;
			// The ping comes before the isRunning check. A running control is therefore pinged
			// again, and a failed ping returns false even though its loop keeps running.
			if (!Simulate && !Ping(out Time)) return false;
			if (isRunning) return true;

			int errCode = 0;
            // A new Plc object replaces the previous one on every Start that passes the ping. In
            // simulation it is created but never opened.
            plc = new S7.Net.Plc(cpuType, ipAddress, rack, slot);
            if (!Simulate)
            {
                try
                {
                    plc.Open();
                }
                catch (Exception ex) {
                    // On failure the message is kept in ErrMsg and plc is cleared, so
                    // ReadAllVariables sees no connection and returns false.
                    errCode = -1;
                    ErrMsg = ex.Message;
                    plc = null;
                    return false;
                }
            }


			if (errCode == 0) {
				// Sharp7 is built on the TcpClient that S7.Net opened, so both libraries use one
				// socket.
				if (!Simulate) s7Client = new Sharp7.S7Client (plc.TcpClient);
				else s7Client = null;
				UpdateVariableValidity();
				// A cancelled CancellationTokenSource cannot be reset, so the old one is disposed
				// and a fresh one gives the new loop an uncancelled token. This requires
				// pollCancellation to be non-null on entry.
				pollCancellation.Dispose();
				pollCancellation = new CancellationTokenSource ();

				pollThread = new Thread (PollLoop);       // monitor_thread is init.
				// As a background thread the loop does not keep the process alive after the forms
				// close.
				pollThread.IsBackground = true;
				pollThread.Start ();

				// BeginInvoke needs a window handle, so without one the status text is not reset.
				if( !Disposing && IsHandleCreated ) {
					BeginInvoke( new Action( ResetStatusText ) );
				}

				isRunning = true;
				// Writes queued before this Start are dropped.
				writeQueue.Clear ();
			}
			// True after a successful open, and also when the control was already running.
			return true;
		}

		/// <summary>
		/// 監視スレッドを停止し、PLCとの接続を閉じます。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Stop()
		{
			// PollLoop sets threadEndedSignal when it leaves its loop. If that takes more than
			// 5000 ms, the thread is aborted.
			if (pollThread != null && pollThread.IsAlive) {
				pollCancellation.Cancel ();
				if (!threadEndedSignal.WaitOne (5000)) pollThread.Abort ();
			}

			// The Plc object itself is kept and is replaced on the next Start.
			if (!Simulate && plc != null) plc.Close ();

			isRunning = false;
			// The status message is posted only when a handle exists.
			if( IsHandleCreated ) BeginInvoke( new Action( ShowStatusMessage ) );
		}

		/// <summary>
		/// close threads
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CloseThreads()
		{
			// A loop that Stop has cancelled already gave its signal to Stop, so it is not waited
			// for again, even while its thread is still exiting.
			if (pollThread != null && pollThread.IsAlive && !pollCancellation.IsCancellationRequested) {
				pollCancellation.Cancel ();                    // stop_thread
				// Waits with no timeout, except on the poll thread itself (at the end of an expired
				// trial on a control without a handle, Application.Exit disposes the forms there);
				// that loop ends on its next tick.
				if (Thread.CurrentThread != pollThread) threadEndedSignal.WaitOne ();
			}

			// monitorThread is stopped through its own cancellationSource but waits on the same
			// threadEndedSignal, with no timeout.
			if (monitorThread != null && monitorThread.IsAlive) {
				cancellationSource.Cancel ();                      // stop_thread
				threadEndedSignal.WaitOne ();
			}

			// The connection is closed only after the waits above, so no poll read is in flight
			// against a closing socket.
			if (!Simulate && plc != null) plc.Close ();

			isRunning = false;
		}

		#endregion

		#region Methods

		/// <summary>
		/// 監視対象の変数を登録します。
		/// </summary>
		/// <param name="dev">デバイス種別</param>
		/// <param name="db">DBブロック番号</param>
		/// <param name="startaddr">アドレス開始位置</param>
		/// <param name="name">変数名</param>
		/// <param name="type">データ型</param>
		/// <param name="bit">ビット位置</param>
		/// <param name="size">サイズ</param>
		/// <param name="desc">説明</param>
		/// <returns>登録できた場合 true</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AddVariable(string dev, int db, int startaddr, string name, Variable.DataType type, byte bit, int size, string desc) {
			// Priority is the count before insertion plus one, so the first variable gets 1 and
			// the third gets 3.
			int cnt = variables.Count;
			Variable newVar = new Variable () {
				Device = dev,
				DB = db,
				StartAddr= startaddr,
				Name = name,
				Type = type,
				BitAddr = bit,
				Size = size,
				Desc = desc,
				Priority = cnt +1,
				IsValid = true,
			};

			// The name is the dictionary key. A second registration fails with ErrMsg set and
			// leaves the first entry and the count unchanged.
			if ( variables.ContainsKey(name) ) {
				ErrMsg = "\"" + name + "\" has been already registered";
				return false;
			}

			variables.Add (name, newVar);
			return true;
		}

		/// <summary>
		/// 変数エディタを表示し、編集結果を反映します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowVariableEditor ()
		{
			// PollLoop skips every tick while editorOpen is true, so no reads or writes run while
			// the dialog edits the variables.
			editorOpen = true;
			PlcVariableEditor.VariableEditorForm f = new PlcVariableEditor.VariableEditorForm(cpuType, variables);
			if ( f.ShowDialog () == System.Windows.Forms.DialogResult.Cancel) {
				f.Dispose ();
				editorOpen = false;
				return;
			}

			// On any result but Cancel, the dictionary is replaced by the editor's copy and the
			// grid is rebuilt from it. On Cancel the old dictionary stays.
			variables = f.GetVariables();
			f.Dispose ();
			RefreshVariableGrid();
			editorOpen = false;
		}

		/// <summary>
		/// idxページ目を表示状態にします。
		/// </summary>
		/// <param name="idx"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowTabPage (int idx) {
			// An out-of-range index is ignored and leaves the selection unchanged.
			if (idx < 0 || idx >= mainTabs.TabCount) return;
			mainTabs.SelectedIndex = idx;
		}
		#endregion


		#region VIEW Util

		/// <summary>
		/// ShowVariableEditor()
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnEditVariablesClick(object sender, EventArgs e) {
			ShowVariableEditor ();
		}

		/// <summary>
		/// Start()// Stop()
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnConnectClick(object sender, EventArgs e) {
			this.Cursor = Cursors.WaitCursor;
			// The button text doubles as the run state: "Start" means stopped. OnStatusLightPaint
			// reads the same text to choose the lamp color.
			if (actionButton.Text == "Start") {
				if (Start ())actionButton.Text = "Stop";
				else statusLabel.Text = "Start(Failed)";
			} else {
				Stop();
				actionButton.Text = "Start";
				statusLabel.Text = "Stop";
			}
			this.Cursor = Cursors.Default;
			// Invalidating the tab repaints the lamp so its color follows the new button text.
			indicatorTab.Invalidate();
		}

		/// <summary>
		/// バイト列を16進ダンプ形式に整形します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string FormatHexDump (byte[] r, int n) {
			if (r == null ) return "";
			// Only the first n bytes of r are dumped, 16 per row.
			int wid = n;
			int dmp = 16;
			char[] hex = "0123456789ABCDEF".ToCharArray();
			int idxHex = 11;							// character index of hex
			// With 16 bytes per row: 11 + 48 + 15/8 (which is 1) + 2 = 62. This gives 11 columns
			// of offset and padding, the hex pairs, one extra gap between the two groups of eight,
			// and two spaces before the text column.
			int idxAsc = idxHex + dmp * 3 + (dmp -1) / 8 + 2;
			// With a two-character newline this is 62 + 16 + 2 = 80 characters per row.
			int columnMax = idxAsc + dmp + Environment.NewLine.Length;
			// One row buffer is reused for every row, so each cell is overwritten on every pass
			// and the padding stays spaces.
			char[] buf = (new string (' ', columnMax -2 ) + Environment.NewLine).ToCharArray();
			// rowmax only sizes the StringBuilder. For n = 20 it is (20 + 15) / 16 = 2 rows.
			int rowmax = (wid + dmp -1)/ dmp;
			System.Text.StringBuilder sb = new StringBuilder (rowmax * columnMax);

			for (int i = 0;i< wid;i+= dmp) {
				// The row offset is written as eight hex digits, high nibble first, so offset 32
				// shows as 00000020.
				buf[0] = hex[i >> 28 & 0xF];
				buf[1] = hex[i >> 24 & 0xF];
				buf[2] = hex[i >> 20 & 0xF];
				buf[3] = hex[i >> 16 & 0xF];
				buf[4] = hex[i >> 12 & 0xF];
				buf[5] = hex[i >>  8 & 0xF];
				buf[6] = hex[i >>  4 & 0xF];
				buf[7] = hex[i & 0xF];
				int hexPos = idxHex;
				int ascPos = idxAsc;
				for (int j = 0; j < dmp; j++) {
					// At j = 8 the hex position skips one column, which splits each row into two
					// groups of eight bytes.
					if (j > 0 && (j & 7) == 0) hexPos++;
					// On the last row, cells past n are blanked, because otherwise the reused
					// buffer would still show the previous row's bytes.
					if (i + j >= wid) {
						buf[hexPos] = ' ';
						buf[hexPos +1] = ' ';
						buf[ascPos] = ' ';
					} else {
						byte b = r[i + j];
						buf[hexPos] = hex[b >> 4 & 0xF];
						buf[hexPos +1] = hex[b &0xF];
						// Bytes below 32 show as the character with code 183. Every other byte is
						// shown as the character with its own code.
						buf[ascPos] = (char)(b >= 32 ? b : 183);
					}
					hexPos += 3;
					ascPos++;
				}
				sb.Append(buf);
			}
			return sb.ToString ();
		}

		/// <summary>
		/// 書込みキューの内容をPLCに書き込み、読み戻して照合します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ProcessWriteQueue()
		{
			bool result = false;
			try {
				// The whole drain holds the writeQueue lock, so code that enqueues under that lock
				// waits until every entry is handled.
				lock (writeQueue) {
					// This return skips the writeDoneSignal.Set below. In simulation
					// ProcessSimulatedUpdates empties the queue and sets that signal.
					if (Simulate) return true;
					while (writeQueue.Count() > 0) {
						WriteRequest tmp = writeQueue.Dequeue ();
						Variable v = tmp.SourceVariable;
						DataType dt;
						// Device must parse as an S7.Net DataType name. If it does not, the entry
						// is dropped with no write and no message.
						if (!Enum.TryParse(v.Device, out dt))
							continue;
						// There are up to five attempts, with a 60 ms pause after each failed
						// verify. After the fifth failure the entry is dropped, and ErrMsg holds
						// the "retrying(4)" text.
						for (int retry = 0; retry < 5; retry++) {
							lock (v) {
								plc.WriteBytes (dt, v.DB, v.StartAddr, tmp.Payload);
								// When verifyWrites is false, the write counts as done without a
								// read-back.
								if (!verifyWrites) {
									result = true;
									break;
								}
								// The read-back has the payload's length and is kept in
								// v.RawBytes, then compared byte for byte with what was written.
								v.RawBytes = plc.ReadBytes (dt, v.DB, v.StartAddr, tmp.Payload.Length);
								if (tmp.Payload.SequenceEqual (v.RawBytes)) {
									// The verified payload is decoded from offset 0 into the
									// variable's Value text.
									tmp.SourceVariable = ParseValue(tmp.SourceVariable, ref tmp.Payload, 0);
									// The poll finds no change against the parsed value, so its cell is
									// redrawn here.
									if (IsHandleCreated && showVariableContent)
										BeginInvoke (new Action (new CellDisplayRefresher { Owner = this, Target = v }.RefreshCell));
									result = true;
									break;
								}
							}
							// Only a verify mismatch reaches this line. An exception from
							// WriteBytes or ReadBytes leaves the drain through the outer catch,
							// and entries not yet dequeued stay queued for the next pass.
							SetError ("Verify Error, Variable = \"" + v.Name + "\" [" + v.StartAddr + "] retrying(" + retry + ")");
							System.Threading.Thread.Sleep (60);
						}
					}
				}
			} catch (System.Exception ex) {
				ErrMsg = ex.Message;
				System.Console.WriteLine (ex.StackTrace);
			}
			// writeDoneSignal is set after every pass, even after an exception. result is true once any
			// entry succeeds, and false for an empty queue.
			writeDoneSignal.Set();
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetError(string text) {
			ErrMsg = text;
		}

		/// <summary>
		/// バッファから変数の値を設定します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Variable ParseValue (Variable v, ref byte[] buffer, int offset)
		{
			// Value becomes a comma-separated list of Size elements, read big-endian by Sharp7 at
			// a stride of 2 bytes for 16-bit types and 4 for 32-bit types. An Int16 with Size 3
			// reads offsets 0, 2 and 4 and could show "1,-2,3". A Size of 0 or 1 gives a single
			// value.
			switch (v.Type) {
			case Variable.DataType.Bit:
				// Bit reads bit BitAddr of the byte at offset.
				int pos = v.BitAddr;
				v.Value = Sharp7.S7.GetBitAt (buffer, offset, pos).ToString ();
				break;
			case Variable.DataType.Int16:
				v.Value = Sharp7.S7.GetIntAt (buffer, offset).ToString ();
				for (int o = 1; o < v.Size; o++)
					v.Value += ("," + Sharp7.S7.GetIntAt (buffer, offset + o * 2).ToString ());
				break;
			case Variable.DataType.UInt16:
				v.Value = Sharp7.S7.GetUIntAt (buffer, offset).ToString ();
				for (int o = 1; o < v.Size; o++)
					v.Value += ("," + Sharp7.S7.GetUIntAt (buffer, offset + o * 2).ToString ());
				break;
			case Variable.DataType.Int32:
				v.Value = Sharp7.S7.GetDIntAt (buffer, offset).ToString ();
				for (int o = 1; o < v.Size; o++)
					v.Value += ("," + Sharp7.S7.GetDIntAt (buffer, offset + o * 4).ToString ());
				break;
			case Variable.DataType.UInt32:
				v.Value = Sharp7.S7.GetUDIntAt (buffer, offset).ToString ();
				for (int o = 1; o < v.Size; o++)
					v.Value += ("," + Sharp7.S7.GetUDIntAt (buffer, offset + o * 4).ToString ());
				break;
			case Variable.DataType.Float:
				v.Value = Sharp7.S7.GetRealAt (buffer, offset).ToString ();
				for (int o = 1; o < v.Size; o++)
					v.Value += ("," + Sharp7.S7.GetRealAt (buffer, offset + o * 4).ToString ());
				break;
			case Variable.DataType.String:
				// For the Logo0BA8 and S7200 CPU types, the text is ASCII and stops at the first
				// zero byte or at Size bytes. Other CPU types use Sharp7's GetStringAt with Size.
				if (cpuType == CpuType.Logo0BA8 || cpuType == CpuType.S7200) {
					int p = 0;
					while (p < v.Size && buffer[p] != 0x00) p++;
					v.Value = System.Text.Encoding.ASCII.GetString (buffer, offset, p);
				} else
					v.Value = Sharp7.S7.GetStringAt (buffer, offset, v.Size).ToString ();
				break;
			}
			return v;
		}

		#region Monitoring PLC

		/// <summary>
		/// 監視スレッド本体です。書込みキューを処理し、周期ごとに変数を読み込みます。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PollLoop()
		{
			// ticksToRead counts 20 ms ticks until the next full read. With pollCycleMs = 500 that is
			// 25 ticks. Any value below 20 gives 0, and then a read happens on every tick.
			int ticksToRead = pollCycleMs / 20;
			for(;;) {
				// Cancellation is checked once per tick, so Stop waits at most about one tick plus
				// any read in progress.
				if (pollCancellation.Token.IsCancellationRequested) {
					break;
				}
				try {
					// The sleep comes before the skip checks, so skipped ticks still pace the loop
					// at about 20 ms.
					System.Threading.Thread.Sleep(20);

					if (!IsConnected)		continue;
					if (editorOpen)continue;

					// While licenseCheckDelay is negative, it rises by 20 on each connected tick
					// outside the editor. For example, -1000 reaches zero after 50 such ticks,
					// about one second, and then the application exits.
					if (licenseCheckDelay < 0) {
						licenseCheckDelay += 20;
						if (!(licenseCheckDelay < 0)) {
							ErrMsg = this.Name + ", Network Error, ShutDown.";
							// Application.Exit closes the forms, so it runs on the UI thread once the control
							// has a handle.
							if (IsHandleCreated) BeginInvoke(new Action(System.Windows.Forms.Application.Exit));
							else System.Windows.Forms.Application.Exit();
						}
					}

					// Writes are drained on every tick, apart from the read cycle, so a queued
					// write waits about 20 ms rather than a full poll cycle.
					ProcessWriteQueue();

					ticksToRead --;
					if (ticksToRead > 0) continue;
					// The counter is reloaded only after a read is due, which gives one read every
					// pollCycleMs/20 ticks.
					ticksToRead = pollCycleMs / 20;

				// This is the same lock RefreshVariableGrid takes while it rebuilds the device
				// groups.
				lock (deviceAreas) {
					if (!Simulate) ReadAllVariables();
					else                 ProcessSimulatedUpdates();
				}
				}catch(Exception ex) {
					// An exception is stored as its stack trace, and the loop keeps going on the
					// next tick.
					ErrMsg = ex.StackTrace;
				}
			}
			// This is reached only through the cancellation break. Stop and CloseThreads wait on
			// this signal.
			threadEndedSignal.Set();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private object ReadBitArray(int db, int startAddr, int bitAddr, int len)
		{
			// The byte count covers the bit span plus one extra byte. Bit 3 with length 10 gives
			// (3 + 10 + 8) / 8 = 2 bytes.
			int count = (bitAddr + len + 8) / 8;

			byte[] arr = plc.ReadBytes(DataType.DataBlock, db, startAddr, count);

			System.Collections.BitArray wt = S7.Net.Types.Bit.ToBitArray(arr);

			int i = bitAddr;
			while (i < wt.Count && i < len) {
				i++;
			}
			return null;
		}

		/// <summary>
		/// monitoring thread only for Simulate
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ProcessSimulatedUpdates() {
			List<Variable> list = new List<Variable> (100);

			// Set enqueues from other threads under the same lock.
			lock (writeQueue)
			while (writeQueue.Count () > 0) {
				CellValueRefresher refresher = new CellValueRefresher ();
				refresher.Owner = this;
				WriteRequest req = writeQueue.Dequeue ();
				refresher.Target = req.SourceVariable;								// Variable of buffer values
				Variable s = req.TargetVariable;								// Variable of simulate value

				// Each request pairs the variable holding the buffer values with the variable
				// holding the simulated value. Equal pairs change nothing and raise nothing.
				if (refresher.Target.Equals (s)) {										// no change, skip
				} else {
					// The variable takes the simulated value, so Get returns it and an equal write is
					// not raised again.
					refresher.Target.RawValue = s.RawValue;
					refresher.Target = s;
					// Changed variables are collected so that one notification covers the whole
					// pass.
					list.Add (refresher.Target);
					if (IsHandleCreated && showVariableContent)
						BeginInvoke (new Action (refresher.RefreshCell));
				}          
			}

			// Handlers run on a pool task, so a slow OnDataChanged handler does not hold up the
			// poll thread.
			if (list.Count > 0) {
				BatchNotifier notifier = new BatchNotifier ();
				notifier.Owner = this;
				notifier.arrVars = list.ToArray ();
				list.Clear ();
				if (OnDataChanged != null)
					System.Threading.Tasks.Task.Run(new Action (notifier.RaiseDataChanged));
			}

			// readSignal is set on every simulated pass, even when nothing changed.
			readSignal.Set ();
			// Ends the wait of a Set that queued a simulated write.
			writeDoneSignal.Set ();
			return true;
		}

		/// <summary>
		/// fetch values of all data blocks
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadAllVariables()
		{
			List<Variable> list = new List<Variable> (100);
			S7.Net.VarType varType = S7.Net.VarType.Word;
			byte[] bytes = null;
			DataBlock block = null;
			bool bRes = true;

			// With no Plc, the pass ends without setting readSignal.
			if (plc == null) return false;

			foreach(var area in deviceAreas)
			{
				foreach(var entry in area.Value.VarsPerDB)
				{				
					try {
						// Writes are drained before each block read, so a queued write does not
						// wait for every block in the cycle.
						ProcessWriteQueue ();
						block = entry.Value;
						// The read is clipped to the data block's end. Length 200, DbSize 150 and
						// Offset 20 give Math.Min(200, 130) = 130 bytes.
						int blockLen = Math.Min (block.Length,
							block.DbSize - block.Offset
						);
						bytes = plc.ReadBytes (area.Value.BlockDataType, block.Number, block.Offset, blockLen);
					} catch (Exception ex) {
						bRes = false;
						ErrMsg = string.Format("Exception(DB block:{0}, from:{1}, Length:{2}) Read failed:{3}", block.Number, block.Offset, block.Length, ex.Message);
						System.Console.WriteLine (ErrMsg +"\r\n"+ ex.StackTrace);
						// The first failed block read ends the whole pass, and readSignal is not
						// set.
						return false;
					}

					foreach(var item in block.Variables)
					{
						CellDisplayRefresher refresher = new CellDisplayRefresher ();
						refresher.Owner = this;
						refresher.Target = item;
						Variable v = refresher.Target;
						TryMapVariableType(v, out varType);

						// The byte length is worked out before the IsValid check, which skips
						// invalid variables.
						int varByte  = plc.VarTypeToByteLength (varType, v.Size, v.BitAddr);
						if (!v.IsValid)     continue;

						v.RawBytes = new byte[varByte];
						// StartAddr minus the block offset gives the variable's position in the
						// block buffer. StartAddr 24 in a block read from offset 20 starts at
						// index 4.
						Array.Copy (bytes, v.StartAddr - block.Offset, v.RawBytes, 0, varByte);
						object val = plc.ParseBytes (varType, v.RawBytes, v.Size, v.BitAddr);
						if (val == null) {
							ErrMsg = "Parse bytes error:" + v.Name ;
						} else {
							try {
								Variable updated = new Variable (v);
								updated.RawValue = val;

								// The comparison uses a copy carrying the new value. It is skipped
								// while RawValue is still null, so a variable's first read is
								// always reported.
								if (v.RawValue != null && v.Equals (updated))
								    continue;                               // same as past, ignore

								v.RawValue = val;
								// A copy is queued, so handlers see the value as it was at this
								// read.
								list.Add (new Variable (v));
								if (IsHandleCreated && showVariableContent) 
									BeginInvoke (new Action (refresher.RefreshCell));

								// The list is cleared after each use, so here it holds only the
								// variable just added, and each change raises its own
								// OnDataChanged task.
								if (list.Count > 0) {
									BatchVariableNotifier notifier = new BatchVariableNotifier ();
									notifier.Parent = refresher;
									notifier.arrVars = list.ToArray ();
									list.Clear ();
									if (OnDataChanged != null)
										System.Threading.Tasks.Task.Run(new Action (notifier.RaiseDataChanged));
								}
							} catch (Exception ex) {
								ErrMsg  = ex.Message + "\r\n" + v.ToString ();
								bRes = false;
								System.Console.WriteLine (ex.StackTrace);
							}
						}
					}
				}
			}
			// Reached only when every block read succeeded. Parse failures on single variables
			// still reach it, with bRes false.
			readSignal.Set();
			return bRes;
		}

		#endregion

		/// <summary>
		/// 接続状態を表すランプを描画します。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnStatusLightPaint(object sender, PaintEventArgs e) {
			// The ellipse is drawn at statusLamp's position in its parent's coordinates, on the
			// Graphics of the control being painted.
			Rectangle rect = new Rectangle(statusLamp.Location, statusLamp.Size);
			GraphicsPath path = new GraphicsPath();
			path.AddEllipse(rect);
			PathGradientBrush brush = new PathGradientBrush(path);
			// Green means the button offers Stop, that is, the control is running.
			if (actionButton.Text == "Stop") {
				brush.CenterColor = Color.LightGreen;
				brush.SurroundColors = new Color[] { Color.DarkGreen };
			} else {
				brush.CenterColor = Color.Red;
				brush.SurroundColors = new Color[] { Color.DarkRed };
			}
			brush.CenterPoint = new PointF(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			e.Graphics.FillEllipse(brush, rect);
			e.Graphics.DrawEllipse(Pens.DarkGray, rect);
			// The path and brush are disposed after each paint because a new pair is created on
			// every call.
			path.Dispose();
			brush.Dispose();
		}

		/// <summary>
		/// 入力された値を選択中の変数に書き込みます。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSetValueClick(object sender, EventArgs e) {
			// Called by the Set button and by Enter in the box. An empty box or no selected variable
			// writes nothing.
			if (string.IsNullOrEmpty(_strSelectedVariableName) || string.IsNullOrEmpty(valueTextBox.Text)) return;
			Set(_strSelectedVariableName, valueTextBox.Text, true);
		}

		#endregion
	}
	#endregion
}
