namespace Belvarix.Core.Services;

/// <summary>Границы экрана или окна в целочисленных координатах.</summary>
public readonly record struct ScreenBounds(int Left, int Top, int Right, int Bottom)
{
    /// <summary>Границы пустые, когда они не задают ни одной точки ни по горизонтали, ни по вертикали.</summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    /// <summary>Эти границы покрывают переданные <paramref name="other"/>.</summary>
    public bool Covers(ScreenBounds other) =>
        Left <= other.Left && Top <= other.Top && Right >= other.Right && Bottom >= other.Bottom;
}
