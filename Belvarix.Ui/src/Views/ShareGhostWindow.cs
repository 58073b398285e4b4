using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Belvarix.Ui.Platform;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views
{
    /// <summary>The shrunken card that rides the cursor during a sticker-share drag: the mini card the share will deliver, kept
    /// <see cref="OffsetDip"/> away from the cursor so the pointer itself stays free to find the drop target. It is only drawn and never
    /// activated; its position follows the screen pointer on a timer.</summary>
    public sealed class ShareGhostWindow : Window
    {
        private const double OffsetDip = 16;
        private readonly IScreenPointer _pointer;
        private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(16) };

        public ShareGhostWindow(StickerThumbnailViewModel card, IScreenPointer pointer)
        {
            _pointer = pointer;
            Width = 140;
            Height = 52;
            CanResize = false;
            ShowInTaskbar = false;
            WindowDecorations = WindowDecorations.None;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            // The card must not take focus from the window the drag started in.
            ShowActivated = false;
            Content = new Border
            {
                Margin = new Thickness(6, 4, 10, 12),
                CornerRadius = new(10),
                Background = card.Background,
                BoxShadow = BoxShadows.Parse("0 4 12 0 #44000000"),
                Opacity = 0.92,
                Child = new TextBlock
                {
                    Text = card.DisplayTitle,
                    Margin = new Thickness(10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = card.Ink,
                },
            };
            _follow.Tick += (_, _) => Follow();
        }

        /// <summary>Shapes this window's non-client area; applied in <see cref="Begin"/> right after the window is shown.</summary>
        public IWindowChrome? Chrome { get; set; }

        public void Begin()
        {
            Show();
            // Chrome is applied after Show so the native window it shapes already exists; with
            // Chrome null the window keeps only the settings from the constructor.
            Chrome?.Apply(this, WindowProfile.Reminder);
            // Placing the card once before the timer starts keeps it from showing at its default
            // position for the first 16 ms interval.
            Follow();
            _follow.Start();
        }

        public void End()
        {
            // The timer is stopped before Close so no tick moves a window that has already closed.
            _follow.Stop();
            Close();
        }

        private void Follow()
        {
            // OffsetDip is in device-independent units while Position is in device pixels, so it
            // is scaled by RenderScaling; at 150% scaling the card sits 24 pixels right of and
            // below the pointer.
            var offset = (int)Math.Round(OffsetDip * RenderScaling);
            var pointer = _pointer.GetPosition();
            Position = new(pointer.X + offset, pointer.Y + offset);
        }
    }
}
