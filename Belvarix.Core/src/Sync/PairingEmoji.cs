namespace Belvarix.Core.Sync;

/// <summary>Пять эмодзи-кодов, по которым видно, что телефон и Mac — в одной сети
/// и ловят одно и то же. Один и тот же набор на обеих сторонах значит одно: это
/// те же пять байт отпечатка, разложенные одинаково, — а не какая-то переписка,
/// которую пришлось бы отдельно выверять. Каждый из пяти уместился бы ровно в
/// байт сам по себе; здесь от байта берётся остаток от деления, и круглая длина
/// списка — потому что иначе одни эмодзи выпадали бы чаще остальных.</summary>
public static class PairingEmoji
{
    /// <summary>Шестьдесят четыре подряд выбранных эмодзи, по восемь в ряд.
    /// Эмодзи с выбором тона кожи не берётся — их ровно у тех, кого это не
    /// касается, и каждого встретишь по десятку раз: вместо запоминания пар будешь
    /// разбирать, «это тот же самый или соседний с другим цветом». Glue-соединения
    /// тоже нет: их и набирать с телефона — история с подбором клавиатуры,
    /// которой в этом приложении незачем.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        "🐶", "🐱", "🦊", "🐻", "🐼", "🐨", "🦁", "🐮",
        "🐷", "🐸", "🐵", "🐔", "🦉", "🦅", "🐝", "🦋",
        "🐢", "🐍", "🐬", "🐳", "🐙", "🦀", "🐟", "🦈",
        "🌵", "🌻", "🌹", "🍀", "🍄", "🌍", "🌙", "⭐",
        "🔥", "💧", "⛄", "☂\uFE0F", "🍎", "🍌", "🍇", "🍓",
        "🍉", "🥕", "🌽", "🍞", "🧀", "🍕", "🍔", "🍦",
        "☕", "🍭", "⚽", "🏀", "🎸", "🎺", "🎨", "📚",
        "🔑", "🔔", "💡", "⌛", "✂\uFE0F", "🚗", "✈\uFE0F", "🚀",
    };

    /// <summary>Пять эмодзи по пяти первым байтам отпечатка.</summary>
    public static IReadOnlyList<string> From(ReadOnlySpan<byte> fingerprint)
    {
        // Five codes are produced, so the fingerprint must be at least five bytes long; a shorter
        // span throws IndexOutOfRangeException instead of returning fewer emoji.
        var emoji = new string[5];
        // Only the leading five bytes are used, so any bytes after the fifth have no effect on the
        // emoji that are shown.
        for (var i = 0; i < emoji.Length; i++)
            emoji[i] = All[fingerprint[i] % All.Count];
        // Each byte maps by remainder onto the 64-entry list: byte 200 gives 200 % 64 = 8, the
        // ninth emoji. Because 256 is a multiple of 64, every entry is hit by exactly four byte
        // values.
        return emoji;
    }
}
