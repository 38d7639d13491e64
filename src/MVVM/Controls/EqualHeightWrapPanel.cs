/*
 * Lays out the visible children left to right and starts a new row when the next child would pass
 * the width. Measure and arrange each run the same greedy row-filling loop. Arrange then stretches
 * every child in a row to that row's tallest desired height.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;

namespace ValraDor.MVVM.Controls;

/// <summary>
/// A WrapPanel-like panel that arranges its children in rows where every child within a
/// row takes that row's height (the tallest child's height), and the next row sits directly
/// below the previous one.
/// </summary>
public sealed class EqualHeightWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double maxWidth = availableSize.Width;
        double x = 0, rowHeight = 0, maxRowWidth = 0, totalHeight = 0;

        foreach (Control child in Children)
        {
            if (!child.IsVisible) continue;

            child.Measure(new Size(maxWidth, double.PositiveInfinity));
            Size desired = child.DesiredSize;
            // A row wraps only when it already holds a child, so a child wider than the panel
            // still gets a row of its own. With infinite width nothing wraps. Example: with width
            // 100 and children of width 60 and 50, 60+50 > 100, so the 50-wide child starts row
            // two.
            if (x > 0 && !double.IsInfinity(maxWidth) && x + desired.Width > maxWidth)
            {
                maxRowWidth = Math.Max(maxRowWidth, x);
                totalHeight += rowHeight;
                x = 0;
                rowHeight = 0;
            }

            x += desired.Width;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }

        // The width is the widest row, and x counts the last row. The height adds rowHeight
        // because the loop never folds the final, unfinished row into totalHeight.
        return new Size(Math.Max(maxRowWidth, x), totalHeight + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        var row = new List<Control>();

        // Places the pending row at height y, giving each child its own desired width but the
        // row's shared height. It then advances y and clears the row state. It captures the outer
        // locals, so it must run before the next row begins.
        void ArrangeRow()
        {
            double x2 = 0;
            foreach (Control c in row)
            {
                Size desired = c.DesiredSize;
                c.Arrange(new Rect(x2, y, desired.Width, rowHeight));
                x2 += desired.Width;
            }
            y += rowHeight;
            x = 0;
            rowHeight = 0;
            row.Clear();
        }

        foreach (Control child in Children)
        {
            if (!child.IsVisible)
            {
                // A hidden child gets an empty rect and takes no space in any row.
                child.Arrange(default);
                continue;
            }

            Size desired = child.DesiredSize;
            if (row.Count > 0 && x + desired.Width > finalSize.Width)
                ArrangeRow();

            row.Add(child);
            x += desired.Width;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        // Flushes the final row, which the loop leaves pending.
        if (row.Count > 0) ArrangeRow();

        // The height is the sum of the arranged rows. It can differ from the measured height when
        // finalSize.Width differs from the measure width.
        return new Size(finalSize.Width, y);
    }
}
