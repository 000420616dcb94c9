/*
 * Read-only snapshot of a computed grid layout: visible child count, cell size, and row and column
 * counts, all set once through the constructor.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.Layout
{
    internal struct LayoutData
    {
        public int VisibleChildCount { get; private set; }

        public Size CellSize { get; private set; }

        public int Rows { get; private set; }

        public int Columns { get; private set; }

        public LayoutData(int visibleChildCount, Size cellSize, int rows, int columns)
        {
            VisibleChildCount = visibleChildCount;
            CellSize = cellSize;
            Rows = rows;
            Columns = columns;
        }
    }
}
