/*
 * Builds, in code, a borderless side window that holds a stack of sticker cards, a plus slot, page
 * dots and filter, graph and settings buttons, all bound to the StickerStackViewModel in
 * DataContext. SlideIn and SlideOut add and remove the "shown" class on the Stack panel so a style
 * transition moves it, and SlideOut hides the window after a timer unless a share drag is running.
 * Three pointer paths share the window-level moved and released handlers. A press on a card body
 * opens the sticker on release or, once moved past DragThreshold, starts a share drag through
 * ShareAsync. A press on a card's handle captures the pointer, reorders cards through ShiftY,
 * flips pages at the edges and can drop onto a page dot. The _dragged and _pressed fields pick
 * which path a move or release takes, and EndDrag resets the drag state; files dragged in from
 * outside are dropped onto a card or the plus slot.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Belvarix.Ui.Views;

/// <summary>
/// The sticker menu: a card stack that slides in from the right edge. The window is borderless,
/// transparent, kept out of the taskbar and does not take focus when shown.
/// </summary>
public partial class StickerStackWindow : Window
{
    /// <summary>
    /// These four are assigned in InitializeComponent, which the constructor runs first, so the
    /// pointer handlers and SlideIn can use them.
    /// </summary>
    private StackPanel Stack = null!;
    private ItemsControl Cards = null!;
    private Panel PlusSlot = null!;
    private ItemsControl PageDots = null!;

    public StickerStackWindow()
    {
        // The element tree must exist before any handler below can reach Stack, Cards or PageDots.
        InitializeComponent();
        // Moves and releases come here through the window's capture during a drag by the handle,
        // and bubble here from a card pressed for sharing.
        AddHandler(PointerMovedEvent, OnStackPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        // handledEventsToo lets these handlers run even after a control inside a card has already
        // marked the event handled, so a drag or press still ends here.
        AddHandler(PointerReleasedEvent, OnStackPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Losing capture, for example to another element or the system, ends a handle drag through
        // EndDrag so no card stays shifted or flagged as dragged.
        AddHandler(PointerCaptureLostEvent, OnStackCaptureLost);
        // Drop is allowed on the whole window so files from outside reach the drag and drop
        // handlers; the window's own share drag also passes through them and is turned away by
        // _sharing.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnFilesOver);
        AddHandler(DragDrop.DragLeaveEvent, OnFilesLeft);
        AddHandler(DragDrop.DropEvent, OnFilesDropped);
    }

    /// <summary>The class on the Stack panel that slides it in; without it the stack sits off to the right.</summary>
    public const string ShownClass = "shown";

    /// <summary>How far a pressed card travels before the press becomes a share drag instead of a click.</summary>
    private const double DragThreshold = 6;
    /// <summary>The slide out takes 200 ms; the window hides once it is over.</summary>
    private static readonly TimeSpan SlideOutTime = TimeSpan.FromMilliseconds(220);
    /// <summary>How long a dragged card is held at the top or bottom edge of the cards before the page flips.</summary>
    private static readonly TimeSpan FlipHold = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// The current page's pip is 16 wide and the others are 6, which with a height of 6 and a
    /// corner radius of 3 makes them round dots.
    /// </summary>
    private static readonly IValueConverter PipWidth = new FuncValueConverter<bool, double>(current => current ? 16 : 6);
    /// <summary>
    /// One brush for the current page's pip and another for every other pip.
    /// </summary>
    private static readonly IValueConverter PipBrush = new FuncValueConverter<bool, IBrush>(current =>
        current ? new ImmutableSolidColorBrush(0xFF5A5A60) : new ImmutableSolidColorBrush(0xFFC4C4CA));
    /// <summary>
    /// A chosen colour swatch gets a 2 px ring; an unchosen one gets none.
    /// </summary>
    private static readonly IValueConverter SwatchRing = new FuncValueConverter<bool, Thickness>(chosen => new Thickness(chosen ? 2 : 0));

    /// <summary>
    /// Set by SlideIn and cleared by SlideOut; the deferred frame callback, the hide timer and
    /// ShareAsync all read it, so whichever of the two calls came last wins.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// A left press on a card body, kept until the pointer moves past DragThreshold or is released;
    /// null means no pending click or share.
    /// </summary>
    private StickerThumbnailViewModel? _pressed;
    /// <summary>
    /// The press event itself is kept because DoDragDropAsync starts the share drag from it.
    /// </summary>
    private PointerPressedEventArgs? _press;
    /// <summary>
    /// In window coordinates, compared against later moves to measure the drag distance.
    /// </summary>
    private Point _pressedAt;
    /// <summary>
    /// True for the whole of ShareAsync; it keeps the window from hiding and makes the file drop
    /// handlers ignore the window's own drag.
    /// </summary>
    private bool _sharing;
    /// <summary>
    /// The card moved by its handle; while it is non-null every move and release goes to the
    /// reorder path and hover changes are frozen.
    /// </summary>
    private StickerThumbnailViewModel? _dragged;
    /// <summary>
    /// Window Y at the handle press; the dragged card's ShiftY is the pointer's offset from it.
    /// </summary>
    private double _dragStartY;
    /// <summary>
    /// Index of the dragged card on its page at the press; _dragTo is the slot it would land in and
    /// starts equal to it.
    /// </summary>
    private int _dragFrom;
    private int _dragTo;
    /// <summary>
    /// The page the drag started on; reordering only runs while that page is shown.
    /// </summary>
    private int _dragPage;
    /// <summary>
    /// -1, 0 or +1: which neighbouring page the held card is pointing at.
    /// </summary>
    private int _flipStep;
    /// <summary>
    /// Created on the first edge hold and reused for later drags.
    /// </summary>
    private DispatcherTimer? _flipTimer;

    /// <summary>
    /// Applied in OnOpened and handed on to the share ghost window.
    /// </summary>
    public IWindowChrome? Chrome { get; set; }

    /// <summary>Builds what a card dragged out of the stack carries.</summary>
    public StickerSharing? Sharing { get; set; }

    /// <summary>The screen pointer the share ghost follows.</summary>
    public IScreenPointer? Pointer { get; set; }

    /// <summary>
    /// Null when DataContext is not a StickerStackViewModel; every handler then does nothing.
    /// </summary>
    private StickerStackViewModel? Model => DataContext as StickerStackViewModel;

    /// <summary>Shows the window and slides the stack in from the right edge.</summary>
    public void SlideIn()
    {
        _shown = true;
        // If the window is still visible, for example during a slide out, only the class is added
        // again and the transition turns back.
        if (!IsVisible)
            Show();
        // One frame later, so a stack shown just now is first laid out off to the right and then
        // moves in rather than appearing in place.
        RequestAnimationFrame(_ =>
        {
            // Skipped if SlideOut ran before the frame came, so a quick in and out does not leave
            // the stack shown.
            if (_shown)
                Stack.Classes.Add(ShownClass);
        });
    }

    /// <summary>Slides the stack out to the right and hides the window once it is out.</summary>
    public void SlideOut()
    {
        _shown = false;
        // Removing the class lets the style transition move the stack back to its off-screen
        // offset.
        Stack.Classes.Remove(ShownClass);
        if (Model is { } model)
        {
            // Cleared so no card is still raised by an earlier hover when the stack slides back
            // in.
            foreach (var card in model.Thumbnails)
                card.IsActive = false;
        }
        // Called back in meanwhile, the window stays; so does it while a card is dragged out of it,
        // since the drag is this window's and would end unfinished with it hidden.
        DispatcherTimer.RunOnce(() =>
        {
            if (!_shown && !_sharing)
                Hide();
        }, SlideOutTime);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Chrome is optional; when set it applies the Stack profile once the window has opened.
        Chrome?.Apply(this, WindowProfile.Stack);
    }

    private static Panel BuildPageDotsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// One button per PageDotViewModel. The pip's width and brush follow IsCurrent, and a click
    /// runs the dot's ShowCommand. The "dot" class is what the styles enlarge during a handle drag,
    /// and OnStackPointerReleased finds a dot under the pointer through its PageDotViewModel
    /// DataContext.
    /// </summary>
    private static Control BuildPageDotTemplate()
    {
        var pip = new Border
        {
            Classes = { "pip" },
            Height = 6,
            CornerRadius = new CornerRadius(3),
        };
        pip.Bind(WidthProperty, new Binding("IsCurrent") { Converter = PipWidth });
        pip.Bind(Border.BackgroundProperty, new Binding("IsCurrent") { Converter = PipBrush });
        var dot = new Button
        {
            Classes = { "dot" },
            Content = pip,
        };
        dot.Bind(Button.CommandProperty, new Binding("ShowCommand"));
        dot.Bind(ToolTip.TipProperty, new Binding("Label"));
        return dot;
    }

    private static Control BuildTagTemplate()
    {
        var tag = new CheckBox { FontSize = 12 };
        tag.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // OneWay keeps the view model as the writer of IsChecked; a click reaches it through
        // ToggleCommand.
        tag.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.OneWay });
        tag.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        return tag;
    }

    private static Panel BuildColorPanel() => new WrapPanel();

    /// <summary>
    /// A round swatch per ColorFilterViewModel, filled with its Background; the ring appears when
    /// IsChecked, and the name shows as a tooltip.
    /// </summary>
    private static Control BuildColorTemplate()
    {
        var swatch = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2C2C2E),
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Background"));
        swatch.Bind(Border.BorderThicknessProperty, new Binding("IsChecked") { Converter = SwatchRing });
        var button = new Button
        {
            Classes = { "swatch" },
            Content = swatch,
        };
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("Name"));
        return button;
    }

    /// <summary>
    /// The card context menus and the filter flyout share this handler and OnMenuClosed, so
    /// IsMenuOpen reports any of them being open.
    /// </summary>
    private void OnMenuOpened(object? sender, EventArgs e)
    {
        if (Model is { } model)
            model.IsMenuOpen = true;
    }

    private void OnMenuClosed(object? sender, EventArgs e)
    {
        if (Model is { } model)
            model.IsMenuOpen = false;
    }

    /// <summary>Hover raises the card; during a drag the cards stay as they are.</summary>
    private void OnCardEntered(object? sender, PointerEventArgs e)
    {
        if (_dragged is null && sender is Control { DataContext: StickerThumbnailViewModel card })
            card.IsActive = true;
    }

    private void OnCardExited(object? sender, PointerEventArgs e)
    {
        // Lowers the card the pointer leaves, except during a handle drag, when cards keep their
        // state.
        if (_dragged is null && sender is Control { DataContext: StickerThumbnailViewModel card })
            card.IsActive = false;
    }

    /// <summary>A press on the card opens the sticker when released in place, or shares the card
    /// when it is dragged away.</summary>
    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on the handle never gets here: OnHandlePressed marks it handled on its way up,
        // and this handler was added without handledEventsToo.
        if (sender is not Control { DataContext: StickerThumbnailViewModel card }
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // Nothing happens yet; the next move decides between a share drag and a click on release.
        _pressed = card;
        _press = e;
        _pressedAt = e.GetPosition(this);
    }

    /// <summary>The handle's menu moves the card to another page.</summary>
    private void OnCardContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Handled is set so no other context menu opens for the same request.
        if (sender is not Control { DataContext: StickerThumbnailViewModel card } target || Model is not { } model)
            return;
        e.Handled = true;
        var texts = Localizer.Instance.T;
        var menu = new ContextMenu();
        // One item per other page; pages are zero-based and shown from one, so page 2 reads as
        // page 3.
        foreach (var page in model.OtherPages)
        {
            var item = new MenuItem { Header = texts.MoveToPage(page + 1) };
            // Each click captures the card's Id and its own page value, since a foreach variable
            // is fresh on every iteration.
            item.Click += (_, _) => model.MoveToPage(card.Id, page);
            menu.Items.Add(item);
        }
        if (model.CanMoveToNewPage)
        {
            var item = new MenuItem { Header = texts.MoveToNewPage };
            item.Click += (_, _) => model.MoveToNewPage(card.Id);
            menu.Items.Add(item);
        }
        // With no other page and no new-page option, a disabled item explains why, so the menu
        // never opens empty.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem
            {
                Header = new TextBlock { Text = model.IsFilterActive ? texts.NoOtherPagesInFilter : texts.NoOtherPages, TextWrapping = TextWrapping.Wrap },
                IsEnabled = false,
            });
        menu.Opened += OnMenuOpened;
        menu.Closed += OnMenuClosed;
        // The menu opens at the card, and its open state reaches the view model through the two
        // handlers above.
        menu.Open(target);
    }

    /// <summary>Dragging by the handle moves the card within the page, or onto a page dot.</summary>
    private void OnHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: StickerThumbnailViewModel card } || Model is not { } model
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // Handled keeps the card's own press handler from also treating this press as a click or
        // share.
        e.Handled = true;
        // Captured first: a capture moved from a previous drag must not end this one.
        e.Pointer.Capture(this);
        // Any pending card press is dropped, so the release below cannot also open the sticker.
        _pressed = null;
        _dragged = card;
        _dragStartY = e.GetPosition(this).Y;
        // Both indices start at the card's place, so a release without movement leads to no Move
        // call.
        _dragFrom = _dragTo = model.Thumbnails.IndexOf(card);
        _dragPage = model.Page;
        // IsDragged sets the "dragged" class (raised, no transitions); IsDragging sets "dragging"
        // on the page dots, which enlarges them as drop targets.
        card.IsDragged = true;
        model.IsDragging = true;
    }

    private void OnStackPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragged is { } card && Model is { } model)
        {
            // The card follows the pointer vertically by its offset from the press.
            var dy = e.GetPosition(this).Y - _dragStartY;
            card.ShiftY = dy;
            // Held above the cards, or below the last one short of the dots, the card flips the
            // stack to the page before or after once FlipHold has passed.
            var y = e.GetPosition(Cards).Y;
            // The bottom zone starts past the last card's bottom edge: with Cards 400 high,
            // SlotHeight 80 and CardHeight 68, y above 388 and still above the top of PageDots
            // gives +1, while y below 0 gives -1.
            var step = !model.FlipPageOnDragEdge ? 0 : y < 0 ? -1
                : y > Cards.Bounds.Height - model.SlotHeight + StickerThumbnailViewModel.CardHeight && e.GetPosition(PageDots).Y < 0 ? 1 : 0;
            // The timer only changes when the zone changes; held in one zone it keeps running, so
            // FlipPage repeats once every FlipHold.
            if (step != _flipStep)
            {
                _flipStep = step;
                _flipTimer ??= new DispatcherTimer(FlipHold, DispatcherPriority.Background, (_, _) => FlipPage());
                _flipTimer.IsEnabled = step != 0;
            }
            // On another page after a flip, cards are not reordered; the release moves the card to
            // whichever page is shown.
            if (model.Page != _dragPage)
                return;
            // From index 1, dragging down 170 with SlotHeight 80 rounds 2.125 to 2, so _dragTo is
            // 3, clamped to the last index.
            _dragTo = Math.Clamp(_dragFrom + (int)Math.Round(dy / model.SlotHeight), 0, model.Thumbnails.Count - 1);
            // The cards between the old place and the new one step aside by one slot.
            for (var i = 0; i < model.Thumbnails.Count; i++)
            {
                var other = model.Thumbnails[i];
                if (other == card)
                    continue;
                // Dragging down, the cards after the old place up to the new one move up a slot;
                // dragging up, the cards from the new place to just before the old one move down a
                // slot.
                other.ShiftY = i > _dragFrom && i <= _dragTo ? -model.SlotHeight
                    : i < _dragFrom && i >= _dragTo ? model.SlotHeight
                    : 0;
            }
            return;
        }
        // A card press turns into a share drag only while no share is already running.
        if (_pressed is { } pressed && _press is { } press && !_sharing)
        {
            var moved = e.GetPosition(this) - _pressedAt;
            // The distance is summed across both axes, so 3 right plus 3 down reaches the
            // threshold of 6.
            if (Math.Abs(moved.X) + Math.Abs(moved.Y) < DragThreshold)
                return;
            // Clearing _pressed means the release will not open the sticker; ShareAsync runs
            // without being awaited.
            _pressed = null;
            _ = ShareAsync(press, pressed);
        }
    }

    private void OnStackPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragged is { } card && Model is { } model)
        {
            // The first control under the release point whose DataContext is a PageDotViewModel is
            // the dot the card was dropped on.
            var dot = this.GetInputElementsAt(e.GetPosition(this))
                .OfType<Control>()
                .Select(element => element.DataContext)
                .OfType<PageDotViewModel>()
                .FirstOrDefault();
            var to = _dragTo;
            var page = dot?.Page ?? model.Page;
            // EndDrag runs before the model call, so every ShiftY is back to 0 and the drag flags
            // are clear when the view model reorders.
            EndDrag();
            // Releasing capture raises capture loss, which runs EndDrag again; with _dragged
            // already null that only resets the same state.
            e.Pointer.Capture(null);
            // The page differs after a drop on another page's dot or after a flip. A drop on the
            // current page's dot moves nothing.
            if (page != _dragPage)
                model.MoveToPage(card.Id, page);
            else if (dot is null && to != _dragFrom)
                model.Move(card.Id, to);
            return;
        }
        // Released before moving past the threshold, the press counts as a click and opens the
        // sticker.
        if (_pressed is { } pressed && Model is { } stack)
        {
            _pressed = null;
            stack.OpenCommand.Execute(pressed.Id);
        }
    }

    private void OnStackCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndDrag();

    /// <summary>Shows the page the dots show before or after this one; back on its own page the
    /// dragged card is picked up again.</summary>
    private void FlipPage()
    {
        if (_dragged is not { } card || Model is not { } model)
            return;
        // Neighbours are taken in dot order: with dots for pages 0, 1 and 2, page 1 and a step of
        // +1 give index 2, page 2.
        var pages = model.PageDots.Select(dot => dot.Page).ToList();
        var at = pages.IndexOf(model.Page) + _flipStep;
        // Past the first or last dot nothing happens, though the timer keeps ticking while the
        // card is held there.
        if (at < 0 || at >= pages.Count)
            return;
        model.ShowPageCommand.Execute(pages[at]);
        // Showing a page rebuilds Thumbnails, so the dragged card is found again by Id when its
        // own page is back in view.
        if (model.Thumbnails.FirstOrDefault(other => other.Id == card.Id) is { } back)
        {
            _dragged = back;
            back.IsDragged = true;
        }
    }

    /// <summary>
    /// Safe to run more than once; release and capture loss can both reach it for the same drag.
    /// </summary>
    private void EndDrag()
    {
        if (_dragged is { } card)
            card.IsDragged = false;
        _dragged = null;
        _flipTimer?.Stop();
        _flipStep = 0;
        if (Model is not { } model)
            return;
        foreach (var other in model.Thumbnails)
            other.ShiftY = 0;
        model.IsDragging = false;
    }

    /// <summary>A card dragged out of the stack carries the sticker to whatever takes the drop;
    /// a small ghost of it follows the pointer meanwhile.</summary>
    private async Task ShareAsync(PointerPressedEventArgs trigger, StickerThumbnailViewModel card)
    {
        // Without Sharing the drag is dropped, and since _pressed was already cleared the release
        // will not open the sticker either.
        if (Sharing is not { } sharing)
            return;
        // Set before the first await so the SlideOut timer and the drop handlers see the share
        // while its data is still being built.
        _sharing = true;
        ShareGhostWindow? ghost = null;
        try
        {
            // With no data nothing is dragged; the finally block still clears _sharing and hides a
            // slid-out window.
            if (await sharing.BuildAsync(this, card.Id) is not { } data)
                return;
            if (Pointer is { } pointer)
            {
                ghost = new ShareGhostWindow(card, pointer) { Chrome = Chrome };
                ghost.Begin();
            }
            // Completes when the drag ends, whether or not anything took the drop.
            await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy);
        }
        finally
        {
            ghost?.End();
            _sharing = false;
            // Slid out during the drag, the window is hidden now that the drag is over.
            if (!_shown)
                Hide();
        }
    }

    /// <summary>The card under a drop, or null over empty space.</summary>
    private static StickerThumbnailViewModel? CardUnder(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("card"))?.DataContext as StickerThumbnailViewModel;

    /// <summary>
    /// Only file drags from outside are accepted; anything else shows no drop effect.
    /// </summary>
    private void OnFilesOver(object? sender, DragEventArgs e)
    {
        // The stack's own share drag passing over it is no drop.
        if (_sharing || Model is not { } model || !e.DataTransfer.Contains(DataFormat.File))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        model.IsDropping = true;
        // With no card under the pointer the plus slot becomes the target, and its "droptarget"
        // class slides it in.
        model.IsPlusDropTarget = CardUnder(e.Source) is null;
        e.DragEffects = DragDropEffects.Copy;
    }

    private void OnFilesLeft(object? sender, DragEventArgs e)
    {
        if (Model is not { } model)
            return;
        model.IsDropping = false;
        model.IsPlusDropTarget = false;
    }

    /// <summary>
    /// Clears the drop highlight before the drop is handed on, even when the view model has no
    /// DropFiles handler.
    /// </summary>
    private async void OnFilesDropped(object? sender, DragEventArgs e)
    {
        if (_sharing || Model is not { } model)
            return;
        model.IsDropping = false;
        model.IsPlusDropTarget = false;
        if (model.DropFiles is not { } drop || e.DataTransfer.TryGetFiles() is not { } files)
            return;
        // Passes the Id of the card under the drop, or null over the plus slot or empty space,
        // with a new request from the model.
        await drop(CardUnder(e.Source)?.Id, model.NewRequest(), files);
    }

    // Text goes through the app's translation extension so it follows runtime language changes.
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// Sets up a fixed-width, non-resizable window that is not activated on show, then builds the
    /// element tree top to bottom: the cards, a hint shown when the filter matches nothing, the
    /// plus slot that swaps to an undo banner after a delete, the page dots, the filter and graph
    /// buttons and the settings button. Elements are bound to view model properties by name, and
    /// text goes through Tr. Names are registered in one NameScope, which is completed at the end.
    /// </summary>
    private void InitializeComponent()
    {
        Width = EdgeLayout.StackWidth;
        CanResize = false;
        ShowActivated = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        this.Bind(FontFamilyProperty, this.GetResourceObservable("AppFontFamily"));

        AddStyles();

        var nameScope = new NameScope();

        Stack = new StackPanel
        {
            Name = "Stack",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 8),
        };
        nameScope.Register("Stack", Stack);
        Content = Stack;

        // Cards
        Cards = new ItemsControl { Name = "Cards" };
        nameScope.Register("Cards", Cards);
        Cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Thumbnails"));
        Cards.ClipToBounds = false;
        Cards.ItemTemplate = new FuncDataTemplate<StickerThumbnailViewModel>((_, _) => BuildStickerCard(null!));
        Stack.Children.Add(Cards);

        // "Nothing matches the filter" hint
        var noMatchText = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF8A8A8E),
            TextWrapping = TextWrapping.Wrap,
        };
        noMatchText.Bind(TextBlock.TextProperty, Tr("NothingMatchesFilter"));
        var noMatch = new Border
        {
            Width = 200,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(10, 0, 0, 10),
            Background = new ImmutableSolidColorBrush(0xFFF4F4F6),
            Child = noMatchText,
        };
        noMatch.Bind(IsVisibleProperty, new Binding("ShowNoMatch"));
        Stack.Children.Add(noMatch);

        // Plus slot: the new-sticker button, or the undo banner after a delete
        PlusSlot = new Panel
        {
            Name = "PlusSlot",
            Margin = new Thickness(0, 10, 0, 0),
        };
        nameScope.Register("PlusSlot", PlusSlot);

        var newStickerLabel = new TextBlock
        {
            Classes = { "reveal" },
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF8A8A8E),
            VerticalAlignment = VerticalAlignment.Center,
        };
        newStickerLabel.Bind(TextBlock.TextProperty, Tr("NewSticker"));
        var plus = new Border
        {
            Classes = { "plus" },
            Width = 200,
            Height = 68,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = new ImmutableSolidColorBrush(0xFFF4F4F6),
            BorderBrush = new ImmutableSolidColorBrush(0xFFD6D6DB),
            BorderThickness = new Thickness(1.5),
            BoxShadow = BoxShadows.Parse("-3 3 10 0 #26000000"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 10, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "+",
                        FontSize = 18,
                        Foreground = new ImmutableSolidColorBrush(0xFF8A8A8E),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    newStickerLabel,
                },
            },
        };
        plus.BindClass("droptarget", new Binding("IsPlusDropTarget"), null!);
        var plusButton = new Button
        {
            Classes = { "flat" },
            ClipToBounds = false,
            Content = plus,
        };
        plusButton.Bind(IsVisibleProperty, new Binding("!ShowUndo"));
        plusButton.Bind(Button.CommandProperty, new Binding("NewStickerCommand"));
        PlusSlot.Children.Add(plusButton);

        var deletedText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new ImmutableSolidColorBrush(0xFFF2F2F4),
        };
        deletedText.Bind(TextBlock.TextProperty, Tr("StickerDeleted"));
        var undoText = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF9EC9F5),
        };
        undoText.Bind(TextBlock.TextProperty, Tr("Undo"));
        var undoButton = new Button
        {
            Classes = { "flat" },
            Content = undoText,
        };
        Grid.SetColumn(undoButton, 1);
        undoButton.Bind(Button.CommandProperty, new Binding("UndoDeleteCommand"));
        var undoBanner = new Border
        {
            Width = 200,
            Height = 68,
            Padding = new Thickness(14, 8),
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = new ImmutableSolidColorBrush(0xFF2C2C2E),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { deletedText, undoButton },
            },
        };
        undoBanner.Bind(IsVisibleProperty, new Binding("ShowUndo"));
        PlusSlot.Children.Add(undoBanner);
        Stack.Children.Add(PlusSlot);

        // Page dots
        PageDots = new ItemsControl { Name = "PageDots" };
        nameScope.Register("PageDots", PageDots);
        PageDots.BindClass("dragging", new Binding("IsDragging"), null!);
        PageDots.Bind(ItemsControl.ItemsSourceProperty, new Binding("PageDots"));
        PageDots.HorizontalAlignment = HorizontalAlignment.Right;
        PageDots.Margin = new Thickness(0, 10, 18, 0);
        PageDots.ItemsPanel = new FuncTemplate<Panel?>(BuildPageDotsPanel);
        PageDots.ItemTemplate = new FuncDataTemplate<PageDotViewModel>((_, _) => BuildPageDotTemplate());
        Stack.Children.Add(PageDots);

        // Filter and calendar buttons
        var tagsTitle = new TextBlock { Classes = { "section" } };
        tagsTitle.Bind(TextBlock.TextProperty, Tr("SectionTags"));
        var noTags = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFB0B0B6),
            Margin = new Thickness(4, 0, 0, 0),
        };
        noTags.Bind(TextBlock.TextProperty, Tr("NoTagsYet"));
        noTags.Bind(IsVisibleProperty, new Binding("!Tags.Count"));
        var tags = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TagChoiceViewModel>((_, _) => BuildTagTemplate()),
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        var colorTitle = new TextBlock
        {
            Classes = { "section" },
            Margin = new Thickness(0, 12, 0, 6),
        };
        colorTitle.Bind(TextBlock.TextProperty, Tr("SectionColor"));
        var colors = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildColorPanel),
            ItemTemplate = new FuncDataTemplate<ColorFilterViewModel>((_, _) => BuildColorTemplate()),
        };
        colors.Bind(ItemsControl.ItemsSourceProperty, new Binding("Colors"));
        var resetButton = new Button
        {
            Classes = { "pill" },
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        resetButton.Bind(ContentControl.ContentProperty, Tr("ResetFilter"));
        resetButton.Bind(IsVisibleProperty, new Binding("IsFilterActive"));
        resetButton.Bind(Button.CommandProperty, new Binding("ResetFilterCommand"));

        var filterMenu = new Flyout
        {
            Placement = PlacementMode.Left,
            HorizontalOffset = 4,
            VerticalOffset = 5,
            ShowMode = FlyoutShowMode.Standard,
            Content = new Border
            {
                Classes = { "sheet" },
                Child = new StackPanel
                {
                    Width = 220,
                    Children = { tagsTitle, noTags, tags, colorTitle, colors, resetButton },
                },
            },
        };
        filterMenu.Opened += OnMenuOpened;
        filterMenu.Closed += OnMenuClosed;

        var filterIcon = new ShapePath
        {
            Height = 14,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M10,18h4v-2h-4V18z M3,6v2h18V6H3z M6,13h12v-2H6V13z"),
        };
        filterIcon.Bind(ShapePath.FillProperty, new Binding("FilterIconBrush"));
        var filterButton = new Button
        {
            Classes = { "tool" },
            Flyout = filterMenu,
            Content = filterIcon,
        };
        filterButton.Bind(ToolTip.TipProperty, Tr("FilterTip"));

        var graphButton = new Button
        {
            Classes = { "tool" },
            Content = new ShapePath
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Fill,
                Fill = new ImmutableSolidColorBrush(0xFF8A8A8E),
                Data = Geometry.Parse("M17,12h-5v5h5V12z M16,1v2H8V1H6v2H5C3.89,3,3.01,3.9,3.01,5L3,19c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-1V1H16z M19,19H5V8h14V19z"),
            },
        };
        graphButton.Bind(ToolTip.TipProperty, Tr("MenuGraph"));
        graphButton.Bind(Button.CommandProperty, new Binding("OpenGraphCommand"));

        Stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 26, 0),
            Children = { filterButton, graphButton },
        });

        // Settings button
        var settingsButton = new Button
        {
            Classes = { "tool" },
            Content = new ShapePath
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Fill,
                Fill = new ImmutableSolidColorBrush(0xFF8A8A8E),
                Data = Geometry.Parse("M19.14,12.94a7.07,7.07 0 0 0 0.06-0.94 7.07,7.07 0 0 0-0.06-0.94l2.03-1.58a0.49,0.49 0 0 0 0.12-0.61l-1.92-3.32a0.49,0.49 0 0 0-0.59-0.22l-2.39,0.96a7.03,7.03 0 0 0-1.62-0.94l-0.36-2.54A0.48,0.48 0 0 0 13.9,2h-3.8a0.48,0.48 0 0 0-0.47,0.41L9.27,4.95a7.03,7.03 0 0 0-1.62,0.94L5.26,4.93a0.49,0.49 0 0 0-0.59,0.22L2.75,8.47a0.49,0.49 0 0 0,0.12,0.61l2.03,1.58a7.07,7.07 0 0 0 0,1.88l-2.03,1.58a0.49,0.49 0 0 0-0.12,0.61l1.92,3.32c0.12,0.22,0.37,0.29,0.59,0.22l2.39-0.96c0.5,0.38,1.03,0.7,1.62,0.94l0.36,2.54c0.03,0.24,0.24,0.41,0.47,0.41h3.8c0.24,0,0.44-0.17,0.47-0.41l0.36-2.54c0.59-0.24,1.13-0.56,1.62-0.94l2.39,0.96c0.22,0.08,0.47,0,0.59-0.22l1.92-3.32a0.49,0.49 0 0 0-0.12-0.61L19.14,12.94zM12,15.6A3.6,3.6 0 0 1 8.4,12 3.6,3.6 0 0 1 12,8.4 3.6,3.6 0 0 1 15.6,12 3.6,3.6 0 0 1 12,15.6z"),
            },
        };
        settingsButton.Bind(ToolTip.TipProperty, Tr("SettingsTitle"));
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));

        Stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 26, 0),
            Children = { settingsButton },
        });

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles are added in this order on purpose; where two matching styles set the same property,
    /// the one added later wins.
    /// </summary>
    private void AddStyles()
    {
        // The stack slides in from the right once the window is shown.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Stack"))
        {
            Setters =
            {
                new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(284px)")),
                new Setter(TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // Without "shown" the stack sits 284 px to the right and eases in over 200
                        // ms once the class is added.
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseOut(),
                    },
                }),
            },
        });
        // Sets the offset to 0, which the transition above animates towards.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Stack").Class(ShownClass))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(0)")) },
        });

        // Cards and the plus card
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card"),
            x.OfType<Border>().Class("plus")))
        {
            // Shared by cards and the plus card: transform changes ease over 160 ms.
            Setters =
            {
                new Setter(TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // This animates card moves between the Resting and Hovered
                        // bindings and the plus card's slide. Dragged cards turn it off.
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                        Easing = new CubicEaseOut(),
                    },
                }),
            },
        });
        // At rest each card takes the transform its view model gives in Resting.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters = { new Setter(RenderTransformProperty, new Binding("Resting")) },
        });
        // This style is added after the plain "card" style, so for active or dragged cards
        // Hovered wins over Resting. Moving this style above the plain one would stop
        // cards from lifting.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card").Class("active"),
            x.OfType<Border>().Class("card").Class("dragged")))
        {
            // Active and dragged cards take Hovered instead, which includes ShiftY changes during
            // a drag.
            Setters = { new Setter(RenderTransformProperty, new Binding("Hovered")) },
        });
        // Raises a hovered card above its neighbours so its lifted shape is not covered.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("active"))
        {
            Setters = { new Setter(ZIndexProperty, 10) },
        });
        // A fired card is invisible and lets the pointer pass through to what lies under it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("fired"))
        {
            Setters =
            {
                new Setter(OpacityProperty, 0d),
                new Setter(IsHitTestVisibleProperty, false),
            },
        });
        // The dragged card sits above an active one, and an empty transition list makes its
        // transform follow the pointer without easing.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("dragged"))
        {
            Setters =
            {
                new Setter(ZIndexProperty, 20),
                new Setter(TransitionsProperty, new Transitions()),
            },
        });
        // The plus card rests mostly off to the right and slightly tilted; hover or a file drag
        // brings it fully in.
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus"))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(140px) rotate(2deg)")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus").Class(":pointerover"))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(0) rotate(0deg)")) },
        });

        // Labels that fade in on the active, dragged or hovered card
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card").Descendant().Is<Control>().Class("reveal"),
            x.OfType<Border>().Class("plus").Descendant().Is<Control>().Class("reveal")))
        {
            // Labels, handles and buttons marked "reveal" are hidden by default and fade over 160
            // ms.
            Setters =
            {
                new Setter(OpacityProperty, 0d),
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                    },
                }),
            },
        });
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card").Class("active").Descendant().Is<Control>().Class("reveal"),
            x.OfType<Border>().Class("card").Class("dragged").Descendant().Is<Control>().Class("reveal")))
        {
            // They show on the active or dragged card, so at rest a card shows only its
            // background.
            Setters = { new Setter(OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus").Class(":pointerover").Descendant().Is<Control>().Class("reveal"))
        {
            Setters = { new Setter(OpacityProperty, 1d) },
        });
        // A file drag over the plus slot brings it in and shows its label, just as hover does.
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus").Class("droptarget"))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(0) rotate(0deg)")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus").Class("droptarget").Descendant().Is<Control>().Class("reveal"))
        {
            Setters = { new Setter(OpacityProperty, 1d) },
        });

        // Buttons
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Button.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });
        // Keeps a flat button's background transparent on hover, where the template's presenter
        // would otherwise paint one.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
        // Tool buttons are 28 px round icon buttons; the hover style below tints them.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Button.WidthProperty, 28d),
                new Setter(Button.HeightProperty, 28d),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x1A000000)) },
        });
        // Dot buttons ease their scale over 140 ms, so entering and leaving a handle drag
        // animates.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dot"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(4, 6)),
                new Setter(TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(140),
                    },
                }),
            },
        });
        // During a handle drag the dots grow and get more padding, which gives a dragged card a
        // larger area to drop on.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("dragging").Descendant().OfType<Button>().Class("dot"))
        {
            Setters =
            {
                new Setter(Button.PaddingProperty, new Thickness(8, 12)),
                new Setter(RenderTransformProperty, TransformOperations.Parse("scale(1.35)")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("dot").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
        // Swatches have no chrome and a small gap to their right and bottom so they wrap into a
        // grid.
        Styles.Add(new Style(x => x.OfType<Button>().Class("swatch"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Button.MarginProperty, new Thickness(0, 0, 4, 4)),
            },
        });
        // The pip's width eases when the current page changes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pip"))
        {
            Setters =
            {
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = WidthProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                    },
                }),
            },
        });
    }

    /// <summary>
    /// Builds one card per thumbnail in three columns: the handle, the title and tags, and the
    /// delete button. The card gets its own NameScope, so every card can register "Handle". Its
    /// classes follow IsDragged, IsActive and IsFired, and the styles above turn those into
    /// transforms, z-order and visibility. The services argument only feeds the Delete tooltip.
    /// </summary>
    private Border BuildStickerCard(IServiceProvider services)
    {
        var nameScope = new NameScope();

        var card = new Border
        {
            Width = StickerThumbnailViewModel.CardWidth,
            Height = StickerThumbnailViewModel.CardHeight,
            HorizontalAlignment = HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BoxShadow = BoxShadows.Parse("-3 3 10 0 #33000000"),
        };
        NameScope.SetNameScope(card, nameScope);
        card.Classes.Add("card");
        card.BindClass("dragged", new Binding("IsDragged"), null);
        card.BindClass("active", new Binding("IsActive"), null);
        card.BindClass("fired", new Binding("IsFired"), null);
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        // Margin comes from the stack view model, not from the card's own.
        card.Bind(MarginProperty, FromStack("CardMargin"));
        // Added without handledEventsToo, so presses that the handle or the delete button have
        // already handled do not reach OnCardPressed.
        card.AddHandler(PointerPressedEvent, OnCardPressed);
        card.AddHandler(ContextRequestedEvent, OnCardContextRequested);
        card.PointerEntered += OnCardEntered;
        card.PointerExited += OnCardExited;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(22, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
            },
        };
        card.Child = layout;

        // Drag handle with three horizontal bars.
        var handle = new Border
        {
            Name = "Handle",
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };
        Grid.SetColumn(handle, 0);
        handle.Classes.Add("reveal");
        nameScope.Register("Handle", handle);
        // Starts a reorder drag; see OnHandlePressed.
        handle.AddHandler(PointerPressedEvent, OnHandlePressed);

        var bars = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        bars.Children.Add(CreateHandleBar());
        bars.Children.Add(CreateHandleBar());
        bars.Children.Add(CreateHandleBar());
        handle.Child = bars;
        layout.Children.Add(handle);

        // Note content.
        var content = new StackPanel
        {
            Margin = new Thickness(6, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(content, 1);
        // The title and tags fade in only when the card is active or dragged.
        content.Classes.Add("reveal");

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
        };

        var icons = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 3, 0),
        };
        // Shown only when the sticker has a reminder; the next icon only when it has attachments.
        icons.Children.Add(CreateIcon(
            "ReminderTip",
            "HasReminder",
            10,
            "M12,22c1.1,0,2-0.9,2-2h-4C10,21.1,10.9,22,12,22z M18,16v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-0.83-0.67-1.5-1.5-1.5S10.5,3.17,10.5,4v0.68C7.63,5.36,6,7.92,6,11v5l-2,2v1h16v-1L18,16z"));
        icons.Children.Add(CreateIcon(
            "AttachmentTip",
            "HasAttachments",
            11,
            "M16.5,6v11.5c0,2.21-1.79,4-4,4s-4-1.79-4-4V5c0-1.38,1.12-2.5,2.5-2.5s2.5,1.12,2.5,2.5v10.5c0,0.55-0.45,1-1,1s-1-0.45-1-1V6H10v9.5c0,1.38,1.12,2.5,2.5,2.5s2.5-1.12,2.5-2.5V5c0-2.21-1.79-4-4-4S7,2.79,7,5v12.5c0,3.04,2.46,5.5,5.5,5.5s5.5-2.46,5.5-5.5V6H16.5z"));
        titleRow.Children.Add(icons);

        var text = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
        // The number of title lines comes from the view model; longer text is cut with an
        // ellipsis.
        text.Bind(TextBlock.MaxLinesProperty, new Binding("TitleLines"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        titleRow.Children.Add(text);
        content.Children.Add(titleRow);

        var subtitle = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11,
            Opacity = 0.6,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("TagsLine"));
        // The tags line is hidden when the sticker has no tags.
        subtitle.Bind(IsVisibleProperty, new Binding("HasTags"));
        subtitle.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        content.Children.Add(subtitle);
        layout.Children.Add(content);

        // Delete button.
        var deleteButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("tool");
        deleteButton.Classes.Add("reveal");
        deleteButton.Bind(ToolTip.TipProperty, new TrExtension("Delete").ProvideValue(services));
        // The command comes from the stack view model and the sticker's Id is its parameter.
        deleteButton.Bind(Button.CommandProperty, FromStack("DeleteCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding("Id"));

        var deleteIcon = new ShapePath
        {
            Height = 18,
            Stretch = Stretch.Uniform,
            Opacity = 0.65,
            Data = Geometry.Parse("M6,19a2,2 0 0 0 2,2h8a2,2 0 0 0 2-2V7H6v12zM19,4h-3.5l-1-1h-5l-1,1H5v2h14V4z"),
        };
        deleteIcon.Bind(Shape.FillProperty, new Binding("Ink"));
        deleteButton.Content = deleteIcon;
        layout.Children.Add(deleteButton);

        return card;
    }

    /// <summary>
    /// Binds to a property of the nearest ItemsControl's DataContext, which for a card is Cards and
    /// the stack view model: FromStack("DeleteCommand") reads DataContext.DeleteCommand on Cards.
    /// </summary>
    private static Binding FromStack(string property)
    {
        return new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
    }

    /// <summary>
    /// One of the handle's three short bars, coloured with the card's Ink.
    /// </summary>
    private static Rectangle CreateHandleBar()
    {
        var bar = new Rectangle
        {
            Width = 10,
            Height = 1.5,
            Margin = new Thickness(0, 2, 0, 2),
            Opacity = 0.45,
        };
        bar.Bind(Shape.FillProperty, new Binding("Ink"));
        return bar;
    }

    /// <summary>
    /// An icon is shown only while its visibleProperty is true, and its tooltip text is bound from
    /// toolTipProperty. The background brush lets the whole 14 by 14 box, not just the path, take
    /// the pointer for the tooltip.
    /// </summary>
    private static Border CreateIcon(string toolTipProperty, string visibleProperty, double height, string geometry)
    {
        var icon = new Border
        {
            Width = 14,
            Height = 14,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        icon.Bind(ToolTip.TipProperty, new Binding(toolTipProperty));
        icon.Bind(IsVisibleProperty, new Binding(visibleProperty));

        var path = new ShapePath
        {
            Height = height,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            Data = Geometry.Parse(geometry),
        };
        path.Bind(Shape.FillProperty, new Binding("Ink"));
        icon.Child = path;
        return icon;
    }
}
