namespace Belvarix.Ui.Controls;

/// <summary>
/// An item the <see cref="TimelinePanel"/> places: at its minute of the day, in its column,
/// in its lane of the lanes its group of overlapping items reserved.
/// </summary>
public interface ITimelinePlaced
{
    /// <summary>Minutes since midnight.</summary>
    double Minute { get; }

    int Column { get; }

    int Lane { get; }

    int Lanes { get; }
}
