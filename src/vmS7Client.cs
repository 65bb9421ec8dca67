/*
 * A WinForms user control for exchanging data with a Siemens S7 PLC. This part holds the control's
 * state fields and its designer-visible properties. Most setters store the value in a field and,
 * once the window handle exists, queue the matching UI update with BeginInvoke, so they can be
 * called from any thread without blocking. Simulate lets IsConnected and Ping report success
 * without touching the network. The numeric Set overloads all convert to text and forward to the
 * string overload.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.IO.Ports;
using Timer = System.Windows.Forms.Timer;
using Microsoft.VisualStudio.Shell;
using System.Net.Sockets;
using S7.Net;
using OBDAFEN.FloatControl;
using OBDAFEN.PubVarFuncs;
using Nini.Ini;
using System.Security.Cryptography;
using OBDAFEN.License;

namespace OBDAFEN.SiemensPlc {
	[ProvideToolboxControl("OBDAFEN Controls", false)]
	public partial class vmS7Client : UserControl {
		/// <summary>
		/// Maps display names to CpuType values; CurCpuType uses it in both directions, name to
		/// type when set and type back to name when read.
		/// </summary>
		private Dictionary<string, CpuType> CpuTypes;
		private Sharp7.S7Client s7Client;
		private string configFilePath;
		/// <summary>
		/// Marked volatile so a read on another thread sees the latest written value without taking
		/// a lock.
		/// </summary>
		private volatile bool editorOpen;
		private Dictionary<string, Variable> variables;
		private Dictionary<string, DataTypeMap> deviceAreas;
		private string errorMessage;
		private TabPage hiddenTabPage;
		private bool isRunning;
		public string _strSelectedVariableName;
		public string _strAddr;
		private System.Int32 pingTickCount;
		private bool isReady;
		private System.Net.NetworkInformation.Ping ping;
		private System.Int32 pingTimeoutMs;
		private bool repeatPing;
		private System.Int32 licenseCheckDelay;
		private Plc plc;
		private CpuType cpuType;
		private string ipAddress;
		private System.Int16 rack;
		private System.Int16 slot;
		private System.Int32 monitorInterval;
		private bool saveToLogFile;
		private bool enableLog;
		private bool showVariableContent;
		private bool showContentsInHex;
		private string logFilePath;
		private System.Int32 maxLogShownLines;
		private System.Int32 waitTimeoutMs;
		private System.Int32 pollCycleMs;
		private bool verifyWrites;
		private Rectangle collapseButtonBounds;
		private Rectangle floatButtonBounds;
		private Point mouseLocation;
		private System.Int32 expandedHeight;
		public TcpIpEventHandler<vmTcpIpNotifyEventArgs> onLineStateChanged;
		private CancellationTokenSource pollCancellation;
		private Thread pollThread;
		private bool autoRecoverEnabled;
		private System.Int32 reconnectInterval;
		private CancellationTokenSource cancellationSource;
		private Thread monitorThread;
		/// <summary>
		/// AutoResetEvent releases a single waiting thread per Set and then resets itself, so each
		/// signal is consumed exactly once.
		/// </summary>
		private AutoResetEvent threadEndedSignal;
		private DockExtender dockExtender;
		private IFloaty floatHost;
		private SourceGrid.Cells.Controllers.ToolTipText cellToolTip;
		private CellValueController cellValueController;
		private Queue<WriteRequest> writeQueue;
		private AutoResetEvent writeDoneSignal;
		private AutoResetEvent readSignal;
		private object syncRoot;
		private IContainer components;
		private TabControl mainTabs;
		private TabPage indicatorTab;
		private CheckBox repeatPingCheckBox;
		private Button pingButton;
		private PictureBox statusLamp;
		private Button actionButton;
		private TabPage logTab;
		private Button writeButton;
		private Button readButton;
		private ListBox logListBox;
		private TabPage aboutTab;
		private Label titleLabel;
		private LinkLabel websiteLink;
		private Label versionLabel;
		private Label authorLabel;
		private Label copyrightLabel;
		private ToolTip toolTip;
		private SaveFileDialog saveLogDialog;
		private Timer pingTimer;
		private ToolStripStatusLabel statusMessage;
		private OpenFileDialog fileDialog;

		public event vmS7PlcEventHandler<DataChangedEventArgs> OnDataChanged;
		[Description("在测试页显示变量数值。在选择不显示时，可节省CPU时间,也可记录到日志文件。")]
		[Category("OBDAFEN")]
		public bool ShowVariableContent {
			// Returns the field, so a value assigned before the handle exists is still reported
			// correctly.
			get {
				return showVariableContent;
			}
			set {
				showVariableContent = value;
				// Before the handle is created, no update is queued and the check box keeps its
				// old state; after that, BeginInvoke queues the update on the UI thread and
				// returns at once.
				if (IsHandleCreated) this.BeginInvoke(new Action(delegate {
					this.showValuesCheckBox.Checked = this.showVariableContent;
				}));
			}
		}

		System.Windows.Forms.TabPage settingsTab;
		System.Windows.Forms.GroupBox plcConfigGroup;
		System.Windows.Forms.TextBox slotBox;
		System.Windows.Forms.TextBox rackBox;
		System.Windows.Forms.Label rackLabel;
		System.Windows.Forms.TextBox ipTextBox;
		System.Windows.Forms.Label addressLabel;
		System.Windows.Forms.Label ipLabel;
		System.Windows.Forms.GroupBox loggingGroup;
		System.Windows.Forms.CheckBox enableLogCheck;
		System.Windows.Forms.TextBox maxLogLinesBox;
		System.Windows.Forms.Label logPathLabel;
		System.Windows.Forms.TextBox logFolderBox;
		System.Windows.Forms.Label intervalLabel;
		System.Windows.Forms.CheckBox logToFileCheck;
		System.Windows.Forms.GroupBox pingGroup;
		System.Windows.Forms.Button editVariablesButton;
		System.Windows.Forms.TextBox cycleTimeBox;
		System.Windows.Forms.Label pingTimeoutLabel;
		System.Windows.Forms.CheckBox autoRecoverCheck;
		System.Windows.Forms.Panel bottomPanel;
		System.Windows.Forms.Button activateButton;
		System.Windows.Forms.Label cpuTypeLabel;
		System.Windows.Forms.Label cpuTypeHint;
		System.Windows.Forms.ComboBox cpuComboBox;
		System.Windows.Forms.Label cycleTimeLabel;
		System.Windows.Forms.CheckBox showValuesCheckBox;
		System.Windows.Forms.CheckBox hexCheckBox;
		System.Windows.Forms.CheckBox verifyWritesCheckBox;
		SourceGrid.Grid variableGrid;
		System.Windows.Forms.Button saveButton;
		System.Windows.Forms.TextBox valueTextBox;
		private System.Windows.Forms.StatusStrip statusBar;
		private System.Windows.Forms.ToolStripStatusLabel statusLabel;
		private System.Windows.Forms.PictureBox logoBox;

		[Description("远端设备的IP地址")]
		[Category("OBDAFEN")]
		public string IpAddr {
			get {
				return ipAddress;
			}
			set {
				ipAddress = value;
				if (IsHandleCreated) this.BeginInvoke(new Action(() => { this.ipTextBox.Text = this.ipAddress; }));
			}
		}

		[Description("西门子PLC的导轨号")]
		[Category("OBDAFEN")]
		public System.Int16 Rack {
			get {
				return rack;
			}
			set {
				rack = value;
				if (IsHandleCreated) this.BeginInvoke(new Action(() => { this.rackBox.Text = this.rack.ToString(); }));
			}
		}

		[Description("西门子PLC的插槽号")]
		[Category("OBDAFEN")]
		public System.Int16 Slot {
			get {
				return slot;
			}
			set {
				slot = value;
				if (IsHandleCreated) this.BeginInvoke(new Action(() => { this.slotBox.Text = this.slot.ToString(); }));
			}
		}

		[Description ("轮询PLC数据的时间间隔")]
		[Category("OBDAFEN")]
		public System.Int32 CycleTime {
			get {
				return pollCycleMs;
			}
			set {
				pollCycleMs = value;
				// Values below 20 ms are raised to 20, e.g. assigning 5 stores 20, and the getter
				// and text box both show the raised value.
				if ( pollCycleMs < 20 )  pollCycleMs = 20 ;
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.cycleTimeBox.Text = this.pollCycleMs.ToString ( ) ; } ) ) ; 
			}
		}

		[Category("OBDAFEN")]
		[Description ("True:已经连接成功")]
		[Browsable ( false ) ]
		public bool IsConnected {
			get {
				// A PLC object is required even in simulation; Simulate only skips the
				// plc.IsConnected check.
				return ( plc != null ) && ( Simulate || plc.IsConnected ) ;
			}
		}

		[Description("在测试页以16进制显示收发的内容信息")]
		[Category("OBDAFEN")]
		public bool ShowContentsInHex {
			get {
				return showContentsInHex;
			}
			set {
				showContentsInHex = value;
				if ( IsHandleCreated ) {
					this.BeginInvoke ( new Action ( () => { this.hexCheckBox.Checked = this.showContentsInHex; } ) ) ; 
				}
			}
		}

		[Description ("是否保存日志到指定目录中，文件名为控件名+年月日的文本文件")]
		[Category("OBDAFEN")]
		public bool SaveToLogFile {
			get {
				return saveToLogFile;
			}
			set {
				saveToLogFile = value;
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.logToFileCheck.Checked = this.saveToLogFile; } ) ) ; 
			}
		}

		[Description("是否显示日志到日志页面")]
		[Category ( "OBDAFEN" ) ]
		public bool EnableLog {
			get {
				return enableLog;
			}
			set {
				enableLog = value;
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.enableLogCheck.Checked = this.enableLog; } ) ) ; 
			}
		}

		[Description("用于存放日志文件的文件夹，如果不存在，则创建之")]
		[Category("OBDAFEN")]
		public string LogFilePath {
			get {
				return logFilePath;
			}
			set {
				logFilePath = value;
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.logFolderBox.Text = this.logFilePath; } ) ) ; 
			}
		}

		[Description("日志列表中显示的最大行数，超过此行数的旧日志会删除")]
		[Category ( "OBDAFEN" ) ]
		public int MaxLogShownLines {
			get {
				return maxLogShownLines;
			}
			set {
				maxLogShownLines = value;
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.maxLogLinesBox.Text = this.maxLogShownLines.ToString ( ) ; } ) ) ; 
			}
		}

		[Description("缩小或还原显示")]
		[Category("OBDAFEN")]
		public bool Collapse {
			get {
				// Collapsed exactly when a saved height is held, i.e. expandedHeight is non-zero.
				return expandedHeight != 0 ;
			}
			set {
				// expandedHeight holds the expanded height while collapsed and is zero while
				// expanded, so the guard keeps a second collapse from overwriting the saved height
				// with the already collapsed one.
				if ( value && expandedHeight == 0) {
					expandedHeight = Height ;
					// The collapsed height is the bottom of the first tab header plus the status
					// bar, so only the tab strip and status bar stay visible.
					Rectangle rect = mainTabs.GetTabRect(0);
					Height = rect.Bottom + statusBar.Height ;

					// Make sure others can't overlap our control.
					BringToFront ( ) ;
				}
				// Expanding does anything only if a height was saved; clearing it afterwards marks
				// the control as expanded again.
				if ( ! value && expandedHeight > 0)  {
					Height = expandedHeight ;
					expandedHeight = 0 ;
				}
				// Runs whether or not the height changed, so the control is repainted on every
				// assignment.
				Invalidate ( ) ;
			}
		}

		[Description("使能线路检测，必要时尝试恢复")]
		[Category ( "OBDAFEN" ) ]
		public bool AutoRecover {
			get {
				return autoRecoverEnabled;
			}
			set {
				autoRecoverEnabled = value;
				// Delegates to SyncCheckBoxState on the UI thread instead of setting a single
				// check box here.
				if ( IsHandleCreated ) this.BeginInvoke ( new Action ( SyncCheckBoxState ) ) ; 
			}
		}

		[Description("Ping的时间间隔(ms)")]
		[Category ( "OBDAFEN" ) ]
		public int PingInterval {
			get {
				// Reads and writes the WinForms Timer directly, without marshalling;
				// Timer.Interval rejects values below 1 with an ArgumentOutOfRangeException.
				return pingTimer.Interval ;
			}
			set {
				pingTimer.Interval = value ;
			}
		}

		[Description("Ping的超时时间，超过此时间就认为网络断开")]
		[Category ( "OBDAFEN" ) ]
		public int PingTimeout {
			get {
				return pingTimeoutMs ;
			}
			set {
				// Used by Ping as the timeout passed to Ping.Send.
				pingTimeoutMs = value ;
			}
		}

		public bool Ping ( out long timeused ) {
			// Stays -1 when simulating or when an exception is caught, so callers can tell that no
			// round trip was measured.
			timeused = -1 ;
			if ( Simulate ) return true ;
			try {
				// Parse throws on a null or malformed address; the catch turns that into false
				// without setting ErrMsg.
				IPAddress address = IPAddress.Parse ( ipAddress ) ;
				System.Net.NetworkInformation.PingReply reply = ping.Send ( address, pingTimeoutMs ) ;
				timeused = reply.RoundtripTime ;
				// A failed reply sets ErrMsg with the status and time; a successful reply slower
				// than 100 ms also sets ErrMsg, but the method still returns true.
				if ( reply.Status != System.Net.NetworkInformation.IPStatus.Success )
					ErrMsg = StringResources.StringTable.LlGgfKfUEV ( 882 ) + reply.Status.ToString ( ) + StringResources.StringTable.LlGgfKfUEV ( 896 ) + timeused.ToString ( ) ;
				else if ( timeused > 100 )
					ErrMsg = StringResources.StringTable.LlGgfKfUEV ( 908 ) + timeused.ToString ( ) ;
				return reply.Status == System.Net.NetworkInformation.IPStatus.Success ;
			}
			catch {
				return false ;
			}
		}

		public string CurCpuType {
			get {
				// Reverse lookup: SingleOrDefault gives null when no name maps to the current type
				// and throws InvalidOperationException if two names map to it.
				string strType = CpuTypes.Where ( x => x.Value == cpuType ).Select ( x => x.Key ).SingleOrDefault ( ) ;
				return strType ;
			}
			set {
				// Unknown names are ignored and leave cpuType unchanged; a null name throws
				// ArgumentNullException from ContainsKey.
				if ( CpuTypes.ContainsKey ( value ) ) {
					this.cpuType = CpuTypes [ value ] ;

					// The lambda captures value, so the combo box shows the name that was
					// assigned, not one looked up again.
					if ( IsHandleCreated ) this.BeginInvoke ( new Action ( () => { this.cpuComboBox.Text = value ; } ) ) ; 
				}
			}
		}

		[Category("OBDAFEN")]
		[Description("显示/隐藏控件的关于页面")]
		public bool ShowAboutPage {
			get {
				// The getter reads the tab collection directly, so right after the setter it can
				// still report the old state until the queued update has run.
				return mainTabs.Contains ( aboutTab ) ;
			}
			set {
				bool visible = value;
				// The owner and the requested visibility are captured in an AboutPageWriter whose
				// UpdateTabVisibility runs later on the UI thread; nothing happens before the
				// handle exists.
				if ( this.IsHandleCreated ) this.BeginInvoke ( new System.Action ( new AboutPageWriter { Owner = this, value = visible }.UpdateTabVisibility ) ) ; 
			}
		}

		[Category("OBDAFEN")]
		[Description("监控线路的间隔时间")]
		public int MonitorInterval {
			get { return monitorInterval ; }
			// No range check is applied here, unlike CycleTime.
			set { monitorInterval = value ; }
		}

		[Browsable(false)]
		public string FilePath {
			get { return this.configFilePath ; }
			set { this.configFilePath = value ; }
		}

		[Browsable ( false ) ]
		public Dictionary<string, Variable> Variables {
			// Returns the live dictionary rather than a copy, so callers share and can change the
			// control's variable table.
			get { return this.variables ; }
		}

		[Browsable ( false ) ]
		public string ErrMsg {
			get {
				return errorMessage ; 
			}
			set {
				// Every assignment, even of the same text, is stored and passed to ShowError.
				errorMessage = value ;
				ShowError ( errorMessage ) ; 
			}
		}

		bool simulateMode ;
		[Browsable ( false ) ]
		public bool Simulate {
			// A plain field with no UI sync; it changes the results of IsConnected and Ping.
			get => simulateMode ;
			set => simulateMode = value ;
		}

		/// <summary>
		/// Each overload formats with ToString() in the current culture; for float this can produce
		/// a comma decimal, e.g. 1.5 as "1,5", before the string overload receives it.
		/// </summary>
		public bool Set ( string strVarName, ushort value, bool wait = false ) => Set ( strVarName, value.ToString(), wait ) ;
		public bool Set ( string strVarName, short value, bool wait = false) => Set(strVarName, value.ToString(), wait);
		public bool Set ( string strVarName, uint value, bool wait = false ) => Set ( strVarName, value.ToString ( ), wait ) ;
		public bool Set ( string strVarName, int value, bool wait = false ) => Set ( strVarName, value.ToString ( ), wait ) ;
		public bool Set ( string strVarName, float value, bool wait = false ) => Set ( strVarName, value.ToString ( ), wait ) ;
	}
}
