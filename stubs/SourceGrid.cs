// Stand-in for the SourceGrid library, which no registry serves here and which would outgrow all
// its callers: a plain grid control with the members the control and its editor dialog call. It
// draws cells as text, selects rows, hands clicks to controllers and edits a cell in a text box or
// a drop-down laid over it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SourceGrid.Cells;
using SourceGrid.Cells.Controllers;

namespace SourceGrid
{
    public enum CellOptimizeMode { Both, ForRows, ForColumns }

    public enum GridSelectionMode { Cell, Row, Column }

    [Flags]
    public enum EditableMode { None = 0, Focus = 1, DoubleClick = 2, AnyKey = 4, F2Key = 8 }

    [Flags]
    public enum AutoSizeMode { None = 0, EnableAutoSize = 1, EnableStretch = 2, Default = 3 }

    public struct Position
    {
        public Position(int row, int column) { Row = row; Column = column; }
        public int Row { get; }
        public int Column { get; }
    }

    public class CellContext
    {
        public CellContext(Grid grid, Position position) { Grid = grid; Position = position; }
        public Grid Grid { get; }
        public Position Position { get; }
        public Cell Cell => Grid[Position.Row, Position.Column];
        public object Value => Cell?.Value;
    }

    public class RowInfo
    {
        readonly Grid grid;
        internal Cell[] Cells;
        internal RowInfo(Grid grid, int columns) { this.grid = grid; Cells = new Cell[columns]; }
        public int Index => grid.RowList.IndexOf(this);
    }

    public class RowInfoCollection
    {
        readonly Grid grid;
        internal RowInfoCollection(Grid grid) { this.grid = grid; }
        public int Count => grid.RowList.Count;
        public RowInfo this[int index] => grid.RowList[index];

        public void Insert(int index)
        {
            grid.RowList.Insert(index, new RowInfo(grid, grid.ColumnsCount));
            grid.LayoutChanged();
        }

        public void Remove(int index)
        {
            grid.EndEdit(false);
            grid.RowList.RemoveAt(index);
            int active = grid.Selection.ActivePosition.Row;
            if (active == index || active >= Count) grid.Selection.Focus(new Position(-1, -1), true);
            else if (active > index) grid.Selection.FocusRow(active - 1);
            grid.LayoutChanged();
        }
    }

    public class ColumnInfo
    {
        public int Width { get; set; } = 80;
        public AutoSizeMode AutoSizeMode { get; set; } = AutoSizeMode.Default;
    }

    public class ColumnInfoCollection
    {
        readonly Grid grid;
        internal ColumnInfoCollection(Grid grid) { this.grid = grid; }
        public ColumnInfo this[int index] => grid.ColumnList[index];

        // Widens the stretchable columns so that together they fill the grid's width.
        public void StretchToFit()
        {
            var stretch = grid.ColumnList.Where(c => (c.AutoSizeMode & AutoSizeMode.EnableStretch) != 0).ToList();
            int extra = grid.CellArea.Width - grid.ColumnList.Sum(c => c.Width);
            if (extra <= 0 || stretch.Count == 0) return;
            foreach (var c in stretch) c.Width += extra / stretch.Count;
            grid.Invalidate();
        }
    }

    public class ControllerContainer
    {
        internal readonly List<ControllerBase> Items = new List<ControllerBase>();
        public void AddController(ControllerBase controller) => Items.Add(controller);
    }

    public class SelectionRegion
    {
        readonly int[] rows;
        internal SelectionRegion(int[] rows) { this.rows = rows; }
        public int[] GetRowsIndex() => rows;
    }

    public class Selection
    {
        readonly Grid grid;
        internal Selection(Grid grid) { this.grid = grid; }
        public Position ActivePosition { get; private set; } = new Position(-1, -1);

        /// <summary>
        /// resetSelection is ignored, because the selection here is only the active row, and
        /// GetSelectionRegion gives that row alone or nothing; SourceGrid keeps ranges of cells, so
        /// several rows can be selected.
        /// </summary>
        public void Focus(Position position, bool resetSelection)
        {
            ActivePosition = position;
            grid.ScrollTo(position.Row);
            grid.Invalidate();
        }

        public void FocusRow(int row) => Focus(new Position(row, Math.Max(0, ActivePosition.Column)), true);

        public SelectionRegion GetSelectionRegion()
        {
            int r = ActivePosition.Row;
            return new SelectionRegion(r >= grid.FixedRows && r < grid.RowsCount ? new[] { r } : new int[0]);
        }
    }

    public class Grid : Control
    {
        internal readonly List<RowInfo> RowList = new List<RowInfo>();
        internal readonly List<ColumnInfo> ColumnList = new List<ColumnInfo>();
        readonly VScrollBar scroll = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        readonly ToolTip tip = new ToolTip();
        Position hover = new Position(-1, -1);
        Cell editing;
        Position editPosition;
        BorderStyle borderStyle;

        public Grid()
        {
            Rows = new RowInfoCollection(this);
            Columns = new ColumnInfoCollection(this);
            Selection = new Selection(this);
            Controller = new ControllerContainer();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = SystemColors.Window;
            scroll.ValueChanged += (s, e) => { EndEdit(true); Invalidate(); };
            Controls.Add(scroll);
        }

        public RowInfoCollection Rows { get; }
        public ColumnInfoCollection Columns { get; }
        public Selection Selection { get; }
        public ControllerContainer Controller { get; }
        public int FixedRows { get; set; }
        public int MinimumWidth { get; set; } = 25;
        public bool AutoStretchColumnsToFitWidth { get; set; }
        /// <summary>
        /// This is only stored, and a header click never sorts here; SourceGrid sorts by a column
        /// when EnableSort and the header's AutomaticSortEnabled are set.
        /// </summary>
        public bool EnableSort { get; set; }
        public CellOptimizeMode OptimizeMode { get; set; }
        /// <summary>
        /// This is only stored, and the active row is always highlighted whole; SourceGrid with
        /// GridSelectionMode.Cell selects single cells.
        /// </summary>
        public GridSelectionMode SelectionMode { get; set; }
        public string ToolTipText { get; set; }
        /// <summary>
        /// Every row has this one height here, while SourceGrid keeps a height for each row.
        /// </summary>
        public int RowHeight { get; set; } = 20;
        public int RowsCount => RowList.Count;

        public BorderStyle BorderStyle
        {
            get => borderStyle;
            set { borderStyle = value; Invalidate(); }
        }

        public int ColumnsCount
        {
            get => ColumnList.Count;
            set
            {
                while (ColumnList.Count < value) ColumnList.Add(new ColumnInfo());
                if (ColumnList.Count > value) ColumnList.RemoveRange(value, ColumnList.Count - value);
                foreach (var r in RowList) Array.Resize(ref r.Cells, value);
                Invalidate();
            }
        }

        public Cell this[int row, int column]
        {
            get => RowList[row].Cells[column];
            set { RowList[row].Cells[column] = value; if (value != null) value.Grid = this; Invalidate(); }
        }

        internal Rectangle CellArea => new Rectangle(0, 0, ClientSize.Width - (scroll.Visible ? scroll.Width : 0), ClientSize.Height);

        int VisibleRows => Math.Max(1, CellArea.Height / RowHeight - FixedRows);

        public void AutoSizeCells()
        {
            for (int c = 0; c < ColumnsCount; c++)
                if ((ColumnList[c].AutoSizeMode & AutoSizeMode.EnableAutoSize) != 0)
                    ColumnList[c].Width = Math.Max(MinimumWidth, RowList.Select(r => r.Cells[c])
                        .Where(x => x != null).Select(x => TextRenderer.MeasureText(x.DisplayText, FontOf(x)).Width + 8).DefaultIfEmpty(0).Max());
            Invalidate();
        }

        internal void LayoutChanged()
        {
            int scrollable = RowsCount - FixedRows;
            scroll.Visible = scrollable > VisibleRows;
            scroll.Maximum = Math.Max(0, scrollable - 1);
            scroll.LargeChange = VisibleRows;
            if (!scroll.Visible) scroll.Value = 0;
            Invalidate();
        }

        internal void ScrollTo(int row)
        {
            if (row < FixedRows || !scroll.Visible) return;
            int first = row - FixedRows;
            if (first < scroll.Value) scroll.Value = first;
            else if (first >= scroll.Value + VisibleRows) scroll.Value = Math.Min(scroll.Maximum, first - VisibleRows + 1);
        }

        // The cell rectangle on screen, or an empty one when the row is scrolled out of sight.
        Rectangle CellBounds(int row, int column)
        {
            int y = row < FixedRows ? row * RowHeight : (FixedRows + row - FixedRows - scroll.Value) * RowHeight;
            if (row >= FixedRows && (row - FixedRows < scroll.Value || y >= CellArea.Height)) return Rectangle.Empty;
            int x = ColumnList.Take(column).Sum(c => c.Width);
            return new Rectangle(x, y, ColumnList[column].Width, RowHeight);
        }

        Position HitTest(Point p)
        {
            for (int r = 0; r < RowsCount; r++)
                for (int c = 0; c < ColumnsCount; c++)
                    if (CellBounds(r, c).Contains(p)) return new Position(r, c);
            return new Position(-1, -1);
        }

        Font FontOf(Cell c) => c.View.Font ?? Font;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Pen line = new Pen(Color.LightGray))
                for (int r = 0; r < RowsCount; r++)
                    for (int c = 0; c < ColumnsCount; c++)
                    {
                        Rectangle b = CellBounds(r, c);
                        if (b.IsEmpty) continue;
                        Cell cell = this[r, c];
                        // Header cells are filled only with their Background's BackColor, while
                        // SourceGrid's visual element draws a themed header.
                        Color back = r < FixedRows ? cell?.View.Background?.BackColor ?? SystemColors.Control
                            : r == Selection.ActivePosition.Row ? Color.LightSteelBlue : BackColor;
                        using (Brush brush = new SolidBrush(back)) g.FillRectangle(brush, b);
                        g.DrawRectangle(line, b.X, b.Y, b.Width - 1, b.Height - 1);
                        if (cell == null) continue;
                        var align = cell.View.TextAlignment == DevAge.Drawing.ContentAlignment.MiddleCenter ? TextFormatFlags.HorizontalCenter
                            : cell.View.TextAlignment == DevAge.Drawing.ContentAlignment.MiddleRight ? TextFormatFlags.Right : TextFormatFlags.Left;
                        TextRenderer.DrawText(g, cell.DisplayText, FontOf(cell), Rectangle.Inflate(b, -2, 0), cell.View.ForeColor,
                            align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    }
            if (borderStyle != BorderStyle.None) ControlPaint.DrawBorder(g, ClientRectangle, Color.DarkGray, ButtonBorderStyle.Solid);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChanged();
            if (!AutoStretchColumnsToFitWidth) return;
            AutoSizeCells();
            Columns.StretchToFit();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (scroll.Visible) scroll.Value = Math.Max(0, Math.Min(scroll.Maximum, scroll.Value - Math.Sign(e.Delta) * 3));
        }

        IEnumerable<ControllerBase> ControllersOf(Position p) =>
            Controller.Items.Concat(p.Row >= 0 && this[p.Row, p.Column] != null ? this[p.Row, p.Column].Controllers : Enumerable.Empty<ControllerBase>());

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            EndEdit(true);
            Focus();
            Position p = HitTest(e.Location);
            if (e.Button == MouseButtons.Left && p.Row >= FixedRows) Selection.Focus(p, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Position p = HitTest(e.Location);
            if (p.Row < 0) return;
            CellContext ctx = new CellContext(this, p);
            foreach (var c in ControllersOf(p).ToList())
            {
                c.OnMouseUp(ctx, e);
                if (e.Button == MouseButtons.Left) c.OnClick(ctx, e);
            }
            if (e.Button == MouseButtons.Left) BeginEdit(p, EditableMode.Focus, null);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            BeginEdit(HitTest(e.Location), EditableMode.DoubleClick, null);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Position p = HitTest(e.Location);
            if (p.Equals(hover)) return;
            if (hover.Row >= 0 && hover.Row < RowsCount) foreach (var c in ControllersOf(hover).ToList()) c.OnMouseLeave(new CellContext(this, hover), e);
            hover = p;
            if (p.Row >= 0) foreach (var c in ControllersOf(p).ToList()) c.OnMouseEnter(new CellContext(this, p), e);
        }

        protected override bool IsInputKey(Keys keyData) => keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);

        /// <summary>
        /// Only F2, Up and Down are handled here; SourceGrid also moves the focus with Left, Right
        /// and Tab.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Position a = Selection.ActivePosition;
            if (e.KeyCode == Keys.F2) BeginEdit(a, EditableMode.F2Key, null);
            else if (e.KeyCode == Keys.Down && a.Row + 1 < RowsCount) Selection.Focus(new Position(Math.Max(FixedRows, a.Row + 1), Math.Max(0, a.Column)), true);
            else if (e.KeyCode == Keys.Up && a.Row - 1 >= FixedRows) Selection.Focus(new Position(a.Row - 1, a.Column), true);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!char.IsControl(e.KeyChar)) BeginEdit(Selection.ActivePosition, EditableMode.AnyKey, e.KeyChar.ToString());
        }

        void BeginEdit(Position p, EditableMode how, string typed)
        {
            if (p.Row < FixedRows || p.Row >= RowsCount || p.Column < 0) return;
            Cell cell = this[p.Row, p.Column];
            var editor = cell?.Editor;
            if (editor == null || !editor.EnableEdit || (editor.EditableMode & how) == 0 || editing != null) return;
            editing = cell;
            editPosition = p;
            Control ctl = editor.Control;
            editor.Grid = this;
            if (ctl is ComboBox box)
            {
                box.Items.Clear();
                box.Items.AddRange(editor.StandardValuesOrEmpty);
                box.SelectedItem = box.Items.Cast<object>().FirstOrDefault(i => i.ToString() == cell.DisplayText);
            }
            else
            {
                ctl.Text = typed ?? cell.DisplayText;
                ((TextBox)ctl).SelectionStart = ctl.Text.Length;
            }
            ctl.Bounds = CellBounds(p.Row, p.Column);
            Controls.Add(ctl);
            ctl.BringToFront();
            ctl.Focus();
        }

        // Enter or leaving the editor commits its text as the cell's value; Esc cancels.
        internal void EndEdit(bool commit)
        {
            Cell cell = editing;
            if (cell == null) return;
            editing = null;
            Control ctl = cell.Editor.Control;
            string text = ctl.Text;
            Controls.Remove(ctl);
            if (!commit || text == cell.DisplayText || !cell.Editor.TryConvert(text, out object value)) return;
            cell.Value = value;
            CellContext ctx = new CellContext(this, editPosition);
            foreach (var c in ControllersOf(editPosition).ToList()) c.OnValueChanged(ctx, EventArgs.Empty);
            Invalidate();
        }

        internal void UpdateToolTip(string title, ToolTipIcon icon, bool balloon, string text)
        {
            tip.ToolTipTitle = title;
            tip.ToolTipIcon = icon;
            tip.IsBalloon = balloon;
            tip.SetToolTip(this, text);
        }
    }
}

namespace SourceGrid.Cells
{
    public class Cell
    {
        internal readonly List<ControllerBase> Controllers = new List<ControllerBase>();

        public Cell(object value, Type type) : this(value, new Editors.TextBoxEditor(type)) { }

        public Cell(object value, Editors.EditorBase editor)
        {
            Value = value;
            Editor = editor;
        }

        // A cell placed in a grid repaints that grid when its value changes.
        internal Grid Grid;
        object value;
        public object Value { get => value; set { this.value = value; Grid?.Invalidate(); } }
        public string DisplayText => Value?.ToString() ?? "";
        public string ToolTipText { get; set; }
        public Views.Cell View { get; set; } = new Views.Cell();
        public Editors.EditorBase Editor { get; set; }
        public void AddController(ControllerBase controller) => Controllers.Add(controller);
    }

    public class ColumnHeader : Cell
    {
        public ColumnHeader(string caption) : base(caption, (Editors.EditorBase)null) { View = new Views.ColumnHeader(); }
        public bool AutomaticSortEnabled { get; set; }
    }
}

namespace SourceGrid.Cells.Views
{
    public class Cell
    {
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
        public DevAge.Drawing.VisualElements.ColumnHeader Background { get; set; }
        public DevAge.Drawing.ContentAlignment TextAlignment { get; set; } = DevAge.Drawing.ContentAlignment.MiddleLeft;
    }

    public class ColumnHeader : Cell
    {
        public ColumnHeader() { TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter; }
    }

    public class ComboBox : Cell
    {
        public static readonly ComboBox Default = new ComboBox();
    }
}

namespace SourceGrid.Cells.Editors
{
    public abstract class EditorBase
    {
        protected EditorBase(Type valueType, Control control)
        {
            ValueType = valueType;
            Control = control;
            control.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) { e.Handled = e.SuppressKeyPress = true; Grid?.EndEdit(e.KeyCode == Keys.Return); }
            };
            control.Leave += (s, e) => Grid?.EndEdit(true);
        }

        internal Grid Grid;
        public Type ValueType { get; }
        public Control Control { get; }
        public bool EnableEdit { get; set; } = true;
        public EditableMode EditableMode { get; set; } = EditableMode.DoubleClick | EditableMode.F2Key | EditableMode.AnyKey;
        internal virtual object[] StandardValuesOrEmpty => new object[0];

        internal bool TryConvert(string text, out object value)
        {
            try { value = Convert.ChangeType(text, ValueType); return true; }
            catch (Exception) { value = null; return false; }
        }
    }

    public class ComboBox : EditorBase
    {
        public ComboBox(Type valueType) : base(valueType, new System.Windows.Forms.ComboBox())
        {
            ((System.Windows.Forms.ComboBox)Control).SelectionChangeCommitted += (s, e) => Grid?.EndEdit(true);
        }

        public object[] StandardValues { get; set; }
        internal override object[] StandardValuesOrEmpty => StandardValues ?? new object[0];
    }

    public class TextBoxNumeric : EditorBase
    {
        public TextBoxNumeric(Type valueType) : base(valueType, new System.Windows.Forms.TextBox())
        {
            // Keys are not filtered here, and only handlers added to KeyPress can reject them;
            // SourceGrid's numeric editor accepts only number characters.
            Control.KeyPress += (s, e) => KeyPress?.Invoke(s, e);
        }

        /// <summary>
        /// These bounds are only stored, and nothing here checks an entered value against them;
        /// SourceGrid's editor validation rejects values outside them.
        /// </summary>
        public object MinimumValue { get; set; }
        public object MaximumValue { get; set; }
        public event KeyPressEventHandler KeyPress;
    }

    internal class TextBoxEditor : EditorBase
    {
        public TextBoxEditor(Type valueType) : base(valueType, new System.Windows.Forms.TextBox()) { }
    }
}

namespace SourceGrid.Cells.Controllers
{
    public class ControllerBase
    {
        public virtual void OnClick(CellContext sender, EventArgs e) { }
        public virtual void OnMouseUp(CellContext sender, MouseEventArgs e) { }
        public virtual void OnValueChanged(CellContext sender, EventArgs e) { }
        public virtual void OnMouseEnter(CellContext sender, EventArgs e) { }
        public virtual void OnMouseLeave(CellContext sender, EventArgs e) { }
    }

    // Shows the hovered cell's ToolTipText.
    public class ToolTipText : ControllerBase
    {
        public string ToolTipTitle { get; set; }
        public ToolTipIcon ToolTipIcon { get; set; }
        public bool IsBalloon { get; set; }

        public override void OnMouseEnter(CellContext sender, EventArgs e) =>
            sender.Grid.UpdateToolTip(ToolTipTitle, ToolTipIcon, IsBalloon, sender.Cell?.ToolTipText);

        public override void OnMouseLeave(CellContext sender, EventArgs e) =>
            sender.Grid.UpdateToolTip(ToolTipTitle, ToolTipIcon, IsBalloon, null);
    }
}
