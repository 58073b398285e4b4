using System;
using Avalonia;
using Avalonia.Controls;

namespace Belvarix.Ui.Controls;

/// <summary>
/// Lays the timeline's items out on the day's scale: each child whose DataContext is an
/// <see cref="ITimelinePlaced"/> is centred on its minute, in its column, in its lane. Lanes
/// share the column's width, or with a <see cref="Cascade"/> step each lane stands that far
/// right of the one before and keeps the rest of the width.
/// </summary>
public sealed class TimelinePanel : Panel
{
    /// <summary>Width left of the first column for the hour labels.</summary>
    public const double Gutter = 44;

    /// <summary>Height of one hour.</summary>
    public const double HourHeight = 48;

    /// <summary>Room above midnight and below the end of the day, so an item at either end fits.</summary>
    public const double Padding = 24;

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<TimelinePanel, int>(nameof(Columns), 1);

    public static readonly StyledProperty<double> ItemHeightProperty =
        AvaloniaProperty.Register<TimelinePanel, double>(nameof(ItemHeight), 40);

    public static readonly StyledProperty<double> CascadeProperty =
        AvaloniaProperty.Register<TimelinePanel, double>(nameof(Cascade));

    static TimelinePanel()
    {
        AffectsMeasure<TimelinePanel>(ColumnsProperty, ItemHeightProperty, CascadeProperty);
    }

    public int Columns
    {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double ItemHeight
    {
        get => GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    public double Cascade
    {
        get => GetValue(CascadeProperty);
        set => SetValue(CascadeProperty, value);
    }

    /// <summary>Where a minute of the day lies, from the top of the timeline.</summary>
    public static double YOf(double minute) => Padding + minute * HourHeight / 60;

    /// <summary>The whole day's height.</summary>
    public static double DayHeight => YOf(24 * 60) + Padding;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        foreach (var child in Children)
        {
            var (_, _, itemWidth) = Place(child, width);
            child.Measure(new Size(itemWidth, ItemHeight));
        }
        return new Size(width, DayHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            var (x, y, itemWidth) = Place(child, finalSize.Width);
            child.Arrange(new Rect(x, y, itemWidth, ItemHeight));
        }
        return finalSize;
    }

    private (double X, double Y, double Width) Place(Control child, double width)
    {
        var columnWidth = Math.Max(0, width - Gutter) / Math.Max(1, Columns);
        if (child.DataContext is not ITimelinePlaced item)
        {
            return (Gutter, 0, columnWidth);
        }

        var lanes = Math.Max(1, item.Lanes);
        var left = Gutter + item.Column * columnWidth;
        var y = YOf(item.Minute) - ItemHeight / 2;
        if (Cascade > 0)
        {
            return (left + item.Lane * Cascade, y, Math.Max(0, columnWidth - (lanes - 1) * Cascade));
        }
        var laneWidth = columnWidth / lanes;
        return (left + item.Lane * laneWidth, y, laneWidth);
    }
}
