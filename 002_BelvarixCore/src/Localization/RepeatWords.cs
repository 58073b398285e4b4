namespace Belvarix.Core.Localization;

/// <summary>
/// Дни повтора словами.
/// </summary>
public static class RepeatWords
{
    /// <summary>Будние дни: с понедельника по пятницу.</summary>
    private static readonly DayOfWeek[] BusinessWeek =
    {
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday,
    };
}
