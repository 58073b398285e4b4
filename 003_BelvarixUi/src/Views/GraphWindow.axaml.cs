using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belvarix.Core.Services;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Theme;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
    public GraphWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Window;
        SpringPop.Arm(Root);
        Activated += (_, _) => (DataContext as GraphWindowViewModel)?.Refresh();
    }

    public IWindowChrome? Chrome { get; set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is GraphWindowViewModel vm)
        {
            vm.CloseRequested += Close;
            vm.ScrollRequested += OnScrollRequested;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Dialog);
        SpringPop.Play(Root);
        // Posted at Loaded priority so the scroll happens after the timeline has been laid out.
        Dispatcher.UIThread.Post(() => (DataContext as GraphWindowViewModel)?.RequestScroll(), DispatcherPriority.Loaded);
    }

    private void OnScrollRequested(double minute)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Scrolls so the requested minute sits 30 px below the top edge.
            if (this.FindControl<ScrollViewer>("TimelineScroll") is { } scroll)
                scroll.Offset = new Vector(0, TimelinePanel.YOf(minute) - 30);
        }, DispatcherPriority.Loaded);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is GraphWindowViewModel vm)
        {
            vm.CloseRequested -= Close;
            vm.ScrollRequested -= OnScrollRequested;
            vm.Detach();
        }
        base.OnClosed(e);
    }

    private void OnCaptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Buttons in the caption keep their own clicks rather than starting a drag.
        if (e.Source is Button) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        BeginMoveDrag(e);
    }

    private Rect _stackRect;
    private bool _collapsing;

    private const double ExpandedCardWidth = 132;
    private const double ExpandedCardHeight = 116;
    private const double ExpandedGap = 12;
    private const double OverlayTop = 40;
    private Point StackCenter => _stackRect.Center;

    private void OnStackClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GraphEntryViewModel stack } stackButton
            || DataContext is not GraphWindowViewModel model)
            return;
        if (this.FindControl<Border>("Root") is not { } content) return;

        // The stack button's top-left in Root coordinates; the rect is later shifted up by
        // OverlayTop because the overlay canvas starts that far below Root's top.
        if (stackButton.TranslatePoint(default, content) is not { } leftTop) return;
        _stackRect = new Rect(leftTop.X, leftTop.Y - OverlayTop,
            stackButton.Bounds.Width + 6, stackButton.Bounds.Height + 6);
        _collapsing = false;

        if (this.FindControl<ContentControl>("StackCopy") is { } bubble)
        {
            Canvas.SetLeft(bubble, _stackRect.X);
            Canvas.SetTop(bubble, _stackRect.Y);
            bubble.Width = _stackRect.Width;
            bubble.Height = _stackRect.Height;
        }

        var cells = ExpandLayout.Cells(_stackRect.X, _stackRect.Y, _stackRect.Width,
            _stackRect.Height, content.Bounds.Width, content.Bounds.Height - OverlayTop,
            stack.Members.Count, ExpandedCardWidth, ExpandedCardHeight, ExpandedGap);

        model.BeginExpand(stack);
        // Reads _collapsing when the timer fires, so a collapse within 30 ms leaves the layer
        // hidden.
        DispatcherTimer.RunOnce(() => model.LayerOpacity = _collapsing ? 0 : 1,
            TimeSpan.FromMilliseconds(30));

        for (int i = 0; i < stack.Members.Count; i++)
        {
            var card = stack.Members[i];
            card.ExpandLeft = cells[i].Left;
            card.ExpandTop = cells[i].Top;
            card.Alpha = 0;
            // Each card starts offset so its centre sits on the stack's centre, then slides to its
            // grid cell. Example: stack centre X 100, cell left 200 gives 100 - (200 + 66) = -166.
            card.Slide = card.Tucked(StackCenter.X - (cells[i].Left + ExpandedCardWidth / 2),
                                     StackCenter.Y - (cells[i].Top + ExpandedCardHeight / 2));
            // Staggered start, 25 ms per card after a 20 ms base, capped so every card past the
            // eighth waits 220 ms.
            var delay = TimeSpan.FromMilliseconds(20 + Math.Min(i * 25, 200));
            DispatcherTimer.RunOnce(() =>
            {
                // A collapse can begin before this timer fires; skipping here keeps a late card
                // from popping back in while the others fold.
                if (_collapsing) return;
                card.Alpha = 1;
                card.Slide = card.Rest;
            }, delay);
        }
    }

    private void OnExpanderPressed(object? sender, PointerPressedEventArgs e)
    {
        var hit = e.Source as Visual;
        // Clicks on any button inside the overlay, including a card, must not fold the expansion.
        if (hit is not null && hit.GetSelfAndVisualAncestors().OfType<Button>().Any())
            return;
        Collapse();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape) return;
        if (DataContext is GraphWindowViewModel { IsExpanded: true })
        {
            e.Handled = true;
            Collapse();
        }
    }

    private void Collapse()
    {
        // Re-entry guard: a second Escape or click during the fold would restart the animation and
        // schedule EndExpand twice.
        if (_collapsing || DataContext is not GraphWindowViewModel { IsExpanded: true } model
            || model.ExpandedStack is not { } stack) return;
        _collapsing = true;
        model.LayerOpacity = 0;
        foreach (var card in stack.Members)
        {
            card.Alpha = 0;
            card.Slide = card.Tucked(StackCenter.X - (card.ExpandLeft + ExpandedCardWidth / 2),
                                     StackCenter.Y - (card.ExpandTop + ExpandedCardHeight / 2));
        }
        // Waits out the fold animation before ending the expansion, then resets each card to full
        // opacity at rest for the next expand.
        DispatcherTimer.RunOnce(() =>
        {
            model.EndExpand();
            _collapsing = false;
            foreach (var card in stack.Members)
            {
                card.Alpha = 1;
                card.Slide = card.Rest;
            }
        }, TimeSpan.FromMilliseconds(460));
    }
}
