/*
 * Lays out visible children in equal-width columns that wrap into rows, each row as tall as its
 * tallest child. Columns picks how many columns fit and ColumnWidth splits the width among them.
 * MeasureOverride and ArrangeOverride both call these two, so cells are sized alike in both
 * passes. Collapsed children are skipped everywhere and take no cell, while hidden ones still hold
 * one.
 */
namespace GI_Subtitles.Views;

public sealed class AdaptiveGrid : System.Windows.Controls.Panel
{
    /// <summary>
    /// Any change to these layout properties invalidates measure, so the columns are recomputed on
    /// the next layout pass.
    /// </summary>
    public static readonly System.Windows.DependencyProperty MinColumnWidthProperty =
        System.Windows.DependencyProperty.Register(
            nameof(MinColumnWidth), typeof(double), typeof(AdaptiveGrid),
            new System.Windows.FrameworkPropertyMetadata(
                (double)160,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly System.Windows.DependencyProperty MaxColumnsProperty =
        System.Windows.DependencyProperty.Register(
            nameof(MaxColumns), typeof(int), typeof(AdaptiveGrid),
            new System.Windows.FrameworkPropertyMetadata(
                4,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly System.Windows.DependencyProperty ColumnGapProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ColumnGap), typeof(double), typeof(AdaptiveGrid),
            new System.Windows.FrameworkPropertyMetadata(
                (double)12,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly System.Windows.DependencyProperty RowGapProperty =
        System.Windows.DependencyProperty.Register(
            nameof(RowGap), typeof(double), typeof(AdaptiveGrid),
            new System.Windows.FrameworkPropertyMetadata(
                (double)12,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double ColumnGap
    {
        get => (double)GetValue(ColumnGapProperty);
        set => SetValue(ColumnGapProperty, value);
    }

    public double RowGap
    {
        get => (double)GetValue(RowGapProperty);
        set => SetValue(RowGapProperty, value);
    }

    private int Columns(double width)
    {
        // An unbounded width, as inside a horizontal scroller, gives nothing to fit against, so
        // MaxColumns (at least 1) is used and is not capped by the child count.
        if (double.IsInfinity(width) || double.IsNaN(width))
        {
            return System.Math.Max(1, MaxColumns);
        }

        // Adding one gap to the width makes n columns need n*min + (n-1)*gap. Example: width 520,
        // min 160 and gap 12 give floor(532/172) = 3. A width under the minimum gives 0, which the
        // clamp below raises to 1.
        var fit = (int)System.Math.Floor(
            (width + ColumnGap) / (System.Math.Max(1, MinColumnWidth) + ColumnGap));

        // Never more columns than actually-visible children: a lone card
        // must span the full container width, not half of it.
        return System.Math.Max(1,
            System.Math.Min(System.Math.Max(1, MaxColumns),
                System.Math.Min(fit, System.Math.Max(1, VisibleCount()))));
    }

    /// <summary>
    /// Excludes only Collapsed children, the same skip rule that measure and arrange use.
    /// </summary>
    private int VisibleCount()
    {
        var count = 0;
        foreach (System.Windows.UIElement child in InternalChildren)
        {
            if (child is not null &&
                child.Visibility != System.Windows.Visibility.Collapsed)
            {
                count++;
            }
        }

        return count;
    }

    private double ColumnWidth(double width, int columns)
    {
        if (double.IsInfinity(width))
        {
            return MinColumnWidth;
        }

        // Width 520, 3 columns and gap 12 give (520 - 24) / 3 ≈ 165.3. The floor of 0 covers gaps
        // wider than the space.
        return System.Math.Max(
            0,
            (width - (ColumnGap * (columns - 1))) / columns);
    }

    protected override System.Windows.Size MeasureOverride(
        System.Windows.Size available)
    {
        var columns = Columns(available.Width);
        var columnWidth = ColumnWidth(available.Width, columns);
        var totalHeight = 0.0;
        var rowHeight = 0.0;
        var index = 0;

        foreach (System.Windows.UIElement child in InternalChildren)
        {
            if (child is null ||
                child.Visibility == System.Windows.Visibility.Collapsed)
            {
                continue;
            }

            // The unbounded height lets each child report its natural height for the row.
            child.Measure(
                new System.Windows.Size(
                    columnWidth,
                    double.PositiveInfinity));
            rowHeight = System.Math.Max(rowHeight, child.DesiredSize.Height);
            index++;

            // A full row adds its height plus a gap, and that gap is taken back after the loop if
            // no row follows.
            if (index % columns == 0)
            {
                totalHeight += rowHeight + RowGap;
                rowHeight = 0;
            }
        }

        // Example: 5 children in 2 columns give r1 + gap + r2 + gap + r3, with the partial last
        // row adding no gap.
        if (index % columns != 0)
        {
            totalHeight += rowHeight;
        }
        else if (index > 0)
        {
            totalHeight -= RowGap;
        }

        // With an infinite width, ColumnWidth returned MinColumnWidth, so this reports the width
        // of those columns plus their gaps.
        var width = double.IsInfinity(available.Width)
            ? (columns * columnWidth) + ((columns - 1) * ColumnGap)
            : available.Width;
        // When there are no visible children the reported width is zero, so an empty grid takes no
        // space.
        return new System.Windows.Size(index == 0 ? 0 : width, totalHeight);
    }

    protected override System.Windows.Size ArrangeOverride(
        System.Windows.Size final)
    {
        var columns = Columns(final.Width);
        var columnWidth = ColumnWidth(final.Width, columns);

        // Arrange each row at its tallest child's height, packing cards from
        // the top-left.
        var row = new System.Collections.Generic.List<System.Windows.UIElement>(columns);
        var y = 0.0;

        void Flush()
        {
            if (row.Count == 0)
            {
                return;
            }

            var height = 0.0;
            foreach (var element in row)
            {
                height = System.Math.Max(height, element.DesiredSize.Height);
            }

            for (var i = 0; i < row.Count; i++)
            {
                // Each cell gets the row's tallest desired height, and its x is its column index
                // times the column width plus the gap.
                row[i].Arrange(
                    new System.Windows.Rect(
                        i * (columnWidth + ColumnGap),
                        y,
                        columnWidth,
                        height));
            }

            y += height + RowGap;
            row.Clear();
        }

        foreach (System.Windows.UIElement child in InternalChildren)
        {
            if (child is null ||
                child.Visibility == System.Windows.Visibility.Collapsed)
            {
                continue;
            }

            row.Add(child);
            if (row.Count == columns)
            {
                Flush();
            }
        }

        // Places a last row that is shorter than the column count.
        Flush();
        return final;
    }
}
