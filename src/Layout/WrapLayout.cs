/*
 * OnMeasure and LayoutChildren both work out the grid through GetLayoutData, so for the same width
 * the size requested matches the cells handed out. Each pass measures every visible child again at
 * unbounded size, and hidden children get no cell.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace DalvaNex.Client.Layout
{
    /// <summary>
    /// Lays its visible children out in equal cells (the size of the largest child, margins
    /// included), left to right, wrapping to a new row when the width is used up.
    /// </summary>
    public class WrapLayout : Layout<View>
    {
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var data = GetLayoutData(widthConstraint);
            var size = new Size(data.Columns * data.CellSize.Width, data.Rows * data.CellSize.Height);
            return new SizeRequest(size);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var data = GetLayoutData(width);
            var index = 0;
            foreach (var child in Children.Where(c => c.IsVisible))
            {
                // Cells fill row by row: with 3 columns, the fifth visible child (index 4) lands
                // in row 1, column 1.
                var row = index / data.Columns;
                var column = index % data.Columns;
                var cell = new Rectangle(x + column * data.CellSize.Width, y + row * data.CellSize.Height, data.CellSize.Width, data.CellSize.Height);
                LayoutChildIntoBoundingRegion(child, cell);
                index++;
            }
        }

        private LayoutData GetLayoutData(double width)
        {
            var visible = Children.Where(c => c.IsVisible).ToList();
            if (visible.Count == 0)
            {
                // With nothing visible there are zero rows and one column, so OnMeasure asks for 0
                // by 0 and Columns is never zero.
                return new LayoutData(0, Size.Zero, 0, 1);
            }

            double cellWidth = 0, cellHeight = 0;
            foreach (var child in visible)
            {
                var request = child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                cellWidth = Math.Max(cellWidth, request.Width);
                cellHeight = Math.Max(cellHeight, request.Height);
            }

            // An unbounded width, or children with no width, puts every child in one row.
            // Otherwise the column count is how many whole cells fit, kept between 1 and the child
            // count. For example, width 250, cells 80 wide and 5 children give 3 columns, then
            // rows = (5 + 3 - 1) / 3 = 2.
            var columns = double.IsInfinity(width) || cellWidth <= 0
                ? visible.Count
                : Math.Max(1, Math.Min(visible.Count, (int)(width / cellWidth)));
            var rows = (visible.Count + columns - 1) / columns;
            return new LayoutData(visible.Count, new Size(cellWidth, cellHeight), rows, columns);
        }
    }
}
