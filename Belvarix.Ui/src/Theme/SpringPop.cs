using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace Belvarix.Ui.Theme;

/// <summary>The small springy pop with which a window's content appears.</summary>
public static class SpringPop
{
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(260);
    private static readonly ITransform Small = TransformOperations.Parse("scale(0.94)");
    private static readonly ITransform Full = TransformOperations.Parse("scale(1)");

    /// <summary>Puts the content in its starting pose (small and transparent) before the window opens.</summary>
    public static void Arm(Control? control)
    {
        if (control is null) return;
        control.Transitions = null;
        control.RenderTransformOrigin = RelativePoint.Center;
        control.RenderTransform = Small;
        control.Opacity = 0;
    }

    /// <summary>Springs the content from the starting pose to full size.</summary>
    public static void Play(Control? control)
    {
        if (control is null) return;
        Arm(control);
        control.Transitions =
        [
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = Duration, Easing = new BackEaseOut() },
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = Duration, Easing = new CubicEaseOut() },
        ];
        control.RenderTransform = Full;
        control.Opacity = 1;
    }
}
