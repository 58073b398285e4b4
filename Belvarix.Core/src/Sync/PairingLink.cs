namespace Belvarix.Core.Sync;

/// <summary>Ссылка-код приглашения, что печатается под QR-ом и которую телефон
/// разбирает как URL. Своя схема, а не http(s): Android предложит открыть её
/// сам, только если схема в этом узнаётся, иначе пришлось бы объяснять, что за
/// кнопка.</summary>
public static class PairingLink
{
    private const string Prefix = "belvarix:pair?code=";

    /// <summary>
    /// The code is escaped so that characters like '&amp;' or spaces survive the trip through a
    /// URL; CodeFrom reverses this.
    /// </summary>
    public static string For(string code) => Prefix + Uri.EscapeDataString(code);

    /// <summary>Код из ссылки, которую распознал телефон. Всё, что не начинается
    /// со схемы приглашения, и пустой код дают null.</summary>
    public static string? CodeFrom(string scanned)
    {
        // The prefix match ignores case, so a scanner that changes the letter case still yields a
        // code.
        if (scanned is null || !scanned.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        // Trimming happens after unescaping, so escaped surrounding whitespace is removed as well;
        // a code that is only whitespace ends up empty.
        var code = Uri.UnescapeDataString(scanned[Prefix.Length..]).Trim();
        return code.Length == 0 ? null : code;
    }
}
