namespace Belvarix.Ui.Platform;

/// <summary>
/// What a window asks of the OS window manager; IWindowChrome applies it.
/// </summary>
/// <param name="Activatable">A click may take the keyboard focus from the app in front.</param>
/// <param name="InAltTab">The window shows in Alt+Tab and the taskbar.</param>
/// <param name="ClickThrough">Mouse input falls through to whatever lies below.</param>
/// <param name="TopMost">The window stays above normal windows.</param>
/// <param name="RoundedCorners">The OS draws the frame with rounded corners where it can.</param>
public sealed record WindowProfile(bool Activatable, bool InAltTab, bool ClickThrough, bool TopMost, bool RoundedCorners)
{
    /// <summary>The edge tab: always above, never takes focus, no taskbar entry.</summary>
    public static WindowProfile Indicator { get; } = new(false, false, false, true, false);

    /// <summary>The slide-out sticker stack: like the tab, above everything without taking focus.</summary>
    public static WindowProfile Stack { get; } = new(false, false, false, true, false);

    /// <summary>Reminder layer, update card and drag ghost: above, no focus; input is shaped by the hit region.</summary>
    public static WindowProfile Reminder { get; } = new(false, false, false, true, false);

    /// <summary>An open sticker: an ordinary window one writes in; pinning on top is SetTopMost's.</summary>
    public static WindowProfile Sticker { get; } = new(true, true, false, false, true);

    /// <summary>Settings, Graph and the report form: ordinary application windows.</summary>
    public static WindowProfile Dialog { get; } = new(true, true, false, false, true);
}
