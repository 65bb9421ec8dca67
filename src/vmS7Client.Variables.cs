/*
 * Part of a WinForms user control that exchanges variable values with a Siemens S7 PLC through the
 * Sharp7 and S7.Net libraries. Set turns comma-separated text into the byte image of a named
 * variable. It puts the bytes on writeQueue as a WriteRequest and can wait on writeDoneSignal, so
 * other members of the class must drain the queue and set that signal. Get returns the cached
 * Value text from the variables dictionary and can first wait on readSignal. RebuildDeviceGroups
 * groups variables into DataBlocks per device and DB, and UpdateVariableValidity then checks every
 * variable against its block's size on the PLC. The constructor sets every field before building
 * the grid, and it starts the monitor thread only outside the designer.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using System.Collections;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security;
using System.IO;
using System.Drawing;
using System.Reflection;
using S7.Net;
using SourceGrid;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells;
using DevAge.Drawing;
using OBDAFEN.FloatControl;
using OBDAFEN.PubVarFuncs;
using OBDAFEN.ActivationControls;
using Nini.Config;
namespace OBDAFEN.SiemensPlc
{
	public partial class vmS7Client : UserControl
	{
		/// <summary>
		/// Looks up varname, then works under a lock on that variable. If the text equals the
		/// cached Value, it returns true without queuing anything. If the variable's device is
		/// missing from deviceAreas, it returns false without setting ErrMsg. A name that is not
		/// found sets ErrMsg and returns false.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool Set( string varname, string value, bool wait=false)
		{
			bool bln = true;
			if (!variables.ContainsKey(varname))
			{
				ErrMsg = "can not find variable name: " + varname;
				return false;
			}

			try
			{
				Variable v = variables[varname];
				byte[] bDst;
				lock (v)
				{
					if (v.Value == value) return true;
					if (!deviceAreas.ContainsKey(v.Device)) return false;
					// The buffer takes the larger of the size needed for the new text and the
					// current raw image. The copy below then fits, and bytes the new value does
					// not cover keep their current contents.
					int bytecnt = v.SizeInBytes(value);
					if (v.RawBytes != null)
						bytecnt = Math.Max(bytecnt, v.RawBytes.Length);
					bDst = new byte[bytecnt];
					if (v.RawBytes != null)
						v.RawBytes.CopyTo(bDst, 0);
					string[] strlst;
					switch (v.Type)
					{
						case Variable.DataType.Bit:
							// For each type below, element i of the comma list is parsed, and
							// elements beyond Size are ignored. The first element that fails to
							// parse stops the loop and makes Set return false.
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								bool x = false;
								// The comparison ignores case, so "t", "True" and "F" are
								// accepted, while "1" or "0" are rejected.
								string input = strlst[i].ToUpper(); 
								if (input == "TRUE" || input == "T") x = true;
								else if (input == "FALSE" || input == "F") x = false;
								else { 
									bln = false;
									break;
								}
								// Bits count on from BitAddr and may carry into later bytes. With
								// BitAddr 6 and i 3, bitIndex is 9, which writes byte 1, bit 1.
								var bitIndex = v.BitAddr + i;
								var Aligned_BitAddr = bitIndex % 8;
								var Aligned_startByteAddr = bitIndex / 8;
								Sharp7.S7.SetBitAt(ref bDst, Aligned_startByteAddr, Aligned_BitAddr, x);
							}
							break;
						case Variable.DataType.Byte:
							byte m = 0;
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								if (!byte.TryParse(strlst[i], out m)) { bln = false; break; }
								Sharp7.S7.SetUSIntAt(bDst, i, m);
							}
							break;
						case Variable.DataType.Int16:
							short m_Int16 = 0;
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								if (!short.TryParse(strlst[i], out m_Int16)) { bln = false; break; }
								// Each Int16 takes 2 bytes at offset i*2. With "5,-3" and Size 2,
								// offsets 0 and 2 are written.
								Sharp7.S7.SetIntAt(bDst, i*2, m_Int16);
							}
							break;
						case Variable.DataType.UInt16:
							ushort tmpUShort = 0;
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								if (!ushort.TryParse(strlst[i], out tmpUShort)) { bln = false; break; }
								Sharp7.S7.SetUIntAt(bDst, i * 2, tmpUShort);
							}
							break;						
						case Variable.DataType.Int32:
							int tmpInt = 0;
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								if (!int.TryParse(strlst[i], out tmpInt)) { bln = false; break; }
								// 32-bit values take 4 bytes each, so element 2 lands at offset 8.
								Sharp7.S7.SetDIntAt(bDst, i * 4, tmpInt);
							}
							break;
						case Variable.DataType.UInt32:
							uint tmpUInt = 0;
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								if (!uint.TryParse(strlst[i], out tmpUInt)) { bln = false; break; }
								Sharp7.S7.SetUDIntAt(bDst, i * 4, tmpUInt);
							}
							break;
						case Variable.DataType.Float:
							strlst = value.Split(',');
							for (int i = 0; i < strlst.Length && i < v.Size; i++)
							{
								float trmpFloat = 0;
								// float.TryParse uses the current culture, so the decimal
								// separator depends on the machine's regional settings.
								if (!float.TryParse(strlst[i], out trmpFloat))
								{ bln = false; break; }
								Sharp7.S7.SetRealAt(bDst, i * 4, trmpFloat);
							}
							break;
						case Variable.DataType.String:
							if (bDst.Length >= bytecnt)
							{
								// The text is cut to bytecnt - 2 characters to leave room for the
								// 2-byte S7 string header, and v.Size is passed as the maximum
								// length.
								if (value.Length > bytecnt - 2) value = value.Substring(0, bytecnt - 2);
								Sharp7.S7.SetStringAt(bDst, 0, v.Size, value.ToString());
							}
							else
							{
								ErrMsg = "The minimum length of " + v.Name;
							}
							break;
					}
				}
				// Text that does not parse queues nothing.
				if (!bln) return false;
				// The reset comes before the enqueue so that a signal left over from an earlier
				// write cannot satisfy this call's wait.
				writeDoneSignal.Reset();
				// The queue is locked because Set can run on any caller's thread while the queue
				// is also read elsewhere.
				lock (writeQueue)
				{
					writeQueue.Enqueue(new WriteRequest( v, bDst, value ) );
				}
				// waitTimeoutMs is used as the timeout in milliseconds (1000 by default). On
				// timeout the request stays queued and true is still returned.
				if (wait && !writeDoneSignal.WaitOne( waitTimeoutMs ) )
				{
					this.ErrMsg = this.Name + " wait result of write operation timeout.";
					return bln;
				}
			}
			catch(Exception ex)
			{ ErrMsg = ex.StackTrace; }
			// If an exception is caught, ErrMsg holds its stack trace, and bln, which may still be
			// true, is returned.
			return bln;
		}

		/// <summary>
		/// Returns the cached text of the first variable whose key contains strVarName. It returns
		/// "" when none matches and keeps the default when an exception occurs before the lookup.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string Get(string strVarName, bool wait = false)
		{
			// This default is returned only when an exception occurs before the cached value is
			// read.
			string ret = "FALSE";
			try
			{
				if (wait)
				{
					// Waits for the next read cycle for up to waitTimeoutMs ms. A timeout only sets
					// ErrMsg, and the current cached value is still returned.
					readSignal.Reset();
					if (!readSignal.WaitOne(waitTimeoutMs))
						this.ErrMsg = this.Name + " wait result of write operation timeout.";
				}
				lock (variables)
				{
					// The match is a substring match, and the first key in dictionary order wins,
					// so "Speed" also matches a key "MotorSpeed".
					string fst = variables.Where(key => key.Key.Contains(strVarName)).FirstOrDefault().Key;
					if (fst == null)
					{
						this.ErrMsg = "can not find variable name: " + strVarName;
						return "";
					}

					if (variables.ContainsKey(fst))
						ret = variables[fst].Value;
				}
			}
			catch (Exception ex)
			{ 
				ErrMsg = ex.StackTrace; 
			}
			return ret;
		}

		/// <summary>
		/// Every field gets its default before InitializeComponent runs. Any exception during the
		/// later setup is shown in a message box, and construction still completes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public vmS7Client()
		{
			// Maps the text shown for each CPU model to the S7.Net CpuType enum. "PG/PC" maps to
			// Logo0BA8.
			CpuTypes = new Dictionary<string, CpuType>() {
			{"S7-200", CpuType.S7200 },
			{"PG/PC", CpuType.Logo0BA8 },
			{"S7-300", CpuType.S7300 },
			{"S7-400", CpuType.S7400 },
			{"S7-1200", CpuType.S71200 },
			{"S7-1500", CpuType.S71500 }
		};
			editorOpen = false;
			variables = new Dictionary<string, Variable>();
			deviceAreas = new Dictionary<string, DataTypeMap>();
			errorMessage = "";
			isRunning = false;
			isReady = false;
			ping = new Ping();
			pingTimeoutMs = 5000;
			repeatPing = false;
			licenseCheckDelay = 0;
			plc = null;
			cpuType = CpuType.S7300;
			ipAddress = "192.168.1.168";
			rack = 0;
			slot = 2;
			monitorInterval = 1000;
			saveToLogFile = false;
			enableLog = false;
			showVariableContent = false;
			logFilePath = "Click here to get your machine code";
			maxLogShownLines = 30;
			// waitTimeoutMs bounds the optional waits in both Set and Get.
			waitTimeoutMs = 1000;
			pollCycleMs = 500;
			verifyWrites = false;
			expandedHeight = 0;
			pollCancellation = new CancellationTokenSource();
			autoRecoverEnabled = false;
			reconnectInterval = 3000;
			cancellationSource = new CancellationTokenSource();
			// These are AutoResetEvents, so each Set releases one waiter and then resets by
			// itself.
			threadEndedSignal = new AutoResetEvent(false);
			cellValueController = new CellValueController();
			writeQueue = new Queue<WriteRequest>();
			writeDoneSignal = new AutoResetEvent(false);
			readSignal = new AutoResetEvent(false);
			syncRoot = new object();
			components = null;
			InitializeComponent();
			try
			{
				Version oAppver = Assembly.GetExecutingAssembly().GetName().Version;
				authorLabel.Text = "ver" + oAppver.Major + '.' + oAppver.Minor + '.' + oAppver.Build + '.' + oAppver.Revision;
				// Inside a designer host, creating the license file and starting the monitor
				// thread are both skipped.
				bool b = vmPubVarFuncs.IsDesignerHosted(this);
				if (!b)
				{
					string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					string xml = dir + "/uce.license";
					// The license file sits next to the executing assembly and is created through
					// ResetLicenseDate only when it is absent.
					if (!File.Exists(xml)) vmLicenseVerification.ResetLicenseDate(xml);
				}
				Simulate = false;
				autoRecoverEnabled = false;
				InitializeGrid();
				RefreshVariableGrid();
				if (!b)
				{
					monitorThread = new Thread(new ThreadStart(MonitorConnection));
					// As a background thread, the monitor does not keep the process alive after
					// the last foreground thread exits.
					monitorThread.IsBackground = true;
					monitorThread.Start();
				}
				#region SetDocker
				
				dockExtender = new DockExtender(this);
				// Attaches the grid to a DockExtender so that it can float. DockOnHostOnly limits
				// re-docking to this control.
				floatHost = dockExtender.Attach(variableGrid, variableGrid, null);
				floatHost.DockOnInside = false;
				floatHost.DockOnHostOnly = true;
				variableGrid.Text = Name;
				#endregion
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.StackTrace);
			}

		}

		/// <summary>
		/// Recomputes the small hit rectangles for the collapse and float buttons, refreshes
		/// controls from settings and updates the license UI. For a first tab with Top 2 and Height
		/// 20, the 10-pixel collapse box starts at y = 2 + (20 - 10) / 2 = 7.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void RefreshLayoutAndLicense(Object sender, EventArgs e)
		{
			Rectangle tabRect = mainTabs.GetTabRect(0);
			collapseButtonBounds = new Rectangle(this.Width - 14, tabRect.Top + (tabRect.Height - 10) / 2, 10, 10);
			floatButtonBounds = new Rectangle(bottomPanel.Right - 12, bottomPanel.Bottom - 12, 8, 8);
			RefreshControlsFromSettings();
			if (isRunning)
			{
				actionButton.Text = "Stop";
				statusLabel.Text = "Status:Logging";
				indicatorTab.Refresh();
			}
			bool b = enableLog;
			enableLog = true;
			licenseCheckDelay = 0;
			int days = 0;

			// Handles the results -1, 0, 1 and 2. Any other value leaves licenseCheckDelay at 0
			// and both button states unchanged.
			switch (vmPubVarFuncs.IsLegalSoftware(ref days))
			{
				case -1:
					ErrMsg = "The version of the software is not legal, function will be limited !";
					licenseCheckDelay = -1800000;
					activateButton.Text = "Activate Product";
					break;
				case 0:
					licenseCheckDelay = 0;
					activateButton.Visible = false;
					break;
				case 1:
					licenseCheckDelay = 0;
					ErrMsg = "The version of the software will be expiry, last " + days + "days !";
					break;
				case 2:
					licenseCheckDelay = 0;
					activateButton.Text = "Registered";
					break;
			}
			enableLog = b;

		}

		/// <summary>
		/// Builds the header row only once: if any row exists, it returns at once. The grid gets
		/// three columns, Address, Name and Value, with one fixed header row.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void InitializeGrid()
		{
			if (variableGrid.RowsCount > 0)
				return;
			cellToolTip = new ToolTipText();
			cellToolTip.ToolTipTitle = "Instructions";
			cellToolTip.ToolTipIcon = ToolTipIcon.Info;
			cellToolTip.IsBalloon = true;
			variableGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			variableGrid.ColumnsCount = 3;
			variableGrid.FixedRows = 1;
			variableGrid.SelectionMode = SourceGrid.GridSelectionMode.Row;
			RectangleBorder rectBorder = new RectangleBorder(
				new DevAge.Drawing.BorderLine(Color.DarkGreen),
				new DevAge.Drawing.BorderLine(Color.DarkGreen));
			DevAge.Drawing.VisualElements.ColumnHeader backHeader = new DevAge.Drawing.VisualElements.ColumnHeader();
			backHeader.Border = rectBorder;
			backHeader.BackColor = System.Drawing.Color.ForestGreen;
			backHeader.BackgroundColorStyle = DevAge.Drawing.BackgroundColorStyle.Solid;
			SourceGrid.Cells.Views.ColumnHeader head_lab1 = new SourceGrid.Cells.Views.ColumnHeader();
			variableGrid.Rows.Insert(0);
			SourceGrid.Cells.Views.ColumnHeader head_Row = new SourceGrid.Cells.Views.ColumnHeader();
			head_Row.Font = new System.Drawing.Font(this.variableGrid.Font, System.Drawing.FontStyle.Regular);
			head_Row.Background = backHeader;
			head_Row.ForeColor = Color.White;
			SourceGrid.Cells.ColumnHeader header = new SourceGrid.Cells.ColumnHeader("Address");
			header.AutomaticSortEnabled = false;
			variableGrid[0, 0] = header;
			// All three headers share the same head_Row view object, so the alignment set on one
			// header applies to all of them.
			variableGrid[0, 0].View = head_Row;
			variableGrid[0, 0].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
			header = new SourceGrid.Cells.ColumnHeader("Name");
			header.AutomaticSortEnabled = false;
			variableGrid[0, 1] = header;
			variableGrid[0, 1].View = head_Row;
			variableGrid[0, 1].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
			variableGrid.Columns[1].Width = 120;
			header = new SourceGrid.Cells.ColumnHeader("Value");
			header.AutomaticSortEnabled = false;
			variableGrid[0, 2] = header;
			variableGrid[0, 2].View = head_Row;
			variableGrid[0, 2].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
			variableGrid.Columns[2].Width = 120;
			variableGrid.MinimumWidth = 25;
			// set the grid optimal width
			variableGrid.AutoSizeCells();
			variableGrid.AutoStretchColumnsToFitWidth = true;
			variableGrid.Columns.StretchToFit();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		void RemoveVariableRows()
		{
			// A row count of 1 means only the header row is left, so there is nothing to remove.
			// Otherwise, removal is posted to the UI thread through BeginInvoke, which needs a
			// created window handle.
			RowRemover remover = new RowRemover();
			remover.Owner = this;
			remover.cnt = this.variableGrid.RowsCount;
			if (remover.cnt == 1) return;
			if (this.IsHandleCreated)
				this.BeginInvoke(new Action(remover.RemoveExtraRows));
		}

		/// <summary>
		/// Rebuilds deviceAreas from variables under a lock. Each DataBlock spans from the lowest
		/// StartAddr to the highest end among its variables, in any order. Two Int16 variables at
		/// StartAddr 10 and 4, for example, give Offset 4 and Length 8.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		void RebuildDeviceGroups()
		{
			DataBlock block = new DataBlock(0);
			int defDb = -1;
			// This starts at the top of a 16-bit address space, so the first StartAddr seen in a
			// block becomes its lower bound.
			int addr_low = ushort.MaxValue;
			int addr_upper = 0;
			lock (deviceAreas)
			{
				deviceAreas.Clear();
				// Sorting by Device, then DB, keeps variables of the same block adjacent. A new
				// DataBlock is then opened only when the device or the DB number changes.
				var sorted = variables.OrderBy(kv => kv.Value.Device).ThenBy(kv => kv.Value.DB).ToDictionary(kv => kv.Key, kv => kv.Value);
				try
				{
					foreach (var kv in sorted)
					{
						var variable = kv.Value;
						var device = kv.Value.Device;
						if (!deviceAreas.ContainsKey(device))
						{
							deviceAreas.Add(device, new DataTypeMap(device));
							// A new device opens its own block, also at the DB number the last
							// device ended on.
							defDb = -1;
						}
						var blocks = deviceAreas[device].VarsPerDB;
						// Passing "" sizes the variable from its definition, not from any value.
						int byteCount = variable.SizeInBytes("");
						// A change of DB resets the bounds so that the previous block's span does
						// not carry over.
						if (defDb != variable.DB)
						{
							addr_upper = 0;
							addr_low = ushort.MaxValue;
						}
						switch (kv.Value.Type)
						{
							case Variable.DataType.String:
								// Strings reserve 2 extra bytes for the S7 string header. A string
								// at 20 with Size 8 extends the block end to 30.
								if (addr_upper < variable.StartAddr + variable.Size + 2) addr_upper = variable.StartAddr + variable.Size + 2;
								if (addr_low > variable.StartAddr) addr_low = variable.StartAddr;
								break;
							default:
								if (addr_upper < variable.StartAddr + byteCount) addr_upper = variable.StartAddr + byteCount;
								if (addr_low > variable.StartAddr) addr_low = variable.StartAddr;
								break;
						}
						if (defDb != variable.DB)
						{
							// The first variable of a DB opens a new block, and continue skips the
							// widening branch below.
							block = new DataBlock(variable.DB) { Offset = addr_low, Length = addr_upper - addr_low };
							block.Variables.Add(variable);
							blocks.Add(variable.DB, block);
							defDb = variable.DB;
							continue;
						}
						else
						{
							// Later variables in the same DB widen the current block's Offset and
							// Length in place.
							block.Offset = addr_low;
							block.Length = addr_upper - addr_low;
							block.Variables.Add(variable);
						}
					}
				}
				catch (Exception ex)
				{
					// On an exception, deviceAreas stays partly built, and only the message goes
					// to ErrMsg.
					ErrMsg = ex.Message;
					Console.WriteLine("Error:" + ex.StackTrace);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void ReportError(int code)
		{
			// Sets ErrMsg to Sharp7's text for the code. On success, which is code 0, the
			// execution time is appended too.
			this.ErrMsg = this.s7Client.ErrorText(code);
			if (code == 0)
				ErrMsg += " ExecutionTime " + this.s7Client.ExecutionTime.ToString() + "(miliseconds)";
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool Connect()
		{
			// A fresh S7Client is made on each call. ErrMsg is updated whether the connection
			// succeeds or not, and true means code 0.
			this.s7Client = new Sharp7.S7Client();
			int ret = this.s7Client.ConnectTo(this.ipAddress, this.rack, this.slot);
			ReportError(ret);
			return ret == 0;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void Disconnect()
		{
			if (this.s7Client != null)
			{
				this.s7Client.Disconnect();
				// Clearing the reference makes a second call do nothing.
				this.s7Client = null;
			}
		}

		/// <summary>
		/// Returns false when plc is null. Otherwise, it reads each block's size from the PLC and
		/// marks each of its variables valid or invalid.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool UpdateVariableValidity()
		{
			if (this.plc == null)
				return false;

			lock (deviceAreas)
			{
				S7.Net.VarType tp;
				foreach (var area in deviceAreas)
				{
					var blocks = area.Value.VarsPerDB;
					for (int i = 0; i < blocks.Count; i++)
					{
						var block = blocks.ElementAt(i).Value;
						block.DbSize = GetBlockInfo(block.BlockType, block.Number);
						if (block.DbSize < 0)
							block.DbSize = int.MaxValue;
						int varIndex = 0;
						while (varIndex < block.Variables.Count)
						{
							var variable = block.Variables.ElementAt(varIndex);
							TryMapVariableType(variable, out tp);
							// The variable's type is mapped to an S7.Net VarType, and
							// VarTypeToByteLength turns that type, Size and BitAddr into a byte
							// count.
							int byteCount = plc.VarTypeToByteLength(tp, variable.Size, variable.BitAddr);
							// A variable is invalid when its end passes DbSize. With DbSize
							// 100, StartAddr 98 and 4 bytes, the end is 102, which is invalid. A
							// DbSize of 0 keeps every variable valid.
							if (block.DbSize > 0 && ((variable.StartAddr + byteCount) > block.DbSize) )
								variable.IsValid = false;
							else
								variable.IsValid = true;
							varIndex++;
						}
					}
				}
			}
			return true;
		}
	}
}
