/*
 * Tests the variable editor form: its grid columns, adding and removing rows, the check for
 * duplicate names on save, cancelling, and how choosing the Bit type changes the bit column. The
 * grid's columns in order are device, DB, start address, name, type, bit and size, as the row at
 * the start of the first test shows. Button handlers are called by name, so their private names
 * are part of what these tests depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OBDAFEN.SiemensPlc;
using SourceGrid;
using Xunit;

public class EditorTests
{
    [Fact]
    public void AddedRowIsSavedAsAVariableAndRemovedRowIsGone()
    {
        Variable speed = new Variable("DataBlock,1,0,Speed,Int16,0,1");
        var vars = new Dictionary<string, Variable> { { "Speed", speed } };
        // The dictionary is passed in, and the first test proves that cancelling leaves it and its
        // Speed object untouched.
        var form = new PlcVariableEditor.VariableEditorForm(S7.Net.CpuType.S7300, vars);
        form.Show();
        try
        {
            Grid grid = H.F<Grid>(form, "grid");
            // Row 1 holds the given variable; its type cell shows the type name and offers it in
            // the combo box list.
            Assert.Equal("Int16", grid[1, 4].DisplayText);
            Assert.Contains("Int16", ((SourceGrid.Cells.Editors.ComboBox)grid[1, 4].Editor).StandardValues);
            // Row 2 stays empty, its DB cell emptied to null, and is skipped on Save.
            H.Call(form, "AddRowButtonClick", null, EventArgs.Empty);
            H.Call(form, "AddRowButtonClick", null, EventArgs.Empty);
            grid[2, 1].Value = null;
            object[] row = { "DataBlock", 2, 4, "Speed", "UInt16", "0", 3 };
            // Row 3 reuses the name Speed, which makes the next save hit the duplicate-name check.
            for (int c = 0; c < row.Length; c++) grid[3, c].Value = row[c];
            // A duplicate name: the message box is answered, then the user cancels.
            using (Timer ok = new Timer { Interval = 100 })
            {
                // The timer closes the modal message box that the duplicate check raises; without
                // it, the save call would block the test.
                ok.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal)?.Close();
                ok.Start();
                H.Call(form, "SaveButtonClick", null, EventArgs.Empty);
            }
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            H.Call(form, "CancelButtonClick", null, EventArgs.Empty);
            Assert.Equal(new[] { "Speed" }, vars.Keys);
            Assert.Same(speed, vars["Speed"]);

            grid[3, 3].Value = "Level";
            H.Call(form, "SaveButtonClick", null, EventArgs.Empty);
            // After a successful save, GetVariables returns a new dictionary; the one passed to
            // the constructor was already shown to keep only Speed.
            Variable level = form.GetVariables()["Level"];
            Assert.Equal(("DataBlock", 2, 4, Variable.DataType.UInt16, 3, 2), (level.Device, level.DB, level.StartAddr, level.Type, level.Size, level.Priority));
            Assert.Equal(DialogResult.OK, form.DialogResult);

            // Focusing row 1 selects Speed as the row to remove, so after saving only Level
            // remains.
            grid.Selection.FocusRow(1);
            H.Call(form, "RemoveRowButtonClick", null, EventArgs.Empty);
            H.Call(form, "SaveButtonClick", null, EventArgs.Empty);
            Assert.Equal(new[] { "Level" }, form.GetVariables().Keys);
        }
        finally { form.Dispose(); }
    }

    [Fact]
    public void ChoosingBitMakesTheBitAddressEditable()
    {
        var form = new PlcVariableEditor.VariableEditorForm(S7.Net.CpuType.S7300, new Dictionary<string, Variable>());
        form.Show();
        try
        {
            Grid grid = H.F<Grid>(form, "grid");
            H.Call(form, "AddRowButtonClick", null, EventArgs.Empty);
            H.Call(form, "AddRowButtonClick", null, EventArgs.Empty);
            // The grid controller's first item is the handler for value changes; calling it
            // directly runs the same logic as a user edit.
            var changed = (SourceGrid.Cells.Controllers.ControllerBase)H.F<System.Collections.IList>(grid.Controller, "Items")[0];
            grid[1, 4].Value = "Bit";
            changed.OnValueChanged(new CellContext(grid, new Position(1, 4)), EventArgs.Empty);
            grid[2, 4].Value = "Int16";
            changed.OnValueChanged(new CellContext(grid, new Position(2, 4)), EventArgs.Empty);
            // Only the row typed Bit gets an editable bit column, and its choices include 7.
            Assert.True(grid[1, 5].Editor.EnableEdit);
            Assert.False(grid[2, 5].Editor.EnableEdit);
            Assert.Contains("7", ((SourceGrid.Cells.Editors.ComboBox)grid[1, 5].Editor).StandardValues);
            // The size column holds 1.
            Assert.Equal(1, grid[1, 6].Value);
            // The title ends with an asterisk once a value has changed.
            Assert.EndsWith("*", form.Text);
        }
        finally { form.Dispose(); }
    }
}
