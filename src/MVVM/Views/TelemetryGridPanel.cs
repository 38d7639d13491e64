/*
 * Lays children out in three equal columns with 16-unit gaps, masonry-style: each child goes into
 * the column with the fewest occupied rows, and children bound to EcbDriverDataViewModel span two
 * rows. Measure fixes the shared row height in _cellHeight, which Layout reuses both to total the
 * height and to arrange.
 */
using Avalonia;
using Avalonia.Controls;
using ValraDor.MVVM.ViewModels;
using System;
using System.Linq;

namespace ValraDor.MVVM.Views
{
    public sealed class TelemetryGridPanel : Panel
    {
        private const double Gap = 16;
        private double _cellHeight = MinimumCellHeight;
        private const double MinimumCellHeight = 285;
        private const int ColumnCount = 3;

        protected override Size MeasureOverride(Size availableSize)
        {
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 1200;
            var columnWidth = Math.Max(0, (width - Gap * (ColumnCount - 1)) / ColumnCount);
            _cellHeight = MinimumCellHeight;

            // Only single-row children set the row height, which is at least 285, and two-row
            // children are measured after it is fixed.
            foreach (var child in Children.Where(child => Span(child) == 1))
            {
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                _cellHeight = Math.Max(_cellHeight, child.DesiredSize.Height);
            }

            foreach (var child in Children)
            {
                child.Measure(new Size(columnWidth, Span(child) * _cellHeight + (Span(child) - 1) * Gap));
            }

            return new Size(width, Layout(availableSize.Width, false));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Layout(finalSize.Width, true);
            return finalSize;
        }

        private double Layout(double width, bool arrange)
        {
            var columnWidth = Math.Max(0, (width - Gap * (ColumnCount - 1)) / ColumnCount);
            var columns = new int[ColumnCount];

            foreach (var child in Children)
            {
                // The shortest column wins, and ties go to the leftmost because IndexOf returns
                // the first match.
                var column = Array.IndexOf(columns, columns.Min());
                var row = columns[column];
                var span = Span(child);

                if (arrange)
                {
                    child.Arrange(new Rect(column * (columnWidth + Gap), row * (_cellHeight + Gap), columnWidth, span * _cellHeight + (span - 1) * Gap));
                }

                columns[column] += span;
            }

            var maximumRow = columns.Max();
            // The height is rows times the row pitch minus the trailing gap. A two-row child
            // followed by three single ones gives columns [2,2,1], so the height is 2×301−16 =
            // 586.
            return maximumRow * (_cellHeight + Gap) - (maximumRow == 0 ? 0 : Gap);
        }

        private static int Span(Control child) => child.DataContext is EcbDriverDataViewModel ? 2 : 1;
    }
}
