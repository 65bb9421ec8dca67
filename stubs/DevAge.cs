// Stand-in for DevAge.Drawing (shipped with SourceGrid), which no registry serves here: the plain
// drawing settings that the control's grids set.
using System.Drawing;

namespace DevAge.Drawing
{
    public enum BackgroundColorStyle { None, Solid }

    public enum ContentAlignment { MiddleLeft, MiddleCenter, MiddleRight }

    public struct BorderLine
    {
        public BorderLine(Color color) { Color = color; }
        public Color Color;
    }

    public struct RectangleBorder
    {
        public RectangleBorder(BorderLine horizontal, BorderLine vertical) { Horizontal = horizontal; Vertical = vertical; }
        public BorderLine Horizontal, Vertical;
    }
}

namespace DevAge.Drawing.VisualElements
{
    public class ColumnHeader
    {
        public RectangleBorder Border;
        public Color BackColor = SystemColors.Control;
        public BackgroundColorStyle BackgroundColorStyle;
    }
}
