using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Platform;
using System;
using Belvarix.Ui.ViewModels;
using Belvarix.Ui.Platform;

namespace Belvarix.Ui.Views;

/// Borderless window hosting the update-reminder card. The slide-in is a translateX on the
/// card itself, against a transparent surface, at these dimensions (222x112). It never
/// steals focus.
public partial class UpdateCardWindow : Window
{
    public const double ShadowMargin = 22d;

    private readonly Border _card;

    /// How long the card gets to slide back out before the window closes.
    private static readonly TimeSpan LeaveDuration = TimeSpan.FromMilliseconds(240);

    /// Card-local transform operations. The value deliberately matches the typed ITransform
    /// assigned in OnOpened/Leave so the Transitions animator can interpolate either side of
    /// the switch.
    private static readonly ITransform Offscreen = Avalonia.Media.Transformation.TransformOperations.Parse($"translateX({StickerThumbnailViewModel.OffscreenOffset}px)");
    /// <summary>
    /// Both ends of the slide are parsed TransformOperations, so the TransformOperationsTransition
    /// on the card can interpolate between them; another ITransform kind would jump instead of
    /// sliding.
    /// </summary>
    private static readonly ITransform OnScreen = Avalonia.Media.Transformation.TransformOperations.Parse("translateX(0px)");

    public UpdateCardWindow()
    {
        InitializeComponent();
        _card = this.FindControl<Border>("Card")!;
        // Starting off-screen before the window opens means the first visible frame is already
        // past the edge, so the slide-in has somewhere to come from.
        _card.RenderTransform = Offscreen;
    }

    public IWindowChrome? Chrome { get; set; }

    /// Unmounts - ease back off the right edge, then Close().
    public void Leave()
    {
        _card.RenderTransform = Offscreen;
        // The close waits slightly longer than the card's 0.22 s transition, so the slide-out
        // finishes before the window goes away.
        DispatcherTimer.RunOnce(Close, LeaveDuration);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Reminder);
        // A window is only composited once it has been shown *and* one layout/compose pass has
        // happened, so the slide has to start after that pass or the window simply appears. Two
        // frame callbacks (not a timer) is the render-clock-friendly way to wait out the first
        // compose.
        RequestAnimationFrame(_ => RequestAnimationFrame(_ => _card.RenderTransform = OnScreen));
    }

    protected override void OnClosed(EventArgs e)
    {
        (DataContext as UpdateCardViewModel)?.Detach();
        base.OnClosed(e);
    }
}
