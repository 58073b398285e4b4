namespace Belvarix.Core.Localization;

/// <summary>Плюрализация существительных по числительному.</summary>
public static class Plural
{
    /// <summary>
    /// Окончание после числительного: 1 стикер, 2 стикера, 5 стикеров, но 11 стикеров, 21 стикер
    /// — последние две цифры решают.
    /// </summary>
    public static string Russian(int count, string one, string few, string many)
    {
        // Negative counts take the same form as positive ones; Math.Abs throws OverflowException
        // for int.MinValue.
        var absolute = Math.Abs(count);
        var lastTwo = absolute % 100;
        // The 11–14 check comes first: 12 gives many, but 22 gives few and 21 gives one.
        return lastTwo is >= 11 and <= 14 ? many : (absolute % 10) switch { 1 => one, 2 or 3 or 4 => few, _ => many };
    }

    /// <summary>Английский счёт: только единица и «всё остальное».</summary>
    public static string English(int count, string one, string other) => Math.Abs(count) == 1 ? one : other;
}
