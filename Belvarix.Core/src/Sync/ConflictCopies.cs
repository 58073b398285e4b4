using Belvarix.Core.Localization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

// Распознавание копии конфликта по её ярлыку на любом из языков интерфейса.
// Сравнение регистронезависимое.
public static class ConflictCopies
{
    /// <summary>
    /// Only the Russian and English tags are recognized.
    /// </summary>
    public static bool IsTag(string tag) =>
        string.Equals(tag, Texts.Russian.ConflictTag, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(tag, Texts.English.ConflictTag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first matching tag as written in the payload, or null when none matches.
    /// </summary>
    public static string? TagOf(StickerPayload payload) => payload.Tags.FirstOrDefault(IsTag);
}
