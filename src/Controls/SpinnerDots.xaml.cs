/*
 * Holds a user control whose constructor only loads its XAML, and a grid of row/column flags
 * stored in a BitArray in row-major order. Single cells can be read or written, a rectangle
 * clipped to the grid can be filled, and the grid can be cleared.
 */
using System.Windows.Controls;

namespace Fine.Proxima.GuiTest.Controls
{
    public partial class SpinnerDots : UserControl
    {
        public SpinnerDots()
        {
            InitializeComponent();
        }
    }
    internal sealed class TakenSpotsReferenceHolder
    {
        readonly System.Collections.BitArray spotsTaken;

        public TakenSpotsReferenceHolder(int rows, int columns)
        {
            Height = rows;
            Width = columns;
            spotsTaken = new System.Collections.BitArray(rows * columns);
        }
        public int Height { get; }
        public int Width { get; }
        public bool this[int i, int j]
        {
            // Row-major index: with Width 3, cell [1, 2] is bit 1*3+2 = 5. Indices are not checked
            // against the grid, so a column past Width reads a cell in a later row.
            get => spotsTaken[i * Width + j];
            set => spotsTaken[i * Width + j] = value;
        }

        public void Fill(bool value, int row, int column, int width, int height)
        {
            // Intersecting with the grid bounds clips the requested area. A rectangle partly or
            // wholly outside the grid sets only the overlapping cells, or none.
            var intersect = new System.Drawing.Rectangle(0, 0, Width, Height);
            intersect.Intersect(new System.Drawing.Rectangle(column, row, width, height));
            for (var i = intersect.Top; i < intersect.Bottom; i++)
            {
                for (var j = intersect.Left; j < intersect.Right; j++)
                {
                    this[i, j] = value;
                }
            }
        }
        public void Reset()
        {
            spotsTaken.SetAll(false);
        }
    }
}
