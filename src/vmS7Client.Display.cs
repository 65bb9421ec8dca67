/*
 * Maps each Variable's Device and Type to S7.Net address parameters and display text, and drives
 * the display side of the control: the value grid, a hand-drawn float button and the checkbox and
 * tab handlers. ResolveAddress and BuildAddressString both parse Variable.Device into the S7.Net
 * DataType enum and, in many cases, overwrite Variable.Alias as a side effect. RefreshGrid writes
 * each variable's Value into the grid using the showContentsInHex and showVariableContent flags
 * that the checkbox handlers set just before calling it. The float button's hover state lives in
 * mouseLocation, which the mouse handlers update before invalidating only floatButtonBounds so
 * that OnCanvasPaint redraws the button.
 */
using S7.Net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OBDAFEN.PubVarFuncs;
using SourceGrid;

namespace OBDAFEN.SiemensPlc
{
    public partial class vmS7Client : UserControl
    {
        /// <summary>
        /// Returns false when Device doesn't parse or the area has no mapping for the type. On
        /// success the out values line up with the arguments of S7.Net's Read: area, DB number,
        /// VarType, start byte and bit index. The outs are only meaningful on true, because a
        /// failed inner switch can leave s already set to StartAddr. For a DB bit at DB 5, byte 12,
        /// bit 3 it yields DataBlock, 5, Bit, 12, 3 and sets Alias to "DB5.DB12.3".
        /// </summary>
        private bool ResolveAddress(Variable v, out DataType d, out int db, out VarType vt, out int s, out int bit)
        {
            // Every out parameter must be assigned before the first return, so the defaults come
            // first; s stays -1 when Device fails to parse.
            bit = 0;
            db = 0;
            vt = VarType.Byte;
            s = -1;

            d = DataType.DataBlock;
            // Enum.TryParse is case-sensitive here, so Device must spell a DataType name exactly;
            // numeric strings also parse, and a number with no named member falls to the default
            // case.
            if (!Enum.TryParse<DataType>(v.Device, out d))
                return false;
            switch (d) {
                case DataType.DataBlock:
                    db = v.DB;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Byte:
                            vt = VarType.Byte;
                            break;
                        // Unsigned 16- and 32-bit types map to Word and DWord, and signed ones to
                        // Int and DInt, so S7.Net decodes the bytes with the matching signedness.
                        case Variable.DataType.UInt16:
                            vt = VarType.Word;
                            break;
                        case Variable.DataType.Int16:
                            vt = VarType.Int;
                            break;
                        case Variable.DataType.UInt32:
                            vt = VarType.DWord;
                            break;
                        case Variable.DataType.Int32:
                            vt = VarType.DInt;
                            break;
                        case Variable.DataType.Bit:
                            bit = v.BitAddr;
                            // Bit addressing covers a single byte, so a BitAddr above 7 sets
                            // ErrMsg and fails; this range check appears only in the data block
                            // branch.
                            if (bit > 7) {
                                ErrMsg = "只支持单字节bit，所以bit序号需要在0~7范围！";
                                return false;
                            }

                            vt = VarType.Bit;
                            v.Alias = "DB" + v.DB + ".DB" + s + "." + bit;
                            break;
                        case Variable.DataType.Float:
                            vt = VarType.Real;
                            break;
                        case Variable.DataType.String:
                            vt = VarType.StringEx;
                            break;
                        default:
                            // Here an unmapped type sets a mismatch message in ErrMsg, while the
                            // Input, Output and Memory branches return false without touching
                            // ErrMsg.
                            ErrMsg = "数据类型和数据设备类型不匹配！";
                            return false;
                    }
                    break;
                case DataType.Input:
                    d = DataType.Input;
                    db = 0;
                    s = v.StartAddr;

                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            vt = VarType.Bit;
                            bit = v.BitAddr;
                            // Start byte 4 with BitAddr 2 gives "I4.2".
                            v.Alias = "I" + s + "." + v.BitAddr;
                            break;
                        case Variable.DataType.Byte:
                            vt = VarType.Byte;
                            v.Alias = "IB" + s;
                            break;
                        case Variable.DataType.UInt16:
                            vt = VarType.Word;
                            v.Alias = "IW" + s;
                            break;
                        case Variable.DataType.UInt32:
                            vt = VarType.DWord;
                            v.Alias = "ID" + s;
                            break;
                        case Variable.DataType.Int16:
                            vt = VarType.Int;
                            break;
                        case Variable.DataType.Int32:
                            vt = VarType.DInt;
                            break;
                        default:
                            return false;
                    }
                    break;
                case DataType.Output:
                    d = DataType.Output;
                    db = 0;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            vt = VarType.Bit;
                            bit = v.BitAddr;
                            break;
                        case Variable.DataType.Byte:
                            vt = VarType.Byte;
                            break;
                        case Variable.DataType.UInt16:
                            vt = VarType.Word;
                            break;
                        case Variable.DataType.Int16:
                            vt = VarType.Int;
                            break;
                        case Variable.DataType.UInt32:
                            vt = VarType.DWord;
                            break;
                        case Variable.DataType.Int32:
                            vt = VarType.DInt;
                            break;
                        default:
                            return false;
                    }
                    break;
                case DataType.Memory:
                    d = DataType.Memory;
                    db = 0;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            vt = VarType.Bit;
                            bit = v.BitAddr;
                            break;
                        case Variable.DataType.Byte:
                            vt = VarType.Byte;
                            break;
                        case Variable.DataType.UInt16:
                            vt = VarType.Word;
                            break;
                        case Variable.DataType.UInt32:
                            vt = VarType.DWord;
                            break;
                        case Variable.DataType.Int16:
                            vt = VarType.Int;
                            break;
                        case Variable.DataType.Int32:
                            vt = VarType.DInt;
                            break;
                        default:
                            return false;
                    }
                    break;
                case DataType.Timer:
                    d = DataType.Timer;
                    db = 0;
                    s = v.StartAddr;
                    // Timers and counters ignore Type and BitAddr, and only StartAddr selects the
                    // number, so StartAddr 7 gives Alias "T 7".
                    vt = VarType.Timer;
                    v.Alias = "T " + s;
                    break;
                case DataType.Counter:
                    d = DataType.Counter;
                    db = 0;
                    s = v.StartAddr;
                    vt = VarType.Counter;
                    v.Alias = "C " + s;
                    break;
                default:
                    return false;

            }
            // Reached only when the area parsed and its type switch found a mapping.
            return true;
        }

        /// <summary>
        /// Builds the address text shown for a variable and stores it in Alias for most
        /// combinations. Returns "" when Device doesn't parse or the area and type have no format.
        /// Unlike ResolveAddress, it uses the DBB, DBW and DBD forms for data blocks and also
        /// formats Q and M addresses.
        /// </summary>
        private string BuildAddressString(Variable v)
        {
            int db = -1;
            int bit = 0;
            int s = -1;

            DataType d = DataType.DataBlock;
            if (!Enum.TryParse<DataType>(v.Device, out d))
                return "";

            switch (d) {
                case DataType.DataBlock:
                    db = v.DB;
                    s = v.StartAddr;
                    // A Size other than 1 adds a count suffix, so DB 10, start 20, Float with Size
                    // 4 gives "DB10.DBD20,X4". Only the doubleword, bit, string and float forms
                    // append it.
                    string w = v.Size == 1 ? "" : ",X" + v.Size;
                    switch (v.Type) {
                        case Variable.DataType.Byte:
                            return v.Alias = "DB" + v.DB + ".DBB" + s;
                        case Variable.DataType.Int16:
                        case Variable.DataType.UInt16:
                            return v.Alias = "DB" + v.DB + ".DBW" + s;
                        case Variable.DataType.Int32:
                        case Variable.DataType.UInt32:
                            return v.Alias = "DB" + v.DB + ".DBD" + s + w;
                        case Variable.DataType.Bit:
                            bit = v.BitAddr;
                            return v.Alias = "DB" + v.DB + ".DB" + s + "." + bit + w;
                        case Variable.DataType.String:
                            return v.Alias = "DB" + v.DB + ".DBB" + s + w;
                        case Variable.DataType.Float:
                            // Float uses the same DBD doubleword form as the 32-bit integers,
                            // since each occupies four bytes.
                            return v.Alias = "DB" + v.DB + ".DBD" + s + w;
                        default:
                            // Any other type returns just "DB" plus the number and leaves Alias
                            // unchanged.
                            return "DB" + v.DB;
                    }
                case DataType.Input:
                    d = DataType.Input;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            // The bit forms of I, Q and M are returned without being stored in
                            // Alias, unlike the byte, word and doubleword forms beside them.
                            return "I" + s + "." + v.BitAddr;
                        case Variable.DataType.Byte:
                            return v.Alias = "IB" + s;
                        case Variable.DataType.UInt16:
                            return v.Alias = "IW" + s;
                        case Variable.DataType.UInt32:
                            return v.Alias = "ID" + s;
                    }
                    // Signed 16- and 32-bit types and any other type on I, Q or M break out of
                    // this switch and reach the empty string at the end.
                    break;
                case DataType.Output:
                    d = DataType.Output;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            return "Q" + s + "." + v.BitAddr;
                        case Variable.DataType.Byte:
                            return v.Alias = "QB" + s;
                        case Variable.DataType.UInt16:
                            return v.Alias = "QW" + s;
                        case Variable.DataType.UInt32:
                            return v.Alias = "QD" + s;
                    }
                    break;
                case DataType.Memory:
                    d = DataType.Memory;
                    s = v.StartAddr;
                    switch (v.Type) {
                        case Variable.DataType.Bit:
                            return "M" + s + "." + v.BitAddr;
                        case Variable.DataType.Byte:
                            return v.Alias = "MB" + s;
                        case Variable.DataType.UInt16:
                            return v.Alias = "MW" + s;
                        case Variable.DataType.UInt32:
                            return v.Alias = "MD" + s;
                    }
                    break;
                case DataType.Timer:
                    s = v.StartAddr;
                    return v.Alias = "T " + s;
                case DataType.Counter:
                    s = v.StartAddr;
                    return v.Alias = "C " + s;
                default:
                    return "";
            }
            return "";
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same handler as the set-value button, passing the KeyEventArgs on as
            // its EventArgs; all other keys are ignored.
            if (e.KeyCode == Keys.Return) {
                OnSetValueClick(sender, e);
                return;
            }
        }

        /// <summary>
        /// Draws two chevrons side by side inside floatButtonBounds. For 20x10 bounds at the
        /// origin, the first runs from (0,0) and (0,10) to (10,5), and the second from (10,0) and
        /// (10,10) to (20,5).
        /// </summary>
        private void OnCanvasPaint(object sender, PaintEventArgs e)
        {
            //画活跃图
            Rectangle rt = floatButtonBounds;
            Pen pt = null;
            // The pen turns blue while the last recorded mouse position is over the button and
            // goldenrod otherwise.
            if (floatButtonBounds.Contains(mouseLocation))
                pt = Pens.Blue;
            else
                pt = Pens.Goldenrod;
            Point leftTop = rt.Location;
            // Despite its name, rightTop starts at the bottom-left corner, so the two lines meet
            // at the centre as a ">".
            Point rightTop = new Point(rt.Left, rt.Bottom);
            Point middle = new Point(rt.Left + rt.Width / 2, rt.Top + rt.Height / 2);
            //left
            e.Graphics.DrawLine(pt, leftTop, middle);
            e.Graphics.DrawLine(pt, rightTop, middle);
            // Shifting all three points by half the width draws the second chevron, whose tip
            // lands on the middle of the right edge.
            leftTop.Offset(rt.Width / 2, 0);
            rightTop.Offset(rt.Width / 2, 0);
            middle.Offset(rt.Width / 2, 0);
            //right
            e.Graphics.DrawLine(pt, leftTop, middle);
            e.Graphics.DrawLine(pt, rightTop, middle);
        }

        private void FloatOnClick(object sender, MouseEventArgs e)
        {
            // Clicks outside the drawn button are ignored.
            if (floatButtonBounds.Contains(e.Location)) {
                // In the control's own client coordinates, which RectangleToScreen expects.
                Rectangle rt = new Rectangle(Point.Empty, this.Size);
                // The new rectangle starts at the control's right edge, keeps its height and
                // doubles its width. For a 300x200 control whose origin is at screen (100,50), it
                // becomes (400,50,600,200) on screen and is passed on as (400,10,600,200).
                rt = new Rectangle(rt.Right, rt.Top, rt.Width * 2, rt.Height);
                rt = this.RectangleToScreen(rt);
                // The top is raised by 40 pixels before the screen rectangle is handed to
                // floatHost.
                floatHost.MakeFloatable(rt.Left, rt.Top - 40, rt.Width, rt.Height);

            }
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            mouseLocation = e.Location;
            // Only the button's rectangle is invalidated, so each mouse move repaints just the
            // chevrons; the true argument also invalidates child controls in that region.
            bottomPanel.Invalidate(floatButtonBounds, true);
        }

        private void OnCanvasMouseLeave(object sender, EventArgs e)
        {
            // (-1,-1) replaces the last position so that the next paint draws the non-hover pen,
            // provided floatButtonBounds doesn't contain that point.
            mouseLocation = new Point(-1, -1);
            bottomPanel.Invalidate(floatButtonBounds, true);
        }

        //变量结果显示
        private void RefreshGrid()
        {
            // Each variable's Priority is used as its grid row and column 2 holds its value. A
            // variable whose Priority is at or past the row count is skipped.
            foreach (KeyValuePair<string, Variable> v in variables) {
                Variable var = v.Value;
                if (showContentsInHex) {
                    //hex display
                    string valueToShow = var.Value;
                    // Only the 16- and 32-bit integer types are converted to hex; Float, Bit,
                    // String and the rest keep their stored text.
                    switch (var.Type) {
                        case Variable.DataType.Int16:
                        case Variable.DataType.UInt16:
                            valueToShow = vmPubVarFuncs.Int16ToHexString(var.Value);
                            break;
                        case Variable.DataType.Int32:
                        case Variable.DataType.UInt32:
                            valueToShow = vmPubVarFuncs.Int32ToHexString(var.Value);
                            break;
                    }
                    if (var.Priority < variableGrid.Rows.Count) {
                        // With values hidden the cell is blanked, but the tooltip still carries
                        // the value.
                        variableGrid[var.Priority, 2].Value = showVariableContent ? valueToShow : "";
                        variableGrid[var.Priority, 2].ToolTipText = valueToShow;
                    }
                } else {
                    if (var.Priority < variableGrid.Rows.Count) {
                        variableGrid[var.Priority, 2].Value = showVariableContent ? var.Value : "";
                        variableGrid[var.Priority, 2].ToolTipText = var.Value;
                    }
                }
                // The text colour marks invalid values in red whether or not the value is shown.
                if (var.Priority < variableGrid.Rows.Count)
                    variableGrid[var.Priority, 2].View.ForeColor = var.IsValid ? Color.Black : Color.Red;
            }
        }

        //显示或者隐藏变量当前值
        private void OnShowValuesChanged(object sender, EventArgs e)
        {
            // The flag is stored before RefreshGrid runs, because RefreshGrid reads it to fill
            // each cell.
            showVariableContent = showValuesCheckBox.Checked;
            RefreshGrid();
        }

        //以16进制显示变量的值
        private void OnShowHexChanged(object sender, EventArgs e)
        {
            // This writes through the ShowContentsInHex property rather than the field, then
            // redraws the values.
            ShowContentsInHex = hexCheckBox.Checked;
            RefreshGrid();
        }

        private void OnVerifyWritesChanged(object sender, EventArgs e)
        {
            // RefreshGrid doesn't read this flag, so no redraw follows.
            verifyWrites = verifyWritesCheckBox.Checked;
        }


        //编辑面板激活
        private void OnTabSelected(object sender, EventArgs e)
        {
            // Index 1 is the second tab. When no cell is active there, the cell at row 1, column 1
            // receives focus.
            if (mainTabs.SelectedIndex == 1) {
                if (variableGrid.Selection.ActivePosition.Row == -1) {
                    Position p = new Position(1, 1);
                    this.variableGrid.Selection.Focus(p, true);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // The poll and monitor threads end (a poll thread that disposes the control itself
                // ends on its next tick) and communication stops before CloseUsbDog and before the
                // base class tears down child controls. None of this runs on the finalizer path.
                CloseThreads();
                vmPubVarFuncs.CloseUsbDog();
            }
            // The designer components are released only after the threads have been closed.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            // The base class runs last, once the threads and components are gone.
            base.Dispose(disposing);
        }
    }

}
