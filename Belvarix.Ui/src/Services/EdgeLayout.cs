using Avalonia;
using Belvarix.Core.Model;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Services;

/// <summary>The work area, its scaling, and where the card stack stands in it, in device
/// pixels; the stack's height is kept in device-independent units.</summary>
public readonly record struct EdgeAreas(PixelRect Work, double Scaling, PixelRect Stack, double StackHeight);

/// <summary>
/// Places the open panel against its edge. The geometry is two questions — how tall the
/// panel can be, and where the cards live inside it — answered here once, so the view
/// draws what these say and nothing re-derives membership or position. Everything is in
/// device pixels, because the window is: that is how a click on a card is attributed to
/// the card and not to the page behind it.
/// </summary>
public static class EdgeLayout
{
    public const double StackWidth = 272; // cards plus the column's padding and the scrollbar's keep
    public static double CardSlot => 78;
    public const double BelowCards = 177; // search 46, new-sticker row 43, header to the cards 78 plus their pad 10
    public const double StackTopPadding = 8;

    // What the open column needs around the cards.
    private const double StackChrome = 185;

    /// <summary>How many cards fit on the work area: at least one, never more than wanted.</summary>
    public static int FitCapacity(PixelRect work, double scaling, int wanted)
    {
        // Height left after the chrome, divided into card slots and rounded down: a 1080-pixel
        // work area at scaling 1.5 is 720 units, (720 - 185) / 78 = 6.86, so 6 cards.
        var fit = Math.Max(1, (int)((work.Height / scaling - StackChrome) / CardSlot));
        // Math.Clamp needs its minimum at most its maximum, which the Math.Max above guarantees
        // for fit.
        return Math.Clamp(wanted, 1, fit);
    }

    /// <summary>Where the stack stands on the work area: against the right edge, as tall as
    /// its cards need or the screen allows, and kept inside the screen.</summary>
    public static EdgeAreas Compute(PixelRect work, double scaling, int capacity)
    {
        var stackHeight = Math.Min(work.Height / scaling, capacity * CardSlot + StackChrome);
        var height = ToPixels(stackHeight, scaling);
        // The stack's bottom is anchored 34 units plus BelowCards below the work area's middle, so
        // the cards sit around mid-height whatever their number.
        var bottom = work.Y + work.Height / 2 + ToPixels(34, scaling) + ToPixels(BelowCards, scaling);
        var origin = new PixelPoint(work.Right - ToPixels(StackWidth, scaling),
            Math.Clamp(bottom - height, work.Y, Math.Max(work.Y, work.Bottom - height)));
        return new EdgeAreas(work, scaling, new PixelRect(origin, new PixelSize(ToPixels(StackWidth, scaling), height)), stackHeight);
    }

    /// <summary>
    /// Where each card sits, in device pixels — the same arithmetic that places the
    /// surface, so a glance opens from exactly where it renders and a click resolves to
    /// the card below it rather than a renumbering of it.
    /// </summary>
    public static PixelRect CardAt(in EdgeAreas areas, int index, int count, double slot)
    {
        var scaling = areas.Scaling;
        // Cards are packed against the rows below them: whatever height the stack has beyond count
        // slots is left as a gap at the top.
        var topGap = areas.StackHeight - BelowCards - count * slot;
        return Card(in areas, areas.Stack.Y + ToPixels(topGap + index * slot, scaling));
    }

    /// <summary>
    /// Where a reminder card is drawn: in the band above the stack's topmost card or in the
    /// band below the stack, the preferred band filled first and the other after it. Null
    /// when the card fits in neither.
    /// </summary>
    public static PixelRect? ReminderAt(in EdgeAreas areas, int index, int cardCount, double slot, ReminderPlacement placement)
    {
        var scaling = areas.Scaling;
        var step = ToPixels(CardSlot, scaling);
        var cardHeight = ToPixels(StickerThumbnailViewModel.CardHeight, scaling);

        // With no cards, the band above starts where the first card would have been, just over the
        // rows below the cards.
        var aboveBottom = cardCount > 0 ? CardAt(in areas, 0, cardCount, slot).Y : areas.Stack.Y + ToPixels(areas.StackHeight - BelowCards, scaling);
        // Whole steps only; integer division drops a partial one, and a band starting above the
        // work area yields zero.
        var aboveCount = Math.Max(0, (aboveBottom - areas.Work.Y) / step);

        var belowTop = areas.Stack.Bottom + ToPixels(10, scaling);
        var belowSpace = areas.Work.Bottom - belowTop - cardHeight;
        // The first card below needs just its own 68 units; each further one needs a full step,
        // hence the added one.
        var belowCount = belowSpace < 0 ? 0 : belowSpace / step + 1;

        var layout = areas;
        PixelRect Above(int n) => Card(in layout, aboveBottom - (n + 1) * step);
        PixelRect Below(int n) => Card(in layout, belowTop + n * step);

        // Every placement other than Above fills the band below first.
        if (placement != ReminderPlacement.Above)
        {
            if (index < belowCount)
            {
                return Below(index);
            }
            return index - belowCount < aboveCount ? Above(index - belowCount) : null;
        }

        if (index < aboveCount)
        {
            return Above(index);
        }
        return index - aboveCount < belowCount ? Below(index - aboveCount) : null;
    }

    public static int ToPixels(double dip, double scaling)
        => (int)Math.Round(dip * scaling);

    /// <summary>
    /// Cards are 200 by 68 units, right-aligned with the stack.
    /// </summary>
    private static PixelRect Card(in EdgeAreas areas, int top)
    {
        var scaling = areas.Scaling;
        var width = ToPixels(StickerThumbnailViewModel.CardWidth, scaling);
        var right = areas.Stack.Right;
        return new PixelRect(right - width, top, width, ToPixels(StickerThumbnailViewModel.CardHeight, scaling));
    }
}
