using Avalonia.Media;
using Avalonia.Media.Transformation;
using CommunityToolkit.Mvvm.ComponentModel;
using Belvarix.Core.Markdown;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One entry of the Time Graph — a positioned slice of the day's timeline. Either the
/// always-present "now" line, or a sticker header: its <see cref="Members"/> holds the note
/// itself at one member (the common case), or every note of a multi-sticker stack at two or
/// more (the first carries the header face). Position
/// (<see cref="Minute"/>/<see cref="Column"/>/<see cref="Lane"/>) is computed against the
/// then-current day.
/// </summary>
public sealed partial class GraphEntryViewModel : ObservableObject, ITimelinePlaced
{
    /// <summary>The share of its gentle lean a header slab keeps on the graph.</summary>
    private const double TiltShare = 0.4;

    /// <summary>
    /// Expand offsets are set from outside after placement; they start at zero and nothing here
    /// derives them.
    /// </summary>
    [ObservableProperty]
    private double _expandLeft;

    [ObservableProperty]
    private double _expandTop;

    /// <summary>
    /// The change-of-level slide transform; starts at <see cref="Rest"/> on a sticker header.
    /// </summary>
    [ObservableProperty]
    private ITransform? _slide;

    /// <summary>
    /// The header's own opacity, for the change-of-level animation.
    /// </summary>
    [ObservableProperty]
    private double _alpha = 1;

    /// <summary>
    /// The notes on this rail slot — the visible header first. Empty for the "now" line.
    /// </summary>
    public IReadOnlyList<GraphEntryViewModel> Members { get; } = [];

    /// <summary>
    /// The "now" line — <see cref="Minute"/> is always the wall clock's.
    /// </summary>
    public GraphEntryViewModel(double minute, int column)
    {
        // Lanes is fixed at one here; Lane and Lanes stay settable so the layout pass can place
        // this line beside headers in the same column.
        IsNow = true;
        Minute = minute;
        Column = column;
        Lanes = 1;
        Title = string.Empty;
        Time = string.Empty;
        FirstLine = string.Empty;
        // The "now" line is a timeline node, not a sticker: no backdrop to paint it.
        Background = Brushes.Transparent;
        // Transparent ink keeps bindings non-null even though the line has no title or time to
        // draw.
        Ink = Brushes.Transparent;
    }

    /// <summary>
    /// A sticker header.
    /// </summary>
    /// <param name="item">The reminder this header stands for.</param>
    /// <param name="textColor">The theme's text-colour policy, picking the ink's palette.</param>
    /// <param name="time">
    /// The reminder's time as a short wall-clock string, precomputed by the caller.
    /// </param>
    /// <param name="minute">Where the item sits on the timeline.</param>
    /// <param name="column">The timeline column the item falls in.</param>
    public GraphEntryViewModel(ScheduleItem item, TextColorMode textColor, string time, double minute, int column)
    {
        // Only the sticker's Id, title, first text line and colour are read here; the lean comes
        // from the Id, so the same sticker always leans the same way.
        var sticker = item.Sticker;
        Minute = minute;
        Column = column;
        Lanes = 1;
        Id = sticker.Id;
        Mark = item.Mark;
        Time = time;
        // An empty display title falls back to the localised untitled text, so Title is never
        // empty on a header.
        Title = sticker.DisplayTitle.Length > 0
            ? sticker.DisplayTitle
            : Localizer.Instance.T.NotifyUntitled;
        FirstLine = NoteEdits.PlainLine(sticker.Payload.Text);
        Background = StickerPalette.Brush(sticker.Payload.Color);
        Ink = StickerPalette.Ink(sticker.Payload.Color, textColor);
        // Only 40% of the sticker's lean is kept, so a note settled at 5 degrees shows at 2
        // degrees on the graph.
        TiltDegrees = StickerTilt.For(sticker.Id) * TiltShare;
        Tilt = new RotateTransform(TiltDegrees);
        // Slide starts at the rest transform, which uses TiltDegrees, so TiltDegrees must be set
        // before this line.
        Slide = Rest;
        // A header stands alone on the rail, so it is its own single member; only a stack
        // fills this list with its other entries.
        Members = [this];
    }

    /// <summary>
    /// A multi-sticker stack — the first member's face over those under it.
    /// </summary>
    /// <param name="members">The entries, visible one first; two or more.</param>
    public GraphEntryViewModel(IReadOnlyList<GraphEntryViewModel> members)
    {
        // Every shown field is copied from members[0], so the stack looks like its front note;
        // needs two or more members, as members[1] is read unchecked.
        var front = members[0];
        Minute = front.Minute;
        Column = front.Column;
        Lanes = 1;
        Id = front.Id;
        Mark = front.Mark;
        Time = front.Time;
        Title = front.Title;
        FirstLine = front.FirstLine;
        Background = front.Background;
        Ink = front.Ink;
        TiltDegrees = front.TiltDegrees;
        Tilt = front.Tilt;
        // A stack header starts at rest too, like a single one.
        Slide = Rest;
        // The stack keeps its own members list, while each member's own Members still holds just
        // itself.
        Members = members;
        // Only the next two members get a colour layer; a fifth or later member adds to CountText
        // but draws nothing behind.
        Under1 = members[1].Background;
        Under2 = members.Count > 2 ? members[2].Background : null;
    }

    /// <summary>
    /// Null on the "now" line, even though the type does not say so.
    /// </summary>
    public ITransform Tilt { get; }

    /// <summary>
    /// The gentle lean the note was settled at — <see cref="Tilt"/>'s angle, kept apart so
    /// the animations can re-render the same lean.
    /// </summary>
    public double TiltDegrees { get; }

    /// <summary>
    /// The slide transform in its rest state: untranslated, turned by <see cref="TiltDegrees"/>,
    /// at full size.
    /// </summary>
    public ITransform Rest
        => TransformOperations.Parse(
            FormattableString.Invariant($"translate(0px, 0px) rotate({TiltDegrees:0.##}deg) scale(1, 1)"));

    /// <summary>
    /// The transform translated <c>(dx, dy)</c>, turned by <see cref="TiltDegrees"/>, and
    /// scaled down.
    /// </summary>
    /// <param name="dx">Horizontal travel, in device-independent pixels.</param>
    /// <param name="dy">Vertical travel, in device-independent pixels.</param>
    public ITransform Tucked(double dx, double dy)
        => TransformOperations.Parse(
            FormattableString.Invariant($"translate({dx:0.##}px, {dy:0.##}px) rotate({TiltDegrees:0.##}deg) scale(0.62, 0.62)"));

    /// <summary>
    /// <see langword="true"/> when more than one note stands on this rail slot.
    /// </summary>
    public bool IsStack => Members.Count > 1;

    /// <summary>
    /// <see langword="true"/> for a solo sticker header.
    /// </summary>
    public bool IsSingle => IsItem && !IsStack;

    /// <summary>Members.Count, as the header's badge; localised digits.</summary>
    public string CountText => Members.Count.ToString(Localizer.Instance.Formats);

    /// <summary>The member just behind the visible one on a stack.</summary>
    public IBrush? Under1 { get; }

    /// <summary>The third member behind on a stack of three or more; null for a pair.</summary>
    public IBrush? Under2 { get; }

    /// <summary>True when there is a third member to draw.</summary>
    public bool HasUnder2 => Under2 is not null;

    /// <summary>
    /// The sticker this header stands for; <see cref="Guid.Empty"/> on the "now" line.
    /// </summary>
    public Guid Id { get; }

    /// <summary><see langword="true"/> for the always-present "now" line.</summary>
    public bool IsNow { get; }

    /// <summary><see langword="true"/> for a sticker header.</summary>
    public bool IsItem => !IsNow;

    /// <summary>
    /// Minutes since midnight on the day this position was computed against; on the "now"
    /// line, the wall clock's.
    /// </summary>
    public double Minute { get; }

    /// <summary>Which timeline column this header falls in.</summary>
    public int Column { get; }

    /// <summary>
    /// The rail slot this header was placed in.
    /// </summary>
    public int Lane { get; set; }

    /// <summary>
    /// How many rail slots this header's column reserved.
    /// </summary>
    public int Lanes { get; set; }

    /// <summary>
    /// Where the reminder stands now; see <see cref="ScheduleMark"/>.
    /// </summary>
    public ScheduleMark Mark { get; }

    /// <summary>
    /// The reminder's own time of day as a short wall-clock string; empty on the "now" line.
    /// </summary>
    public string Time { get; }

    /// <summary>
    /// The sticker's display title, or the "(untitled)" placeholder; empty on the "now" line.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// The sticker's first content line; empty with no content or on the "now" line.
    /// </summary>
    public string FirstLine { get; }

    /// <summary>True when <see cref="FirstLine"/> would add anything beyond the title.</summary>
    public bool HasFirstLine => FirstLine.Length > 0 && FirstLine != Title;

    /// <summary>
    /// One line under the title: the time alone, with the content appended after a middot
    /// when <see cref="HasFirstLine"/>.
    /// </summary>
    public string SubLine => HasFirstLine ? Time + " · " + FirstLine : Time;

    /// <summary>The backdrop brush for the sticker's color; transparent on the "now" line.</summary>
    public IBrush Background { get; }

    /// <summary>The ink brush for the sticker's color; transparent on the "now" line.</summary>
    public IBrush Ink { get; }

    /// <summary>
    /// Opacity resolving from <see cref="Mark"/> — half-opaque once done, dismissed or missed,
    /// full otherwise.
    /// </summary>
    public double Opacity => Mark is ScheduleMark.Done or ScheduleMark.Skipped or ScheduleMark.Passed ? 0.5d : 1d;

    /// <summary>
    /// The strikethrough a done or dismissed reminder's title carries; <see langword="null"/>
    /// otherwise.
    /// </summary>
    public TextDecorationCollection? TitleDecorations
        => Mark is ScheduleMark.Done or ScheduleMark.Skipped ? TextDecorations.Strikethrough : null;

    /// <summary>
    /// What the corner badge draws — a dot, for a sleeping reminder; a check mark, for one
    /// finished; nothing otherwise.
    /// </summary>
    public string MarkText => Mark switch
    {
        ScheduleMark.Due => "●",
        ScheduleMark.Done => "✓",
        _ => string.Empty,
    };
}
