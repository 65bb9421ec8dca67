/*
 * A dialog that lets a user edit a set of PLC variables in a seven-column grid and hands back the
 * edited set. The constructor copies the caller's dictionary and sets up the cell editors, which
 * are shared across cells. On load, the header row is built once and one row per variable is
 * appended. A nested controller handles edits: it marks the dialog dirty with a trailing "*" in
 * the title and, depending on the chosen device and data type, replaces and locks that row's DB,
 * bit address and size cells. Save rebuilds the dictionary from the grid rows and closes with OK;
 * the caller then reads the result through GetVariables.
 */
using S7.Net;
using SourceGrid;
using SourceGrid.Cells.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PlcVariableEditor
{
    internal class VariableEditorForm : Form
    {
        /// <summary>
        /// Names of Variable.DataType, offered as the fixed choices of the data type combo in
        /// column 4.
        /// </summary>
        private string[] dataTypeNames;
        /// <summary>
        /// Each editor instance is handed to every cell that uses it, so a setting made on one
        /// editor applies to all of those cells at once.
        /// </summary>
        private SourceGrid.Cells.Editors.ComboBox deviceEditor;
        private SourceGrid.Cells.Editors.ComboBox dataTypeEditor;
        private SourceGrid.Cells.Editors.ComboBox bitAddrEditor;
        private SourceGrid.Cells.Editors.TextBoxNumeric numericEditor;
        /// <summary>
        /// Working dictionary: it starts as a copy of the caller's variables, Save clears and
        /// refills it, and GetVariables returns it.
        /// </summary>
        private Dictionary<string, OBDAFEN.SiemensPlc.Variable> variables;
        /// <summary>
        /// Read by GridChangeController to decide whether a data block row gets a locked DB value
        /// of 0.
        /// </summary>
        private CpuType cpuType;
        private System.ComponentModel.IContainer components;
        private SourceGrid.Grid grid;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.Button removeRowButton;
        private System.Windows.Forms.Button addRowButton;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.Button cancelButton;

        /// <summary>
        /// cpuType decides whether the DB column is locked for data blocks.
        /// </summary>
        public VariableEditorForm(CpuType cpuType, Dictionary<string, OBDAFEN.SiemensPlc.Variable> vars)
        {
            dataTypeNames = Enum.GetNames(typeof(OBDAFEN.SiemensPlc.Variable.DataType));
            deviceEditor = new SourceGrid.Cells.Editors.ComboBox(typeof(string));
            dataTypeEditor = new SourceGrid.Cells.Editors.ComboBox(typeof(string));
            bitAddrEditor = new SourceGrid.Cells.Editors.ComboBox(typeof(string));
            numericEditor = new SourceGrid.Cells.Editors.TextBoxNumeric(typeof(int));
            variables = new Dictionary<string, OBDAFEN.SiemensPlc.Variable>();
            components = null;

            InitializeComponent();
            // Must run after InitializeComponent, because the dirty mark lives in Text and that
            // method sets the title; a fresh dialog starts without the "*".
            SetDirty(false);

            // Edits are made to a copy of the caller's variables, so a cancelled dialog leaves the
            // caller's instance as it was.
            variables = new Dictionary<string, OBDAFEN.SiemensPlc.Variable>(vars);
            this.cpuType = cpuType;

            // Allowed range is 0 to 254; NumericEditorKeyPress applies the same upper bound while
            // the user types.
            numericEditor.MinimumValue = 0;
            numericEditor.MaximumValue = 254;
            numericEditor.KeyPress += NumericEditorKeyPress;

            // The device combo offers the names of the DataType enum, and GridChangeController
            // parses the chosen name back when column 0 changes.
            var names = Enum.GetNames(typeof(DataType));
            deviceEditor.StandardValues = names.ToArray();
            // DropDownList style limits the user to the listed names; free text cannot be typed.
            deviceEditor.EditableMode = SourceGrid.EditableMode.Focus | SourceGrid.EditableMode.DoubleClick | SourceGrid.EditableMode.AnyKey | SourceGrid.EditableMode.F2Key;
            ((System.Windows.Forms.ComboBox)deviceEditor.Control).DropDownStyle = ComboBoxStyle.DropDownList;
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
            // The header is built first as row 0, so variable rows start at index 1 and RowsCount
            // is always the next free index.
            InitializeGridHeader();
            foreach (KeyValuePair<string, OBDAFEN.SiemensPlc.Variable> kvp in variables)
            {
                int rows = grid.RowsCount;
                grid.Rows.Insert(rows);

                OBDAFEN.SiemensPlc.Variable variable = kvp.Value;

                // This column order must match the order SaveButtonClick reads back: device, DB,
                // start address, name, data type, bit address, size.
                grid[rows, 0] = new SourceGrid.Cells.Cell(variable.Device, deviceEditor);
                grid[rows, 1] = new SourceGrid.Cells.Cell(variable.DB, typeof(int));
                grid[rows, 2] = new SourceGrid.Cells.Cell(variable.StartAddr, typeof(int));
                grid[rows, 3] = new SourceGrid.Cells.Cell(variable.Name, typeof(string));

                grid[rows, 4] = new SourceGrid.Cells.Cell(variable.Type, dataTypeEditor);
                grid[rows, 5] = new SourceGrid.Cells.Cell(variable.BitAddr, bitAddrEditor);
                grid[rows, 6] = new SourceGrid.Cells.Cell(variable.Size, typeof(int));

                // The header text of column 6 follows the type of the last variable loaded: "Bit"
                // for a Bit variable, "Byte" otherwise. In both cases the size cell is rebuilt as
                // uint.
                switch (variable.Type)
                {
                    case OBDAFEN.SiemensPlc.Variable.DataType.Bit:
                        grid[0, 6].Value = "Bit";
                        grid[rows, 6] = new SourceGrid.Cells.Cell(variable.Size, typeof(uint));
                        break;
                    default:
                        grid[0, 6].Value = "Byte";
                        grid[rows, 6] = new SourceGrid.Cells.Cell(variable.Size, typeof(uint));
                        break;
                }
            }
            // Only the first four columns are auto-sized to their content before every column is
            // stretched to fill the grid width.
            grid.Columns[0].AutoSizeMode = SourceGrid.AutoSizeMode.Default;
            grid.Columns[1].AutoSizeMode = SourceGrid.AutoSizeMode.Default;
            grid.Columns[2].AutoSizeMode = SourceGrid.AutoSizeMode.Default;
            grid.Columns[3].AutoSizeMode = SourceGrid.AutoSizeMode.Default;
            grid.MinimumWidth = 50;
            grid.AutoSizeCells();

            grid.AutoStretchColumnsToFitWidth = true;
            grid.Columns.StretchToFit();
        }

        private void InitializeGridHeader()
        {
            // Returns early once any row exists, so the header, the editor settings and the change
            // controller are set up only once.
            if (grid.RowsCount > 0) return;

            grid.BorderStyle = BorderStyle.FixedSingle;
            // Widens the grid from the two columns set in InitializeComponent to the seven data
            // columns.
            grid.ColumnsCount = 7;
            grid.FixedRows = 1;

            DevAge.Drawing.RectangleBorder columnBorder = new DevAge.Drawing.RectangleBorder(
                new DevAge.Drawing.BorderLine(System.Drawing.Color.DarkGreen),
                new DevAge.Drawing.BorderLine(System.Drawing.Color.DarkGreen));
            DevAge.Drawing.VisualElements.ColumnHeader columnBackground = new DevAge.Drawing.VisualElements.ColumnHeader();
            columnBackground.Border = columnBorder;
            columnBackground.BackColor = System.Drawing.Color.ForestGreen;
            columnBackground.BackgroundColorStyle = DevAge.Drawing.BackgroundColorStyle.Solid;
            grid.Rows.Insert(0);

            SourceGrid.Cells.Views.ColumnHeader view = new SourceGrid.Cells.Views.ColumnHeader();
            view.Font = new System.Drawing.Font(grid.Font, System.Drawing.FontStyle.Regular);
            view.Background = columnBackground;
            view.ForeColor = System.Drawing.Color.White;

            // Automatic sorting is turned off on every header, so clicking a header cannot reorder
            // rows; save assigns Priority from that row order.
            SourceGrid.Cells.ColumnHeader c = new SourceGrid.Cells.ColumnHeader("Device");
            c.AutomaticSortEnabled = false;
            grid[0, 0] = c;
            grid[0, 0].View = view;

            c = new SourceGrid.Cells.ColumnHeader("DB");
            c.AutomaticSortEnabled = false;
            grid[0, 1] = c;
            grid[0, 1].View = view;

            c = new SourceGrid.Cells.ColumnHeader("StAddr");
            c.AutomaticSortEnabled = false;
            grid[0, 2] = c;
            grid[0, 2].View = view;

            c = new SourceGrid.Cells.ColumnHeader("Name");
            c.AutomaticSortEnabled = false;
            grid[0, 3] = c;
            grid[0, 3].View = view;

            c = new SourceGrid.Cells.ColumnHeader("DataType");
            c.AutomaticSortEnabled = false;
            grid[0, 4] = c;
            grid[0, 4].View = view;
            // Every header cell is given the same view object, so this alignment applies to all
            // headers, not only this column.
            grid[0, 4].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

            c = new SourceGrid.Cells.ColumnHeader("BitAddr");
            c.AutomaticSortEnabled = false;
            grid[0, 5] = c;
            grid[0, 5].View = view;
            grid[0, 5].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

            c = new SourceGrid.Cells.ColumnHeader("Byte");
            c.AutomaticSortEnabled = false;
            grid[0, 6] = c;
            grid[0, 6].View = view;

            dataTypeEditor.StandardValues = dataTypeNames;
            dataTypeEditor.EditableMode = SourceGrid.EditableMode.Focus | SourceGrid.EditableMode.DoubleClick | SourceGrid.EditableMode.AnyKey | SourceGrid.EditableMode.F2Key;
            ((System.Windows.Forms.ComboBox)dataTypeEditor.Control).DropDownStyle = ComboBoxStyle.DropDownList;

            // New rows start at "NULL" (see AddRowButtonClick); the other choices are 0 through 7.
            bitAddrEditor.StandardValues = new string[] { "NULL", "0", "1", "2", "3", "4", "5", "6", "7" };
            bitAddrEditor.EditableMode = SourceGrid.EditableMode.Focus | SourceGrid.EditableMode.DoubleClick | SourceGrid.EditableMode.AnyKey | SourceGrid.EditableMode.F2Key;
            ((System.Windows.Forms.ComboBox)bitAddrEditor.Control).DropDownStyle = ComboBoxStyle.DropDownList;

            // Registered once because of the guard above; it reacts to every value change in the
            // grid.
            GridChangeController controller = new GridChangeController(this);
            grid.Controller.AddController(controller);
        }

        public string GetTitle()
        {
            return Text;
        }

        public void SetTitle(string title)
        {
            Text = title;
        }

        public bool IsDirty()
        {
            // The dialog counts as dirty exactly when its title ends with "*"; no separate flag is
            // kept.
            return Text.EndsWith("*");
        }

        public void SetDirty(bool dirty)
        {
            // Adds or strips a single trailing "*". Example: "Variable Editor - Temporary" becomes
            // "Variable Editor - Temporary*" on true, and back again on false. Repeated calls with
            // the same value change nothing.
            if (!Text.EndsWith("*") && dirty)
                Text = Text + "*";
            if (Text.EndsWith("*") && !dirty)
                Text = Text.Remove(Text.Length - 1);
        }

        public Dictionary<string, OBDAFEN.SiemensPlc.Variable> GetVariables()
        {
            // Returns the working dictionary itself. It reflects the grid only after Save has run;
            // before that it is the copy made in the constructor.
            return variables;
        }

        private void AddRowButtonClick(object sender, EventArgs e)
        {
            // Appends after the last row; when only the header exists, the new row gets index 1.
            int row = grid.RowsCount;
            grid.Rows.Insert(row);

            grid[row, 0] = new SourceGrid.Cells.Cell(string.Empty, deviceEditor);
            grid[row, 1] = new SourceGrid.Cells.Cell(string.Empty, typeof(int));
            grid[row, 2] = new SourceGrid.Cells.Cell(string.Empty, typeof(int));
            grid[row, 3] = new SourceGrid.Cells.Cell(string.Empty, typeof(string));

            grid[row, 4] = new SourceGrid.Cells.Cell(string.Empty, dataTypeEditor);
            grid[row, 4].View = SourceGrid.Cells.Views.ComboBox.Default;

            // A new row starts with bit address "NULL" and size "0" until a data type is chosen in
            // column 4.
            grid[row, 5] = new SourceGrid.Cells.Cell("NULL", bitAddrEditor);
            grid[row, 6] = new SourceGrid.Cells.Cell("0", typeof(int));
            grid.Selection.FocusRow(row);
        }

        private void RemoveRowButtonClick(object sender, EventArgs e)
        {
            // Row indices of the current selection; the grid uses row selection mode.
            int[] rowidx = grid.Selection.GetSelectionRegion().GetRowsIndex();
            SourceGrid.RowInfo[] rows = new SourceGrid.RowInfo[rowidx.Length];
            if (rows.Length == 0) return;

            // RowInfo objects are captured before anything is removed, because each removal shifts
            // the indices of later rows. row.Index is read again at removal time to get the row's
            // current position.
            for (int irx = 0; irx < rows.Length; ++irx)
            {
                rows[irx] = grid.Rows[rowidx[irx]];
            }
            // The row to focus afterwards is the one above the first selected row. Example:
            // removing rows 3 and 4 focuses row 2; removing row 1 gives 0, which falls back to row
            // 1.
            int lastindex = rows[0].Index - 1;

            foreach (SourceGrid.RowInfo row in rows)
                grid.Rows.Remove(row.Index);

            // Focus moves only when data rows remain, since row 0 is the header.
            if (grid.RowsCount > 1)
            {
                if (lastindex > grid.RowsCount - 1 || lastindex < 1)
                    grid.Selection.FocusRow(1);
                else
                    grid.Selection.FocusRow(lastindex);
            }
            SetDirty(true);
        }

        private void ClearRows()
        {
            int rowCount = grid.RowsCount;
            if (rowCount == 1) return;
            // Removes index 1 repeatedly, rowCount − 1 times, so every data row goes and the
            // header stays. With only the header present, nothing changes and the dirty mark is
            // not set.
            for (int i = 1; i < rowCount; ++i)
                grid.Rows.Remove(1);
            SetDirty(true);
        }

        private void SaveButtonClick(object sender, EventArgs e)
        {
            // The dictionary is rebuilt from scratch, so rows removed in the grid also disappear
            // from the result.
            variables.Clear();
            int row = 1;
            while (row < grid.RowsCount)
            {
                // Rows whose device, DB or start address value is null are skipped.
                if (grid[row, 0].Value == null || grid[row, 1].Value == null
                    || grid[row, 2].Value == null)
                {
                    row++;
                    continue;
                }

                string device = grid[row, 0].Value.ToString();
                string db = grid[row, 1].Value.ToString();
                string startAddr = grid[row, 2].Value.ToString();
                string name = grid[row, 3].Value.ToString();
                string dataType = grid[row, 4].Value.ToString();
                string bitAddr = grid[row, 5].Value.ToString();
                string size = grid[row, 6].Value.ToString();

                // Rows with an empty start address or name are dropped without any warning.
                if (startAddr == "" || name == "")
                {
                    row++;
                    continue;
                }

                if (!variables.ContainsKey(name))
                {
                    // Fields are joined with ',' in this fixed order: device, DB, start address,
                    // name, data type, bit address, size.
                    OBDAFEN.SiemensPlc.Variable variable = new OBDAFEN.SiemensPlc.Variable(device + "," + db + "," + startAddr + "," + name + "," + dataType + "," + bitAddr + "," + size);
                    // Priority follows the order of the saved variables from 1, as the control's
                    // grid lists them.
                    variable.Priority = variables.Count + 1;
                    variables.Add(name, variable);
                    row++;
                }
                else
                {
                    // Stops without closing. By now the dictionary has been cleared and holds only
                    // the rows read before the duplicate; the user can edit and save again.
                    MessageBox.Show("Already exist variable which name is " + name);
                    return;
                }
            }
            // An OK result tells the code that showed the dialog that the edits were saved;
            // CancelButtonClick sets Cancel and does not touch the dictionary.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void CancelButtonClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the container only if one was created; this form sets it to null and never
            // assigns it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Puts the grid in the top panel and the four buttons in the bottom panel. With ControlBox
        /// off, the title bar has no close button, so Save and Cancel are the way out. It also
        /// hooks Load to OnFormLoad.
        /// </summary>
        private void InitializeComponent()
        {
            this.grid = new SourceGrid.Grid();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.saveButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.addRowButton = new System.Windows.Forms.Button();
            this.removeRowButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(splitContainer)).BeginInit();
            splitContainer.Panel1.SuspendLayout();
            splitContainer.Panel2.SuspendLayout();
            splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // grid
            // 
            this.grid.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.grid.ColumnsCount = 2;
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.EnableSort = true;
            this.grid.Location = new System.Drawing.Point(0, 0);
            this.grid.Name = "grid";
            this.grid.OptimizeMode = SourceGrid.CellOptimizeMode.ForRows;
            this.grid.SelectionMode = SourceGrid.GridSelectionMode.Row;
            this.grid.Size = new System.Drawing.Size(623, 310);
            this.grid.TabIndex = 0;
            this.grid.TabStop = true;
            this.grid.ToolTipText = "";
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.AutoScroll = true;
            this.splitContainer.Panel1.AutoScrollMinSize = new System.Drawing.Size(0, 40);
            this.splitContainer.Panel1.Controls.Add(this.grid);
            this.splitContainer.Panel2.Controls.Add(this.saveButton);
            this.splitContainer.Panel2.Controls.Add(this.cancelButton);
            this.splitContainer.Panel2.Controls.Add(this.addRowButton);
            this.splitContainer.Panel2.Controls.Add(this.removeRowButton);
            this.splitContainer.Size = new System.Drawing.Size(623, 380);
            this.splitContainer.SplitterDistance = 310;
            this.splitContainer.TabIndex = 1;
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
            this.saveButton.FlatStyle = FlatStyle.System;
            this.saveButton.Location = new System.Drawing.Point(319, 17);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(89, 35);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = "Save We";
            this.saveButton.Click += new EventHandler(this.SaveButtonClick);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
            this.cancelButton.FlatStyle = FlatStyle.System;
            this.cancelButton.Location = new System.Drawing.Point(428, 17);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(89, 35);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new EventHandler(this.CancelButtonClick);
            // 
            // addRowButton
            // 
            this.addRowButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
            this.addRowButton.FlatStyle = FlatStyle.System;
            this.addRowButton.Location = new System.Drawing.Point(74, 17);
            this.addRowButton.Name = "addRowButton";
            this.addRowButton.Size = new System.Drawing.Size(89, 35);
            this.addRowButton.TabIndex = 3;
            this.addRowButton.Text = "Add Row";
            this.addRowButton.Click += new EventHandler(this.AddRowButtonClick);
            // 
            // removeRowButton
            // 
            this.removeRowButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
            this.removeRowButton.FlatStyle = FlatStyle.System;
            this.removeRowButton.Location = new System.Drawing.Point(183, 17);
            this.removeRowButton.Name = "removeRowButton";
            this.removeRowButton.Size = new System.Drawing.Size(89, 35);
            this.removeRowButton.TabIndex = 4;
            this.removeRowButton.Text = "Remove Row";
            this.removeRowButton.Click += new EventHandler(this.RemoveRowButtonClick);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(623, 380);
            this.ControlBox = false;
            this.Controls.Add(this.splitContainer);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)134);
            this.Name = "VariableEditorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Variable Editor - Temporary";
            this.Load += new EventHandler(this.OnFormLoad);
            splitContainer.Panel1.ResumeLayout(false);
            splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(splitContainer)).EndInit();
            splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void NumericEditorKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // The editor text with the new digit appended must stay below 255. Example: with "25"
            // typed, "4" makes 254 and is accepted, while "5" makes 255 and is rejected.
            string text = numericEditor.Control.Text;
            bool isNumber = Char.IsNumber(e.KeyChar);
            if (isNumber)
                isNumber = Convert.ToInt16(text + e.KeyChar.ToString()) < 255;
            // Backspace is always let through; any other key that fails the check is swallowed by
            // setting Handled.
            e.Handled = !(e.KeyChar == (char)System.Windows.Forms.Keys.Back | isNumber);
        }

        /// <summary>
        /// Keeps its form to reach the grid, the bit address editor and cpuType, and to mark the
        /// form dirty.
        /// </summary>
        internal class GridChangeController : ControllerBase
        {
            private VariableEditorForm form;
            public GridChangeController(VariableEditorForm form)
            {
                this.form = form;
            }

            public override void OnValueChanged(SourceGrid.CellContext e, System.EventArgs o)
            {
                base.OnValueChanged(e, o);
                // Any value change in the grid marks the dialog dirty before the column-specific
                // handling below.
                form.SetDirty(true);

                if (e.Position.Column == 0)
                {
                    DataType parsed = DataType.DataBlock;
                    // A value that is not a DataType name ends the method here, so the column 4
                    // handling below is skipped as well.
                    if (!Enum.TryParse(e.Value.ToString(), out parsed))
                        return;
                    DataType dtValue = parsed;
                    switch (dtValue)
                    {
                        // These device kinds take no DB number: the DB cell is replaced with
                        // "NULL" and locked.
                        case DataType.Counter:
                        case DataType.Timer:
                        case DataType.Input:
                        case DataType.Output:
                        case DataType.Memory:
                            form.grid[e.Position.Row, 1] = new SourceGrid.Cells.Cell("NULL", typeof(int));
                            form.grid[e.Position.Row, 1].Editor.EnableEdit = false;
                            break;
                        default:
                            if (dtValue == DataType.DataBlock)
                            {
                                // Data blocks on these two CPU types get a locked DB of 0; on
                                // other CPUs the DB cell is left as it is.
                                if (form.cpuType == CpuType.S7200
                                    || form.cpuType == CpuType.Logo0BA8)
                                {
                                    form.grid[e.Position.Row, 1] = new SourceGrid.Cells.Cell("0", typeof(int));
                                    form.grid[e.Position.Row, 1].Editor.EnableEdit = false;
                                }
                            }
                            break;
                    }
                }

                if (e.Position.Column == 4)
                {
                    // Before the type-specific branch, the bit address cell is rebuilt with the
                    // shared combo editor and given a value of 0.
                    form.grid[e.Position.Row, 5] = new SourceGrid.Cells.Cell(string.Empty, form.bitAddrEditor);
                    form.grid[e.Position.Row, 5].Value = 0;
                    switch (e.Value.ToString())
                    {
                        // A Bit variable gets an editable bit address and a size of 1.
                        case "Bit":
                            form.grid[e.Position.Row, 5].Editor.EnableEdit = true;
                            form.grid[e.Position.Row, 6].Value = 1;
                            break;
                        default:
                            // Non-Bit types get a new size cell preset to 1, and their bit
                            // address is not editable.
                            form.grid[e.Position.Row, 6] = new SourceGrid.Cells.Cell(string.Empty, typeof(int));
                            form.grid[e.Position.Row, 6].Value = 1;
                            // The row gets a bit address cell of its own, so locking it leaves the
                            // other rows' bit addresses editable.
                            form.grid[e.Position.Row, 5] = new SourceGrid.Cells.Cell(0, typeof(int));
                            form.grid[e.Position.Row, 5].Editor.EnableEdit = false;
                            break;
                    }
                }
            }
        }
    }
}
