using Avalonia.Media;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One day of the week strip — a stable snapshot the axis is bound to.
/// </summary>
/// <remarks>
/// <paramref name="isSelected"/> gives a dark chip with light ink; otherwise the chip is
/// unfilled and <paramref name="isToday"/> picks a blue ink over the default dark one.
/// </remarks>
public sealed class GraphDayViewModel
{
    /// <summary>
    /// Brushes are built once here, so a change of selection or of today means building a new day
    /// rather than updating this one.
    /// </summary>
    public GraphDayViewModel(DateOnly date, string weekday, string number, bool isSelected, bool isToday, bool hasReminders)
    {
        Date = date;
        Weekday = weekday;
        Number = number;
        HasReminders = hasReminders;

        // Unselected chips get a fully transparent fill, so the chip background shows through.
        Fill = new SolidColorBrush(Color.Parse(isSelected ? "#2C2C2E" : "#00000000"));
        // Selection wins over today: a selected today chip gets light ink, not the blue.
        Ink = new SolidColorBrush(Color.Parse(isSelected ? "#FBFBFC" : isToday ? "#3C7DD9" : "#2C2C2E"));
    }

    public DateOnly Date { get; }
    public string Weekday { get; }
    public string Number { get; }
    public bool HasReminders { get; }

    /// <summary>
    /// 1 or 0 — never fractionally between — so the day's dot either shows or doesn't.
    /// </summary>
    public double DotOpacity => HasReminders ? 1 : 0;

    public IBrush Fill { get; }
    public IBrush Ink { get; }
}
