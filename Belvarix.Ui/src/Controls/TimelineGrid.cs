/*
 * Draws the hour grid behind the timeline using TimelinePanel's Gutter, YOf and DayHeight, so its
 * lines meet items placed on the same scale. Changing Columns or HourLabels triggers a redraw
 * only.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Belvarix.Ui.Controls;

/// <summary>
/// The hour grid behind the timeline, on the same scale as <see cref="TimelinePanel"/>: a line
/// and a label for every hour, and a separator between columns.
/// </summary>
public sealed class TimelineGrid : Control
{
    private static readonly IPen HourPen = new Pen(new SolidColorBrush(Color.Parse("#14000000")), 1);
    private static readonly IPen ColumnPen = new Pen(new SolidColorBrush(Color.Parse("#0F000000")), 1);
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#FF8A8A8E"));

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<TimelineGrid, int>(nameof(Columns), 1);

    public static readonly StyledProperty<IReadOnlyList<string>?> HourLabelsProperty =
        AvaloniaProperty.Register<TimelineGrid, IReadOnlyList<string>?>(nameof(HourLabels));

    static TimelineGrid()
    {
        AffectsRender<TimelineGrid>(ColumnsProperty, HourLabelsProperty);
    }

    public int Columns
    {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>One label per hour, midnight first.</summary>
    public IReadOnlyList<string>? HourLabels
    {
        get => GetValue(HourLabelsProperty);
        set => SetValue(HourLabelsProperty, value);
    }

    /// <summary>
    /// An unbounded width measures as 0 rather than infinity; the height is always the full day.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, TimelinePanel.DayHeight);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var left = TimelinePanel.Gutter;
        var labels = HourLabels;
        var typeface = new Typeface(FontFamily.Default);
        // Runs from 0 to 24 inclusive, giving 25 lines; the last lies at YOf(1440) = 24 + 1440 *
        // 48 / 60 = 1176.
        for (var hour = 0; hour <= 24; hour++)
        {
            var y = TimelinePanel.YOf(hour * 60);
            context.DrawLine(HourPen, new Point(left, y), new Point(width, y));
            // A null or short list leaves the remaining hours unlabelled; 24 labels leave the
            // closing line bare.
            if (labels is not null && hour < labels.Count)
            {
                var text = new FormattedText(labels[hour], CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, LabelBrush);
                // Right-aligned 6 units left of the gutter and centred on its line.
                context.DrawText(text, new Point(left - 6 - text.Width, y - text.Height / 2));
            }
        }

        var columns = Columns;
        // Fewer than one column counts as one. For example, width 444 with 4 columns gives (444 -
        // 44) / 4 = 100.
        var columnWidth = (width - left) / (columns < 1 ? 1 : columns);
        // Separators go only between columns, so a single column gets none; with 4 columns they
        // stand at x = 144, 244 and 344.
        for (var column = 1; column < columns; column++)
        {
            var x = left + column * columnWidth;
            context.DrawLine(ColumnPen, new Point(x, TimelinePanel.YOf(0)), new Point(x, TimelinePanel.YOf(24 * 60)));
        }
    }
}
