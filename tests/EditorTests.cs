using System;
using System.Collections.Generic;
using System.Linq;
using OBDAFEN.SiemensPlc;
using SourceGrid;
using Xunit;

public class EditorTests
{
    [Fact]
    public void AddedRowIsSavedAsAVariableAndRemovedRowIsGone()
    {
        var vars = new Dictionary<string, Variable> { { "Speed", new Variable("DataBlock,1,0,Speed,Int16,0,1") } };
        var form = new PlcVariableEditor.VariableEditorForm(S7.Net.CpuType.S7300, vars);
        form.Show();
        try
        {
            Grid grid = H.F<Grid>(form, "grid");
            Assert.Equal("Int16", grid[1, 4].DisplayText);
            Assert.Contains("Int16", ((SourceGrid.Cells.Editors.ComboBox)grid[1, 4].Editor).StandardValues);
            H.Call(form, "AddRowButtonClick", null, EventArgs.Empty);
            object[] row = { "DataBlock", 2, 4, "Level", "UInt16", "0", 3 };
            for (int c = 0; c < row.Length; c++) grid[2, c].Value = row[c];
            H.Call(form, "SaveButtonClick", null, EventArgs.Empty);
            Variable level = vars["Level"];
            Assert.Equal(("DataBlock", 2, 4, Variable.DataType.UInt16, 3, 2), (level.Device, level.DB, level.StartAddr, level.Type, level.Size, level.Priority));
            Assert.Equal(System.Windows.Forms.DialogResult.OK, form.DialogResult);

            grid.Selection.FocusRow(1);
            H.Call(form, "RemoveRowButtonClick", null, EventArgs.Empty);
            H.Call(form, "SaveButtonClick", null, EventArgs.Empty);
            Assert.Equal(new[] { "Level" }, vars.Keys);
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
            grid[1, 4].Value = "Bit";
            var controllers = H.F<System.Collections.IList>(grid.Controller, "Items");
            ((SourceGrid.Cells.Controllers.ControllerBase)controllers[0]).OnValueChanged(new CellContext(grid, new Position(1, 4)), EventArgs.Empty);
            Assert.True(grid[1, 5].Editor.EnableEdit);
            Assert.Equal(1, grid[1, 6].Value);
            Assert.EndsWith("*", form.Text);
        }
        finally { form.Dispose(); }
    }
}
