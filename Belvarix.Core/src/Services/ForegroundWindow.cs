namespace Belvarix.Core.Services;

/// <summary>Свойства окна на переднем плане — только то, что нужно решению о полноэкранном показе.</summary>
/// <param name="ClassName">Класс окна.</param>
/// <param name="Bounds">Граница окна.</param>
/// <param name="Monitor">Граница монитора, на котором стоит окно.</param>
/// <param name="ClickThrough">Окно прозрачно для ввода — клик по нему уходит тому, что лежит под ним.</param>
public sealed record ForegroundWindow(
    string ClassName,
    ScreenBounds Bounds,
    ScreenBounds Monitor,
    bool ClickThrough);
