using System.Text.RegularExpressions;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Three welcome stickers the very first time the app runs, so the board is not a blank
/// wall. The same stickers, worded for a phone when the platform calls for it, so a user
/// is never pointed at a gesture their device does not have. They are added with the same
/// service call a user's own new sticker uses, and are normal stickers from the moment
/// they exist.
/// </summary>
public static partial class Onboarding
{
    public static readonly Guid HelloId = Guid.Parse("5711c3e0-0001-4d0e-9a11-000000000001");
    public static readonly Guid SkillsId = Guid.Parse("5711c3e0-0002-4d0e-9a11-000000000002");
    public static readonly Guid PrivacyId = Guid.Parse("5711c3e0-0003-4d0e-9a11-000000000003");
    public static IReadOnlyList<Guid> Ids { get; } = [HelloId, SkillsId, PrivacyId];
    private static IReadOnlyList<Texts> Languages => [Texts.Russian, Texts.English];

    /// <summary>Link the privacy tip points to for exporting.</summary>
    public const string ExportLink = "belvarix:export";

    /// <summary>Prefix of markdown links the app owns.</summary>
    public const string LinkScheme = "belvarix:";

    public static bool IsTip(Guid id) => id == HelloId || id == SkillsId || id == PrivacyId;

    /// <summary>First run, and nobody has put anything there yet.</summary>
    public static bool ShouldGreet(AppSettings settings, IReadOnlyList<Sticker> stickers) =>
        !settings.OnboardingDone && stickers.Count == 0;

    /// <summary>
    /// Put the tip stickers on the first page when they are missing. A tip that already
    /// has its sticker is left exactly as it is. They are ordered above everything already
    /// on the page, in their own order. Returns how many it added.
    /// </summary>
    public static int Seed(StickerService stickers, TimeProvider clock, Texts texts, OnboardingSet set = OnboardingSet.Desktop)
    {
        // A user who deleted one tip gets it back on the next Seed; the count returned is only of
        // these.
        var missing = Ids.Where(id => stickers.Find(id) is null).ToList();
        if (missing.Count == 0) return 0;

        var now = clock.GetUtcNow();
        // Truncated to whole seconds, so each tip's Created value lands on an exact second and the
        // one-second spacing below stays exact.
        var moment = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        var firstPage = stickers.Page(0);
        // New tips go above the smallest Order on page 0; an empty page counts as 0, so the tips
        // then take negative orders.
        var lowestOrder = firstPage.Count == 0 ? 0 : firstPage.Min(sticker => sticker.Payload.Order);
        for (var index = 0; index < Ids.Count; index++)
        {
            var id = Ids[index];
            // A tip that is already present keeps its slot, and the index still counts it, so a
            // re-added tip returns to its own place relative to the others.
            if (!missing.Contains(id)) continue;
            var payload = Payload(id, texts, set) with
            {
                Page = 0,
                Order = lowestOrder - (Ids.Count - index) * OrderStep,
                // One second apart, the first tip newest.
                Created = moment.AddSeconds(-index),
            };
            // The greeting is the whole product explained once, so its readers are asked.
            // The other two are reference, read when there, and stay still.
            if (id == HelloId)
                payload = payload with { Reminder = ReminderRule.Once(now) };
            stickers.Put(id, payload);
        }
        return missing.Count;
    }

    // Seed spaces the tips this far apart so a new sticker can land between them.
    private const double OrderStep = 1 << 10;

    /// <summary>
    /// Phrase the board's tips again in the current language and for the current platform,
    /// carrying the user's task marks through. Only a tip whose title and text still read
    /// as one of ours, in either language and on either platform, is changed; anything
    /// else is the user's and stays as it is. Returns how many were changed; idempotent,
    /// and cheap to run every start.
    /// </summary>
    public static int Retranslate(StickerService stickers, Texts texts, OnboardingSet set = OnboardingSet.Desktop)
    {
        var changed = 0;
        foreach (var id in Ids)
        {
            var sticker = stickers.Find(id);
            if (sticker is null) continue;
            var current = sticker.Payload;
            var replacement = Payload(id, texts, set);
            // Skip when the wording already matches, so a run with nothing to change writes
            // nothing, and skip when the title or text no longer matches any known wording,
            // because the user has edited it.
            if (IsSame(current, replacement)
                || !Variants(id).Any(variant => IsSame(current, variant))) continue;
            // Only Title and Text are replaced; color, page, order and reminder stay as the user
            // left them.
            stickers.Update(id, current with { Title = replacement.Title, Text = CarryMarks(current.Text, replacement.Text) });
            changed++;
        }
        return changed;
    }

    /// <summary>Every wording of a tip, in each language and on each platform.</summary>
    private static IEnumerable<StickerPayload> Variants(Guid id) =>
        from language in Languages
        from set in new[] { OnboardingSet.Desktop, OnboardingSet.Phone }
        select Payload(id, language, set);

    /// <summary>The title and the body, with the task marks washed out: the user's ticking
    /// is not a difference the app is to make.</summary>
    private static bool IsSame(StickerPayload payload, StickerPayload tip) =>
        payload.Title == tip.Title && Unmarked(payload.Text) == Unmarked(tip.Text);

    /// <summary>
    /// Every task box becomes "[ ]" and line endings become "\n", so neither a tick nor the
    /// platform's newline counts as a user edit.
    /// </summary>
    private static string Unmarked(string text) => TaskMark()
        .Replace(text.ReplaceLineEndings("\n"), "${lead}[ ]")
        .TrimEnd();

    /// <summary>The marks one wording has, in reading order, laid over another.</summary>
    private static string CarryMarks(string from, string to)
    {
        // Marks are laid over by position: the third box in the old text gives its mark to the
        // third box in the new one. Extra boxes in the new text keep their own marks.
        var marks = TaskMark().Matches(from).Select(match => match.Groups["mark"].Value).ToList();
        var index = 0;
        return TaskMark().Replace(to, match => index < marks.Count
            ? $"{match.Groups["lead"]}[{marks[index++]}]"
            : match.Value);
    }

    /// <summary>
    /// A box only counts at the start of a line after a list marker ("-", "*", "+", "1." or "1)")
    /// and at least one space or tab, so brackets inside a sentence are left alone.
    /// </summary>
    [GeneratedRegex(@"^(?<lead>[ \t]*(?:[-*+]|\d+[.)])[ \t]+)\[(?<mark>[ xX])\]", RegexOptions.Multiline)]
    private static partial Regex TaskMark();

    // The phone set differs from the desktop one in its greeting title and in the wording
    // of every body.
    private static StickerPayload Payload(Guid id, Texts texts, OnboardingSet set)
    {
        var phone = set == OnboardingSet.Phone;
        if (id == HelloId) return phone
            ? new() { Title = texts.PhoneHelloTitle, Color = StickerColor.Yellow, Text = Lines(texts.PhoneHelloText) }
            : new() { Title = texts.HelloTitle, Color = StickerColor.Yellow, Text = Lines(texts.HelloText) };
        if (id == SkillsId) return new()
        {
            Title = texts.SkillsTitle,
            Color = StickerColor.Blue,
            Text = Lines(phone ? texts.PhoneSkillsText : texts.SkillsText),
        };
        return new()
        {
            Title = texts.PrivacyTitle,
            Color = StickerColor.Green,
            Text = Lines(phone ? texts.PhonePrivacyText(ExportLink) : texts.PrivacyText(ExportLink)),
        };
    }

    private static string Lines(string text) => text.ReplaceLineEndings("\n");
}
