using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// The one place that knows when to bother the user about an older version.
/// "Later" puts the prompt off for a while instead of ending it: a single dismissal
/// would only put it back on the next start, which is the same as not asking at all
/// for someone who opens the app every day or two.
/// </summary>
public static class UpdatePrompt
{
    /// <summary>How long "not now" keeps the prompt quiet.</summary>
    public static readonly TimeSpan HideFor = TimeSpan.FromDays(1);

    /// <summary>Whether the update dialog should show for this version right now.</summary>
    public static bool ShouldShow(string version, AppSettings settings, DateTimeOffset now)
    {
        // Hiding one version says nothing about the next: a different version shows at once.
        if (!string.Equals(settings.UpdateHiddenVersion, version, StringComparison.Ordinal))
            return true;
        var until = settings.UpdateHiddenUntil;
        // A hide with no end time, as the banner's hide leaves, lets the dialog show again,
        // because it is postponed only while a date is set. With a date, the dialog comes back at
        // exactly that moment.
        return until is null || now >= until;
    }

    /// <summary>Answer "not now": do not ask about <paramref name="version"/> for a while.</summary>
    public static AppSettings Postpone(AppSettings settings, string version, DateTimeOffset now) =>
        settings with { UpdateHiddenVersion = version, UpdateHiddenUntil = now + HideFor };

    /// <summary>
    /// Whether the phone banner should be up. It appears once per version: the banner
    /// is the small, single prompt, and <c>×</c> is its "not now". It does not come
    /// back the next day, because a banner that nags is not what the user asked for.
    /// </summary>
    public static bool ShouldShowStrip(string version, AppSettings settings) =>
        !string.Equals(settings.UpdateHiddenVersion, version, StringComparison.Ordinal);

    /// <summary>Take the banner down and keep it down for this version.</summary>
    public static AppSettings HideStrip(AppSettings settings, string version) =>
        settings with { UpdateHiddenVersion = version, UpdateHiddenUntil = null };
}
