/*
 * Nested helper types and small methods of the vmS7Client control, which shows S7 PLC variables in
 * a SourceGrid. Two grid controllers handle mouse input: a right-click menu copies a cell's value
 * to the clipboard, and a click records the name in column 1 of the clicked row. DataTypeMap,
 * DataBlock and WriteRequest hold block and write data, and DataChangedEventArgs carries a copied
 * array of changed variables to OnDataChanged subscribers. Most other classes pair an Owner with
 * one value and a parameterless method that applies it to one control of the owner, such as a text
 * box, check box, grid cell, tab page or log list. The cell refreshers write a variable's value
 * into row Target.Priority, column 2, in hex for 16-bit and 32-bit integer types when
 * showContentsInHex is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using S7.Net;
using OBDAFEN.PubVarFuncs;
using SourceGrid;
using SourceGrid.Cells;


namespace OBDAFEN.SiemensPlc
{
    #region vmS7Client
    public partial class vmS7Client : System.Windows.Forms.UserControl
    {


        #region class CellValueController
        /// <summary>
        /// Grid controller that gives cells a right-click menu; the menu is built once per
        /// controller and reused for every cell the controller is attached to.
        /// </summary>
        internal class CellValueController : SourceGrid.Cells.Controllers.ControllerBase
        {
            /// <summary>
            /// Shared menu whose Tag holds the value of the cell last right-clicked, which
            /// OnCopyClicked reads.
            /// </summary>
            System.Windows.Forms.ContextMenu contextMenu;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public CellValueController()
            {
                contextMenu = new ContextMenu();
                // The item is wired to OnCopyClicked; whatever the label says, what gets copied is
                // the value the clicked cell holds.
                contextMenu.MenuItems.Add("Copy varName to Clipboard", new EventHandler(OnCopyClicked));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnMouseUp(CellContext sender, MouseEventArgs e)
            {
                // Base handling runs first, so the cell's other mouse behaviour is kept.
                base.OnMouseUp(sender, e);

                if (e.Button == MouseButtons.Right)
                {
                    // Tag is set before Show so the copy handler sees this cell's value and not
                    // one from an earlier click; e.X and e.Y place the menu relative to the grid.
                    contextMenu.Tag = sender.Value;
                    contextMenu.Show(sender.Grid, new Point(e.X, e.Y));
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void OnCopyClicked(object sender, EventArgs e)
            {
                // A cell with a null value copies nothing, and the clipboard keeps its contents.
                if (contextMenu.Tag != null)
                    Clipboard.SetDataObject(contextMenu.Tag);
            }
        }
        #endregion

        #region class GridRowController
        /// <summary>
        /// Grid controller that tracks which variable the user picked by clicking any cell of a
        /// row.
        /// </summary>
        internal class GridRowController : SourceGrid.Cells.Controllers.ControllerBase
        {
            /// <summary>
            /// Owner control whose grid is read and whose selected-name field is written on each
            /// click.
            /// </summary>
            private vmS7Client owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public GridRowController(vmS7Client p1)
            {
                owner = p1;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnClick(CellContext sender, EventArgs e)
            {
                base.OnClick(sender, e);
                int row = sender.Position.Row;
                // Column 1 of the clicked row holds the name; a click on row 0 stores that row's
                // column-1 text as well.
                owner._strSelectedVariableName = owner.variableGrid[row, 1].DisplayText;
            }
        }
        #endregion

        #region delegate TcpIpEventHandler
        /// <summary>
        /// Generic event delegate; its type parameter is named TcpIpNotifyEventArgs and may be any
        /// EventArgs type.
        /// </summary>
        [Serializable]
        public delegate void TcpIpEventHandler<TcpIpNotifyEventArgs>(Object sender, TcpIpNotifyEventArgs e) where TcpIpNotifyEventArgs : EventArgs;
        #endregion
        #region class DataChangedEventArgs
        /// <summary>
        /// Event data for OnDataChanged, listing the variables of one change batch.
        /// </summary>
        public class DataChangedEventArgs : EventArgs
        {
            private Variable[] changedVariables;
            public Variable[] ChangedVariables
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return changedVariables;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DataChangedEventArgs(Variable[] _vars)
            {
                // ToArray makes a new array, so later changes to the caller's array do not alter
                // what subscribers see; the Variable objects themselves are shared. A null array
                // throws ArgumentNullException.
                changedVariables = _vars.ToArray<Variable>();
            }

        }
        #endregion

        #region class DataTypeMap
        /// <summary>
        /// Groups data blocks by number for one block data type parsed from a string.
        /// </summary>
        private class DataTypeMap
        {
            public DataType BlockDataType;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DataTypeMap(string s)
            {
                VarsPerDB = new Dictionary<int, DataBlock>();
                BlockDataType = DataType.DataBlock;
                // Enum.TryParse matches the string against DataType member names; a string that
                // does not match only writes a console message, and construction still completes.
                if (!Enum.TryParse(s, out BlockDataType))
                    Console.WriteLine("can't parse this: " + s + StringResources.StringTable.LlGgfKfUEV(5478));
            }

            /// <summary>
            /// Keyed by DB number, starting empty.
            /// </summary>
            public Dictionary<int, DataBlock> VarsPerDB;
        }
        #endregion
        #region class WriteRequest
        /// <summary>
        /// One pending write: the buffer to send, the variable it comes from and a second variable
        /// carrying the reply value.
        /// </summary>
        private class WriteRequest
        {
            public byte[] Payload;
            public Variable SourceVariable;
            public Variable TargetVariable;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public WriteRequest(Variable v, byte[] _buf2read, string _replyValue)
            {
                Payload = _buf2read;
                SourceVariable = v;
                // TargetVariable is built from v and then given _replyValue, so SourceVariable's
                // Value is left as it was.
                TargetVariable = new Variable(v);
                TargetVariable.Value = _replyValue;
            }
        }
        #endregion
        #region class DataBlock
        /// <summary>
        /// Describes one PLC data block and the variables read from it.
        /// </summary>
        private class DataBlock
        {
            public int Offset;
            public int Number;
            public int BlockType;
            public int Length;
            public int DbSize;
            private List<Variable> variables;
            public List<Variable> Variables;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DataBlock(int _db)
            {
                // Number is the DB number passed in; Offset and Length stay 0 until set.
                Number = _db;
                // Starts at int.MaxValue: a DB whose size is not known yet limits no read.
                DbSize = int.MaxValue;
                variables = new List<Variable>();
                Variables = new List<Variable>();
                // Every block made here is tagged with Sharp7's DB block type code.
                BlockType = Sharp7.S7Client.Block_DB;
            }
        }
        #endregion

        /// <summary>
        /// Predicate for LINQ over the CPU type name map: true for the entry whose CpuType equals
        /// the control's current cpuType. IsCpuTypeMatch and HasSelectedCpuType make the same test.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        Boolean IsSelectedCpuType(KeyValuePair<string, CpuType> x)
        {
            return x.Value == cpuType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SyncCheckBoxState()
        {
            // Copies the autoRecoverEnabled field to the check box; if the state changes, setting
            // Checked raises the box's CheckedChanged handlers.
            autoRecoverCheck.Checked = autoRecoverEnabled;
        }

        #region method ResetStatusText
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResetStatusText()
        {
            // The button now offers disconnect while the status text says a connection is pending.
            actionButton.Text = Properties.Resources.btn_Disconnect;
            ErrMsg = Properties.Resources.connect_pending;
            // Start has just checked each variable against its DB's size: redraw the validity.
            RefreshGrid();
            indicatorTab.Refresh();
        }
        #endregion

        #region method ShowStatusMessage
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowStatusMessage()
        {
            // Counterpart of ResetStatusText: the button offers connect again and the error text
            // says not connected.
            actionButton.Text = Properties.Resources.btn_ConnectNew;
            SetError(Properties.Resources.ready_NotConnected);
            indicatorTab.Refresh();
        }
        #endregion

        #region method IsCpuTypeMatch
        [MethodImpl(MethodImplOptions.NoInlining)]
        Boolean IsCpuTypeMatch(KeyValuePair<string, CpuType> x)
        {
            // Same test as IsSelectedCpuType.
            return x.Value == cpuType;
        }
        #endregion

        #region method HasSelectedCpuType
        [MethodImpl(MethodImplOptions.NoInlining)]
        Boolean HasSelectedCpuType(KeyValuePair<string, CpuType> x)
        {
            // Same test as IsSelectedCpuType.
            return x.Value == cpuType;
        }
        #endregion

        #region class CheckedStateUpdater
        /// <summary>
        /// Holder pairing the owner with a flag; UpdateChecked writes the flag to
        /// showValuesCheckBox. The holder classes below follow this pattern: set Owner and value,
        /// then call the method.
        /// </summary>
        private sealed class CheckedStateUpdater
        {
            public vmS7Client Owner;
            public bool value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void UpdateChecked()
            {
                Owner.showValuesCheckBox.Checked = value;
            }
        }
        #endregion

        #region class SelectorCache
        /// <summary>
        /// Holds selector methods for LINQ over the CPU type map and the variable map; Instance is
        /// created once, by the static constructor.
        /// </summary>
        [Serializable]
        private sealed class SelectorCache
        {
            public static readonly SelectorCache Instance;
            public static Func<KeyValuePair<string, CpuType>, string> CpuTypeKeySelector;
            public static Func<KeyValuePair<string, Variable>, string> VariableDeviceSelector;
            public static Func<KeyValuePair<string, Variable>, int> VariableDbSelector;
            public static Func<KeyValuePair<string, Variable>, string> VariableKeySelector;
            public static Func<KeyValuePair<string, Variable>, Variable> VariableValueSelector;
            public static Func<KeyValuePair<string, CpuType>, string> CpuTypeLabelSelector;
            public static Func<KeyValuePair<string, CpuType>, string> CpuTypeTextSelector;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static SelectorCache()
            {
                Instance = new SelectorCache();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetCpuTypeKey(KeyValuePair<string, CpuType> x)
            {
                // GetCpuTypeKey, GetCpuTypeName and GetCpuTypeLabel all return the entry's string
                // key.
                return x.Key;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetVariableDevice(KeyValuePair<string, Variable> p)
            {
                // Together, the device and DB selectors let variables be grouped by device and
                // then by data block number.
                return p.Value.Device;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal int GetVariableDb(KeyValuePair<string, Variable> p)
            {
                return p.Value.DB;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetVariableKey(KeyValuePair<string, Variable> p)
            {
                return p.Key;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Variable GetVariableValue(KeyValuePair<string, Variable> p)
            {
                return p.Value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetCpuTypeName(KeyValuePair<string, CpuType> x)
            {
                return x.Key;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetCpuTypeLabel(KeyValuePair<string, CpuType> x)
            {
                return x.Key;
            }
        }
        #endregion

        #region class CpuTypeWriter
        /// <summary>
        /// Writes value as the text of cpuComboBox.
        /// </summary>
        private sealed class CpuTypeWriter
        {
            public vmS7Client Owner;
            public string value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.cpuComboBox.Text = value;
            }
        }
        #endregion

        #region class AboutPageWriter
        /// <summary>
        /// Shows or hides the about tab page according to value.
        /// </summary>
        private sealed class AboutPageWriter
        {
            public bool value;
            public vmS7Client Owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void UpdateTabVisibility()
            {
                // Contains checks whether aboutTab is currently a child of mainTabs, that is,
                // shown as a page.
                bool shown = Owner.mainTabs.Contains(Owner.aboutTab);
                // Adding or removing only when the state differs keeps the page from being added
                // twice or removed while absent; a second call with the same value does nothing.
                if (value && !shown)
                    Owner.mainTabs.TabPages.Add(Owner.aboutTab);
                if (!value && shown)
                    Owner.mainTabs.TabPages.Remove(Owner.aboutTab);
            }
        }
        #endregion

        #region class IpAddrWriter
        /// <summary>
        /// Writes value to ipTextBox.
        /// </summary>
        private sealed class IpAddrWriter
        {
            public vmS7Client Owner;
            public string value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.ipTextBox.Text = value;
            }
        }
        #endregion

        #region class Int16TextUpdater
        /// <summary>
        /// Writes the short value to rackBox in decimal, so 0 becomes "0".
        /// </summary>
        private sealed class Int16TextUpdater
        {
            public vmS7Client Owner;
            public short value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.rackBox.Text = value.ToString();
            }
        }
        #endregion

        #region class Int16FieldUpdater
        /// <summary>
        /// Same as Int16TextUpdater, but for slotBox.
        /// </summary>
        private sealed class Int16FieldUpdater
        {
            public vmS7Client Owner;
            public short value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.slotBox.Text = value.ToString();
            }
        }
        #endregion

        #region class CycleTimeWriter
        /// <summary>
        /// Writes the cycle time to cycleTimeBox in decimal.
        /// </summary>
        private sealed class CycleTimeWriter
        {
            public vmS7Client Owner;
            public int value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.cycleTimeBox.Text = value.ToString();
            }
        }
        #endregion

        #region class HexContentsWriter
        /// <summary>
        /// Switches the grid's column 0 between plain text and hex text, and keeps hexCheckBox in
        /// step.
        /// </summary>
        private sealed class HexContentsWriter
        {
            public vmS7Client Owner;
            public bool value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void ToggleHexDisplay()
            {
                // Returning when the box already shows value keeps a text from being converted
                // twice, which would give hex of hex.
                if (Owner.hexCheckBox.Checked == value)
                    return;

                Owner.hexCheckBox.Checked = value;
                // Every row is converted, row 0 included.
                for (int row = 0; row < Owner.variableGrid.Rows.Count; row++)
                {
                    string current = Owner.variableGrid[row, 0].Value.ToString();
                    // True converts each stored text to hex and false converts it back, using the
                    // shared vmPubVarFuncs helpers.
                    Owner.variableGrid[row, 0].Value = value
                        ? vmPubVarFuncs.StringValuesToHexString(current)
                        : vmPubVarFuncs.HexStringValuesToString(current);
                }
            }
        }
        #endregion

        #region class CheckedFlagUpdater
        /// <summary>
        /// Writes value to logToFileCheck.
        /// </summary>
        private sealed class CheckedFlagUpdater
        {
            public vmS7Client Owner;
            public bool value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetChecked()
            {
                Owner.logToFileCheck.Checked = value;
            }
        }
        #endregion

        #region class CheckBoxStateUpdater
        /// <summary>
        /// Writes value to enableLogCheck.
        /// </summary>
        private sealed class CheckBoxStateUpdater
        {
            public vmS7Client Owner;
            public bool value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetChecked()
            {
                Owner.enableLogCheck.Checked = value;
            }
        }
        #endregion

        #region class LogPathWriter
        /// <summary>
        /// Writes value to logFolderBox.
        /// </summary>
        private sealed class LogPathWriter
        {
            public vmS7Client Owner;
            public string value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.logFolderBox.Text = value;
            }
        }
        #endregion

        #region class CountTextUpdater
        /// <summary>
        /// Writes the count to maxLogLinesBox in decimal.
        /// </summary>
        private sealed class CountTextUpdater
        {
            public vmS7Client Owner;
            public int value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void SetText()
            {
                Owner.maxLogLinesBox.Text = value.ToString();
            }
        }
        #endregion

        #region class VarLookup
        /// <summary>
        /// Predicate holder for finding a variable map entry by name.
        /// </summary>
        private sealed class VarLookup
        {
            public string strVarName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesVariableName(KeyValuePair<string, Variable> x)
            {
                // Uses string ==, an ordinal, case-sensitive compare: "Motor1" does not match
                // "motor1".
                return x.Key == strVarName;
            }
        }
        #endregion

        #region class RowRemover
        /// <summary>
        /// Trims the grid back to its first row.
        /// </summary>
        private sealed class RowRemover
        {
            public vmS7Client Owner;
            public int cnt;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RemoveExtraRows()
            {
                // Removing index 1 on each pass shifts the next row up; with cnt 4 the loop runs 3
                // times and removes rows 1 to 3, leaving row 0. A cnt of 0 or 1 removes nothing.
                for (int i = 1; i < cnt; i++)
                    Owner.variableGrid.Rows.Remove(1);
            }
        }
        #endregion

        #region class CellValueRefresher
        /// <summary>
        /// Puts one variable's current value into its grid cell.
        /// </summary>
        private sealed class CellValueRefresher
        {
            public Variable Target;
            public vmS7Client Owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RefreshCell()
            {
                string text = Target.Value;
                // Only 16-bit and 32-bit integer types are shown in hex; every other type keeps
                // its text even in hex mode.
                if (Owner.showContentsInHex)
                {
                    switch (Target.Type)
                    {
                        case Variable.DataType.UInt16:
                        case Variable.DataType.Int16:
                            text = vmPubVarFuncs.Int16ToHexString(Target.Value);
                            break;
                        case Variable.DataType.UInt32:
                        case Variable.DataType.Int32:
                            text = vmPubVarFuncs.Int32ToHexString(Target.Value);
                            break;
                    }
                }

                // Target.Priority serves as the row index and column 2 holds the value; the
                // tooltip repeats the text so long values can still be read.
                Owner.variableGrid[Target.Priority, 2].Value = text;
                Owner.variableGrid[Target.Priority, 2].ToolTipText = text;

                // Refresh is skipped while the grid is hidden, but the cell value is still
                // updated.
                if (Owner.variableGrid.Visible)
                    Owner.variableGrid.Refresh();
            }
        }
        #endregion

        #region class BatchNotifier
        /// <summary>
        /// Raises OnDataChanged for one batch, with the owner as sender.
        /// </summary>
        private sealed class BatchNotifier
        {
            public Variable[] arrVars;
            public vmS7Client Owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RaiseDataChanged()
            {
                // Each call builds a new DataChangedEventArgs, so each raise hands subscribers a
                // fresh copy of arrVars.
                Owner.OnDataChanged.Invoke(Owner, new DataChangedEventArgs(arrVars));
            }
        }
        #endregion

        #region class CellDisplayRefresher
        /// <summary>
        /// Does the same job as CellValueRefresher with if branches; BatchVariableNotifier reaches
        /// the control through it.
        /// </summary>
        private sealed class CellDisplayRefresher
        {
            public Variable Target;
            public vmS7Client Owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RefreshCell()
            {
                string shown;
                // Same formatting rule as CellValueRefresher: hex only for 16-bit and 32-bit
                // integer types, and only while showContentsInHex is set.
                if (!Owner.showContentsInHex)
                {
                    shown = Target.Value;
                }
                else if (Target.Type == Variable.DataType.UInt16 || Target.Type == Variable.DataType.Int16)
                {
                    shown = vmPubVarFuncs.Int16ToHexString(Target.Value);
                }
                else if (Target.Type == Variable.DataType.UInt32 || Target.Type == Variable.DataType.Int32)
                {
                    shown = vmPubVarFuncs.Int32ToHexString(Target.Value);
                }
                else
                {
                    shown = Target.Value;
                }

                // Row Target.Priority, column 2, as in CellValueRefresher.
                var cell = Owner.variableGrid[Target.Priority, 2];
                cell.Value = shown;
                cell.ToolTipText = shown;

                if (Owner.variableGrid.Visible)
                    Owner.variableGrid.Refresh();
            }
        }
        #endregion

        #region class BatchVariableNotifier
        /// <summary>
        /// Notifier that reaches the control through a CellDisplayRefresher instead of holding the
        /// owner itself.
        /// </summary>
        private sealed class BatchVariableNotifier
        {
            public Variable[] arrVars;
            /// <summary>
            /// Must be set, with its Owner, before RaiseDataChanged runs.
            /// </summary>
            public CellDisplayRefresher Parent;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void RaiseDataChanged()
            {
                // Raises OnDataChanged on the owner of the parent refresher, with the owner as
                // sender.
                Parent.Owner.OnDataChanged.Invoke(Parent.Owner, new DataChangedEventArgs(arrVars));
            }
        }
        #endregion

        #region class ErrorMessageInvoker
        /// <summary>
        /// Adds one message to the on-screen log, the status line and the log file.
        /// </summary>
        private sealed class ErrorMessageInvoker
        {
            public vmS7Client Owner;
            public string msg;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void AppendLogMessage()
            {
                ListBox log = Owner.logListBox;
                // The new message goes to the end, so the list reads from oldest to newest.
                log.Items.Add(msg);
                // The oldest items are dropped until the list is within maxLogShownLines, also after the
                // limit is lowered.
                while (log.Items.Count > Owner.maxLogShownLines)
                    log.Items.RemoveAt(0);
                // Scrolls so the last full page of items is visible: 50 items, a Height of 200 and
                // an ItemHeight of 20 give a TopIndex of 40.
                log.TopIndex = log.Items.Count - log.Height / log.ItemHeight;

                // Tabs become spaces and one resource-table string is removed, giving a compact
                // text for the single-line status label.
                Owner.statusLabel.Text = msg.Replace('\t', ' ').Replace(StringResources.StringTable.LlGgfKfUEV(1486), "");
                // The label and owner are passed on with true; WriteLogEntry then gets the
                // unaltered msg, tabs included.
                TruncateChildTextAccordingToControlWidth(Owner.statusLabel, Owner, true);
                Owner.WriteLogEntry(msg);
            }
        }
        #endregion
    }
    #endregion
}
