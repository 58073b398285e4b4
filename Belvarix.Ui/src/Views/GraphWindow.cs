/*
 * Shows a timeline graph of entries by day or by week, with its whole visual tree built in code,
 * and animates a clicked stack of entries opening into a grid of cards. InitializeComponent builds
 * the styles, caption bar, toolbar, day strip, summary tiles, scrolling timeline and an overlay,
 * and binds each part by name to properties and commands of the GraphWindowViewModel used as
 * DataContext. OnStackClicked measures the clicked stack, asks ExpandLayout.Cells for a cell per
 * member, and uses staggered timers to move each card from a tucked position at the stack centre
 * to its cell. Collapse reverses that and calls EndExpand after the transitions finish. _stackRect
 * and _collapsing are shared between expand, collapse and any timer still pending, while the view
 * model asks for closing and scrolling through events that are hooked on DataContext change and
 * released on close.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belvarix.Core.Services;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Theme;
using Belvarix.Ui.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
    public GraphWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Window;
        // Root exists only after InitializeComponent registers it in the name scope, so this
        // lookup must follow that call; the same border is handed to SpringPop.Play in OnOpened.
        SpringPop.Arm(this.FindControl<Border>("Root")!);
        // Refresh runs on every activation of the window, not only the first, so switching back to
        // the window asks the view model to refresh again.
        Activated += (_, _) => (DataContext as GraphWindowViewModel)?.Refresh();
    }

    /// <summary>
    /// Optional; when null, OnOpened skips applying the dialog profile.
    /// </summary>
    public IWindowChrome? Chrome { get; set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is GraphWindowViewModel vm)
        {
            // The method group Close is removed again in OnClosed; delegates made from the same
            // target and method compare equal, so the -= there matches this +=.
            vm.CloseRequested += Close;
            vm.ScrollRequested += OnScrollRequested;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Dialog);
        SpringPop.Play(this.FindControl<Border>("Root")!);
        // Queued at Loaded priority so the initial scroll request runs once pending layout has
        // been processed and the timeline has an extent to scroll within.
        Dispatcher.UIThread.Post(() => (DataContext as GraphWindowViewModel)?.RequestScroll(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Turns a minute into a vertical offset through TimelinePanel.YOf and leaves 30 pixels of
    /// context above it; for example, if YOf returns 480 the offset becomes (0, 450). The lookup
    /// returns null before the scroll viewer is registered, and nothing happens then.
    /// </summary>
    private void OnScrollRequested(double minute)
    {
        Dispatcher.UIThread.Post(() =>
        {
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
            // Detach runs only after both handlers are removed, so the view model cannot raise
            // back into this closing window through them.
            vm.Detach();
        }
        base.OnClosed(e);
    }

    private void OnCaptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press whose source is a Button is left to that button rather than starting a window
        // drag.
        if (e.Source is Button) return;
        // Only the left button drags. The window has no system decorations, so this caption drag
        // is how it gets moved.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        BeginMoveDrag(e);
    }

    /// <summary>
    /// The clicked stack's rectangle in overlay coordinates: Root coordinates shifted up by
    /// OverlayTop, because the expander overlay starts OverlayTop below Root's top.
    /// </summary>
    private Rect _stackRect;
    /// <summary>
    /// True from the start of Collapse until its final timer fires; expand timers still pending
    /// check it so they do not reopen cards that are closing.
    /// </summary>
    private bool _collapsing;

    /// <summary>
    /// Matches the fixed size given to each card in BuildCard, so the cells from ExpandLayout line
    /// up with the cards drawn there.
    /// </summary>
    private const double ExpandedCardWidth = 132;
    private const double ExpandedCardHeight = 116;
    private const double ExpandedGap = 12;
    /// <summary>
    /// Equal to the caption height and to the expander's top margin, which is why stack and layout
    /// coordinates are shifted by it.
    /// </summary>
    private const double OverlayTop = 40;
    /// <summary>
    /// The point every card tucks into when opening starts and when collapsing.
    /// </summary>
    private Point StackCenter => _stackRect.Center;

    private void OnStackClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GraphEntryViewModel stack } stackButton
            || DataContext is not GraphWindowViewModel model)
            return;
        if (this.FindControl<Border>("Root") is not { } content) return;

        // TranslatePoint yields null when the button and Root share no visual tree, and the click
        // is then dropped.
        if (stackButton.TranslatePoint(default, content) is not { } leftTop) return;
        // The stack button has a margin of 6 on its right and bottom inside the stack, so adding 6
        // restores the full face including the peeking under cards. Example: a button at (100,
        // 200) in Root with bounds 120×50 gives the rect (100, 160, 126, 56), centred at (163,
        // 188).
        _stackRect = new Rect(leftTop.X, leftTop.Y - OverlayTop,
            stackButton.Bounds.Width + 6, stackButton.Bounds.Height + 6);
        _collapsing = false;

        // Places StackCopy, whose content is bound to ExpandedStack, exactly over the original
        // stack so the overlay shows the stack face in place.
        if (this.FindControl<ContentControl>("StackCopy") is { } bubble)
        {
            Canvas.SetLeft(bubble, _stackRect.X);
            Canvas.SetTop(bubble, _stackRect.Y);
            bubble.Width = _stackRect.Width;
            bubble.Height = _stackRect.Height;
        }

        // Cells are computed inside Root's width and its height minus the caption, one per member;
        // the loop below indexes the result by member, so it must hold at least Members.Count
        // cells.
        var cells = ExpandLayout.Cells(_stackRect.X, _stackRect.Y, _stackRect.Width,
            _stackRect.Height, content.Bounds.Width, content.Bounds.Height - OverlayTop,
            stack.Members.Count, ExpandedCardWidth, ExpandedCardHeight, ExpandedGap);

        // The expanded state on the model is entered before any card gets a position or transform.
        model.BeginExpand(stack);
        // The pale layer's opacity rises after 30 ms and then fades in over its 400 ms transition;
        // reading _collapsing at fire time keeps it at 0 if Collapse began within those 30 ms.
        DispatcherTimer.RunOnce(() => model.LayerOpacity = _collapsing ? 0 : 1,
            TimeSpan.FromMilliseconds(30));

        for (int i = 0; i < stack.Members.Count; i++)
        {
            var card = stack.Members[i];
            card.ExpandLeft = cells[i].X;
            card.ExpandTop = cells[i].Y;
            // Each card starts invisible and offset from its cell centre to the stack centre.
            // Example: a cell at (20, 10) has centre (86, 68), so with the stack centre at (163,
            // 188) it gets Tucked(77, 120).
            card.Alpha = 0;
            card.Slide = card.Tucked(StackCenter.X - (cells[i].X + ExpandedCardWidth / 2),
                                     StackCenter.Y - (cells[i].Y + ExpandedCardHeight / 2));
            // The stagger grows by 25 ms per card and is capped: card 0 waits 20 ms, card 3 waits
            // 95 ms, and every card from index 8 on waits 220 ms.
            var delay = TimeSpan.FromMilliseconds(20 + Math.Min(i * 25, 200));
            DispatcherTimer.RunOnce(() =>
            {
                // Once the card is switched to Alpha 1 and Rest, the 280 ms fade and 420 ms fly
                // transitions carry it out of the stack.
                if (_collapsing) return;
                card.Alpha = 1;
                card.Slide = card.Rest;
            }, delay);
        }
    }

    private void OnExpanderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the overlay that land on or inside a Button, such as a card, are ignored. Any
        // other press, including one on the transparent background (which makes the whole overlay
        // hit-testable), collapses the stack.
        var hit = e.Source as Visual;
        if (hit is not null && hit.GetSelfAndVisualAncestors().OfType<Button>().Any())
            return;
        Collapse();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape is marked handled only while a stack is expanded; otherwise it passes on
        // untouched.
        if (e.Key != Key.Escape) return;
        if (DataContext is GraphWindowViewModel { IsExpanded: true })
        {
            e.Handled = true;
            Collapse();
        }
    }

    private void Collapse()
    {
        // A second call while collapsing, or a call with nothing expanded, does nothing.
        if (_collapsing || DataContext is not GraphWindowViewModel { IsExpanded: true } model
            || model.ExpandedStack is not { } stack) return;
        _collapsing = true;
        model.LayerOpacity = 0;
        foreach (var card in stack.Members)
        {
            card.Alpha = 0;
            // Cards return to the tucked offset computed from the cell positions stored when
            // opening, mirroring the expansion.
            card.Slide = card.Tucked(StackCenter.X - (card.ExpandLeft + ExpandedCardWidth / 2),
                                     StackCenter.Y - (card.ExpandTop + ExpandedCardHeight / 2));
        }
        // 460 ms outlasts both the 420 ms fly and the 280 ms fade, so EndExpand runs after the
        // cards have reached the stack.
        DispatcherTimer.RunOnce(() =>
        {
            model.EndExpand();
            // Clearing the flag lets the next expansion and collapse proceed; each card is then
            // put back to full alpha at rest.
            _collapsing = false;
            foreach (var card in stack.Members)
            {
                card.Alpha = 1;
                card.Slide = card.Rest;
            }
        }, TimeSpan.FromMilliseconds(460));
    }

    private static readonly IBrush Ink = Brush.Parse("#FF2C2C2E");
    private static readonly IBrush Muted = Brush.Parse("#FF8A8A8E");

    /// <summary>
    /// Produces a localization binding for a key from TrExtension, passing no service provider.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// Builds the window without markup: it registers Root, TimelineScroll, Expander, Pale,
    /// ExpanderCanvas and StackCopy in a name scope that is attached and completed last, so
    /// FindControl calls work after construction. The StackFace template is stored in Resources
    /// before any item is generated, because BuildStackItem looks it up by key. Styles place
    /// expanded card containers on the canvas from ExpandLeft and ExpandTop, and give the fade and
    /// fly classes their 280 ms and 420 ms transitions. The expander overlay sits last in the
    /// layered grid, so it draws above the body.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        this.Bind(TitleProperty, Tr("MenuGraph"));
        Width = 760;
        Height = 660;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        this.Bind(FontFamilyProperty, this.GetResourceObservable("AppFontFamily"));

        Resources["StackFace"] = BuildStackFace();

        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("expanded").Child().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Canvas.LeftProperty, new ReflectionBinding("ExpandLeft")),
                new Setter(Canvas.TopProperty, new ReflectionBinding("ExpandTop")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Panel>().Class("fade"))
        {
            Setters =
            {
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(280),
                        Easing = new QuarticEaseOut(),
                    },
                }),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("fly"))
        {
            Setters =
            {
                new Setter(TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(420),
                        Easing = new QuarticEaseOut(),
                    },
                }),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#14000000")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#10000000")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("dayChip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4, 0, 4)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("dayChip").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("AppHover")),
            },
        });

        var root = new Border
        {
            Name = "Root",
            Margin = new Thickness(16, 12, 16, 24),
            CornerRadius = new CornerRadius(16),
            Background = Brush.Parse("#FFFBFBFC"),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 8 26 0 #33000000"),
        };
        names.Register("Root", root);
        Content = root;

        var layers = new Grid();
        root.Child = layers;

        var body = new DockPanel();
        layers.Children.Add(body);

        // Caption bar
        var caption = new Grid
        {
            Height = OverlayTop,
            Background = Brushes.Transparent,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        DockPanel.SetDock(caption, Dock.Top);
        caption.PointerPressed += OnCaptionPressed;

        var captionTitle = new TextBlock
        {
            Margin = new Thickness(18, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ink,
        };
        captionTitle.Bind(TextBlock.TextProperty, Tr("MenuGraph"));
        caption.Children.Add(captionTitle);

        var closeButton = new Button
        {
            Margin = new Thickness(0, 0, 10, 0),
            Content = new Path
            {
                Height = 11,
                Stretch = Stretch.Uniform,
                Fill = Muted,
                Data = Geometry.Parse("M19,6.41L17.59,5 12,10.59 6.41,5 5,6.41 10.59,12 5,17.59 6.41,19 12,13.41 17.59,19 19,17.59 13.41,12z"),
            },
        };
        Grid.SetColumn(closeButton, 1);
        closeButton.Classes.Add("icon");
        closeButton.Bind(Button.CommandProperty, new ReflectionBinding("CloseCommand"));
        caption.Children.Add(closeButton);

        body.Children.Add(caption);

        // Toolbar
        var toolbar = new Grid
        {
            Margin = new Thickness(18, 2, 18, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        toolbar.Bind(IsVisibleProperty, new ReflectionBinding("HasEntries"));

        var modes = new StackPanel { Orientation = Orientation.Horizontal };

        var dayButton = new Button { Margin = new Thickness(0, 0, 8, 0) };
        dayButton.Classes.Add("pill");
        dayButton.BindClass("on", new ReflectionBinding("IsDayView"), null!);
        dayButton.Bind(ContentControl.ContentProperty, Tr("GraphDay"));
        dayButton.Bind(Button.CommandProperty, new ReflectionBinding("ShowDayCommand"));
        modes.Children.Add(dayButton);

        var weekButton = new Button();
        weekButton.Classes.Add("pill");
        weekButton.BindClass("on", new ReflectionBinding("IsWeekView"), null!);
        weekButton.Bind(ContentControl.ContentProperty, Tr("GraphWeek"));
        weekButton.Bind(Button.CommandProperty, new ReflectionBinding("ShowWeekCommand"));
        modes.Children.Add(weekButton);

        toolbar.Children.Add(modes);

        var paging = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 0, 0, 0),
        };
        Grid.SetColumn(paging, 1);

        var previousButton = new Button
        {
            Content = new Path
            {
                Height = 12,
                Stretch = Stretch.Uniform,
                Fill = Ink,
                Data = Geometry.Parse("M15.41,7.41L14,6l-6,6 6,6 1.41-1.41L10.83,12z"),
            },
        };
        previousButton.Classes.Add("icon");
        previousButton.Bind(Button.CommandProperty, new ReflectionBinding("PreviousCommand"));
        previousButton.Bind(IsEnabledProperty, new ReflectionBinding("CanGoBack"));
        paging.Children.Add(previousButton);

        var nextButton = new Button
        {
            Content = new Path
            {
                Height = 12,
                Stretch = Stretch.Uniform,
                Fill = Ink,
                Data = Geometry.Parse("M10,6L8.59,7.41 13.17,12l-4.58,4.59L10,18l6-6z"),
            },
        };
        nextButton.Classes.Add("icon");
        nextButton.Bind(Button.CommandProperty, new ReflectionBinding("NextCommand"));
        paging.Children.Add(nextButton);

        var todayButton = new Button { Margin = new Thickness(6, 0, 0, 0) };
        todayButton.Classes.Add("pill");
        todayButton.Bind(IsEnabledProperty, new ReflectionBinding("!IsToday"));
        todayButton.Bind(ContentControl.ContentProperty, Tr("NewReminderDateToday"));
        todayButton.Bind(Button.CommandProperty, new ReflectionBinding("TodayCommand"));
        paging.Children.Add(todayButton);

        toolbar.Children.Add(paging);

        var rangeLabel = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Foreground = Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(rangeLabel, 2);
        rangeLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("RangeLabel"));
        toolbar.Children.Add(rangeLabel);

        body.Children.Add(toolbar);

        // Empty state
        var emptyText = new TextBlock
        {
            Margin = new Thickness(18, OverlayTop, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 14,
            Foreground = Muted,
        };
        emptyText.Bind(TextBlock.TextProperty, Tr("GraphEmpty"));
        emptyText.Bind(IsVisibleProperty, new ReflectionBinding("IsEmpty"));
        body.Children.Add(emptyText);

        // Day headers
        var dayStrip = new ItemsControl
        {
            Margin = new Thickness(62, 0, 18, 6),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildDayStrip()),
            ItemTemplate = new FuncDataTemplate<GraphDayViewModel>((_, _) => BuildChip()),
        };
        DockPanel.SetDock(dayStrip, Dock.Top);
        dayStrip.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Days"));
        dayStrip.Bind(IsVisibleProperty, new ReflectionBinding("HasEntries"));
        body.Children.Add(dayStrip);

        // Summary tiles
        var tiles = new ItemsControl
        {
            Margin = new Thickness(18, 8, 18, 14),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildTilePanel()),
            ItemTemplate = new FuncDataTemplate<GraphTileViewModel>((_, _) => BuildCell()),
        };
        DockPanel.SetDock(tiles, Dock.Bottom);
        tiles.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Tiles"));
        tiles.Bind(IsVisibleProperty, new ReflectionBinding("HasTiles"));
        body.Children.Add(tiles);

        // Timeline
        var timelineScroll = new ScrollViewer
        {
            Name = "TimelineScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        names.Register("TimelineScroll", timelineScroll);
        timelineScroll.Bind(IsVisibleProperty, new ReflectionBinding("HasEntries"));

        var timeline = new Panel { Margin = new Thickness(18, 0, 18, 0) };

        var timelineGrid = new TimelineGrid();
        timelineGrid.Bind(TimelineGrid.ColumnsProperty, new ReflectionBinding("Columns"));
        timelineGrid.Bind(TimelineGrid.HourLabelsProperty, new ReflectionBinding("HourLabels"));
        timeline.Children.Add(timelineGrid);

        var entries = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildTimelinePanel()),
            ItemTemplate = new FuncDataTemplate<GraphEntryViewModel>((_, _) => BuildStackItem()),
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Entries"));
        timeline.Children.Add(entries);

        timelineScroll.Content = timeline;
        body.Children.Add(timelineScroll);

        // Expanded stack overlay
        var expander = new Panel
        {
            Name = "Expander",
            Margin = new Thickness(0, OverlayTop, 0, 0),
            Background = Brushes.Transparent,
        };
        names.Register("Expander", expander);
        expander.Bind(IsVisibleProperty, new ReflectionBinding("IsExpanded"));
        expander.PointerPressed += OnExpanderPressed;

        var pale = new Border
        {
            Name = "Pale",
            Background = Brush.Parse("#E6FBFBFC"),
        };
        names.Register("Pale", pale);
        pale.Bind(OpacityProperty, new ReflectionBinding("LayerOpacity"));
        pale.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(400),
                Easing = new QuarticEaseOut(),
            },
        };
        expander.Children.Add(pale);

        var expanded = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildCardCanvas()),
            ItemTemplate = new FuncDataTemplate<GraphEntryViewModel>((_, _) => BuildCard()),
        };
        expanded.Classes.Add("expanded");
        expanded.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ExpandedEntries"));
        expander.Children.Add(expanded);

        var expanderCanvas = new Canvas { Name = "ExpanderCanvas" };
        names.Register("ExpanderCanvas", expanderCanvas);

        var stackCopy = new ContentControl
        {
            Name = "StackCopy",
            ContentTemplate = (IDataTemplate?)Resources["StackFace"],
            IsHitTestVisible = false,
        };
        names.Register("StackCopy", stackCopy);
        stackCopy.Bind(ContentControl.ContentProperty, new ReflectionBinding("ExpandedStack"));
        expanderCanvas.Children.Add(stackCopy);

        expander.Children.Add(expanderCanvas);
        layers.Children.Add(expander);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

	static readonly IBrush MutedText = new ImmutableSolidColorBrush( 0xFF8A8A8E );

	/// <summary>
	/// Expose the same chip, day strip and tile builders as shared templates; each use of a
	/// template calls its builder again for a fresh control.
	/// </summary>
	internal static readonly IDataTemplate DayChipTemplate = new FuncDataTemplate<object>( ( _, _ ) => BuildChip() );
	internal static readonly ITemplate<Panel?> DayStripPanel = new FuncTemplate<Panel?>( BuildDayStrip );
	internal static readonly IDataTemplate CellTemplate = new FuncDataTemplate<object>( ( _, _ ) => BuildCell() );

	// ── 天数轴 ──
	static Control BuildChip()
	{
		// A chip stacks the weekday, the day number in a round badge whose fill and ink come from
		// the item, and a small dot whose visibility is set by DotOpacity.
		var panel = new StackPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		panel.Children.Add( new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 11, Foreground = MutedText,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Weekday" ) } );
		panel.Children.Add( new Border
		{ Width = 30, Height = 30, CornerRadius = new Avalonia.CornerRadius( 15 ), Margin = new Avalonia.Thickness( 0, 2, 0, 0 ),
			[!Border.BackgroundProperty] = new Avalonia.Data.Binding( "Fill" ),

		  Child = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 13,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Number" ),
		    [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "Ink" ) }
		} );
		panel.Children.Add( new Avalonia.Controls.Shapes.Ellipse { Width = 5, Height = 5, Margin = new Avalonia.Thickness( 0, 3, 0, 0 ), Fill = MutedText,
			[!Avalonia.Controls.Shapes.Ellipse.OpacityProperty] = new Avalonia.Data.Binding( "DotOpacity" ) } );
		// The chip's own DataContext is the day item, so the command is found on the ancestor
		// window's DataContext; the empty-path binding passes that day item as the parameter.
		return new Button { Classes = { "dayChip" }, CornerRadius = new Avalonia.CornerRadius( 10 ),
			[!Button.CommandProperty] = new Avalonia.Data.Binding( "DataContext.PickDayCommand" )
			{ RelativeSource = new Avalonia.Data.RelativeSource( Avalonia.Data.RelativeSourceMode.FindAncestor ) { AncestorType = typeof( Window ) } },
			[!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
			Content = panel };
	}

	static Panel BuildDayStrip()
	{
		// A single row makes all days share the strip's width equally.
		return new Avalonia.Controls.Primitives.UniformGrid { Rows = 1 };
	}

	static Control BuildCell()
	{
		var panel = new StackPanel { Margin = new Avalonia.Thickness( 12, 8, 12, 8 ) };
		panel.Children.Add( new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Title" ),
			[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "Ink" ) } );
		panel.Children.Add( new TextBlock { Margin = new Avalonia.Thickness( 0, 2, 0, 0 ), FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "When" ),
			[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "Ink" ) } );
		// ClipToBounds clips the flat button's hover background to the rounded corners.
		// OpenTileCommand is reached through the ancestor window and receives the tile item
		// itself.
		return new Border { Margin = new Avalonia.Thickness( 3, 0, 3, 0 ), CornerRadius = new Avalonia.CornerRadius( 10 ), ClipToBounds = true,
			[!Border.BackgroundProperty] = new Avalonia.Data.Binding( "Background" ),

		  Child = new Button { Classes = { "flat" },
			[!Button.CommandProperty] = new Avalonia.Data.Binding( "DataContext.OpenTileCommand" )
			{ RelativeSource = new Avalonia.Data.RelativeSource( Avalonia.Data.RelativeSourceMode.FindAncestor ) { AncestorType = typeof( Window ) } },
			[!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
			Content = panel } };
	}

    /// <summary>
    /// Columns, ItemHeight and Cascade all come from the window's view model, and are set between
    /// BeginInit and EndInit so they are applied as one initialization.
    /// </summary>
    private static TimelinePanel BuildTimelinePanel()
    {
        var panel = new TimelinePanel();
        panel.BeginInit();
        panel.Bind(TimelinePanel.ColumnsProperty, WindowViewModelBinding("Columns"));
        panel.Bind(TimelinePanel.ItemHeightProperty, WindowViewModelBinding("ItemHeight"));
        panel.Bind(TimelinePanel.CascadeProperty, WindowViewModelBinding("Cascade"));
        panel.EndInit();
        return panel;
    }

    /// <summary>
    /// Prefixes the path with DataContext and resolves it on the nearest Window ancestor; for
    /// example "Columns" becomes "DataContext.Columns".
    /// </summary>
    private static Binding WindowViewModelBinding(string property)
    {
        return new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }

    // Body of one entry in the stack list; the item itself is the data context.
    private Panel BuildStackItem()
    {
        // One timeline item holds three layers in a single panel: a now marker, a stack and a
        // single card, each shown by its own flag on the item.
        var root = new Panel();

        var nowMarker = new Border
        {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Background = new ImmutableSolidColorBrush(0xFF3C7DD9),
        };
        nowMarker.Bind(Visual.IsVisibleProperty, new Binding("IsNow"));
        root.Children.Add(nowMarker);

        var stack = new Panel();
        stack.Bind(Visual.IsVisibleProperty, new Binding("IsStack"));

        var face = new ContentControl();
        face.Bind(ContentControl.ContentProperty, new Binding());
        // Resolved when the item is built, so the StackFace resource must already be in Resources;
        // InitializeComponent adds it before the timeline exists.
        face.ContentTemplate = this.FindResource("StackFace") as IDataTemplate;
        // The face ignores hits, so clicks fall through to the button laid over it.
        face.IsHitTestVisible = false;
        stack.Children.Add(face);

        // The margin matches the front card's margin in the stack face, so the button covers only
        // the front card. Its transparent background keeps it hit-testable while the face shows
        // through.
        var stackButton = new Button
        {
            Margin = new Thickness(0, 0, 6, 6),
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        stackButton.Classes.Add("flat");
        // An instance handler, which is why this builder is not static; OnStackClicked reads the
        // entry from the button's DataContext.
        stackButton.Click += OnStackClicked;
        stack.Children.Add(stackButton);
        root.Children.Add(stack);

        var card = new Border();
        card.Bind(Visual.IsVisibleProperty, new Binding("IsSingle"));
        card.Bind(Visual.RenderTransformProperty, new Binding("Tilt"));
        card.CornerRadius = new CornerRadius(9);
        card.ClipToBounds = true;
        card.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        card.BoxShadow = BoxShadows.Parse("0 1 4 0 #22000000");
        // The tooltip gives the full title, which the card text may trim.
        card.Bind(ToolTip.TipProperty, new Binding("Title"));

        var cardButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        cardButton.Classes.Add("flat");
        // The entry itself is the command parameter, and the command comes from the window's view
        // model.
        cardButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        cardButton.Bind(Button.CommandParameterProperty, new Binding());
        card.Child = cardButton;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(9, 0, 9, 0),
        };
        cardButton.Content = grid;

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(texts);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 12;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.TextDecorationsProperty, new Binding("TitleDecorations"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        texts.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("SubLine"));
        subtitle.FontSize = 11;
        subtitle.Opacity = 0.7;
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        texts.Children.Add(subtitle);

        // The badge sits in the Auto column, so the title trims before the badge loses space.
        var badge = new TextBlock();
        Grid.SetColumn(badge, 1);
        badge.Bind(TextBlock.TextProperty, new Binding("MarkText"));
        badge.Margin = new Thickness(6, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        badge.FontSize = 12;
        badge.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        grid.Children.Add(badge);

        root.Children.Add(card);

        return root;
    }

    // Items panel for the store cards: cards are placed absolutely.
    internal static Panel BuildCardCanvas()
    {
        // Cards are positioned through the Canvas.Left and Canvas.Top setters of the expanded
        // style.
        return new Canvas();
    }

    // Item template for a store card. The outer .fade panel carries the
    // fade opacity; the inner .fly border is the card itself.
    internal static Control BuildCard()
    {
        // The fixed size equals the constants used for ExpandLayout cells and tuck offsets,
        // keeping those calculations aligned with what is drawn.
        var panel = new Panel
        {
            Classes = { "fade" },
            Width = ExpandedCardWidth,
            Height = ExpandedCardHeight,
        };
        // Panel and card opacities multiply: an Alpha of 0.5 with an Opacity of 0.5
        // shows the card at 0.25.
        panel.Bind(Visual.OpacityProperty, new Binding("Alpha"));

        var card = new Border
        {
            Classes = { "fly" },
            Width = ExpandedCardWidth,
            Height = ExpandedCardHeight,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 2 8 0 #33000000"),
        };
        // Transform origin is the centre, so a scale in Slide grows or shrinks the card
        // about its middle rather than its top-left corner.
        card.Bind(Visual.RenderTransformProperty, new Binding("Slide"));
        card.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        panel.Children.Add(card);

        var button = new Button
        {
            Classes = { "flat" },
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Opens the card's entry through the window's view model, with the entry as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCardCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        card.Child = button;

        var grid = new Grid
        {
            Margin = new Thickness(11, 10, 11, 10),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        button.Content = grid;

        // Wraps up to three lines and then trims, within the card's fixed 116-pixel height.
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MaxLines = 3,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.TextDecorationsProperty, new Binding("TitleDecorations"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        grid.Children.Add(title);

        var summary = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 11,
            Opacity = 0.7,
            MaxLines = 3,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(summary, 1);
        summary.Bind(TextBlock.TextProperty, new Binding("SubLine"));
        summary.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        grid.Children.Add(summary);

        return panel;
    }

    // Items panel for the tray of written notes: one row, the notes sharing its width.
    private static Panel BuildTilePanel() => new UniformGrid { Rows = 1 };

    /// <summary>
    /// The face of a stack of cards: the front card with its title and the count, the next one
    /// or two members' colours peeking out below and to the right.
    /// </summary>
    private static IDataTemplate BuildStackFace() => new FuncDataTemplate<GraphEntryViewModel>((_, _) =>
    {
        // Children draw in order, so under2 is at the back and the front card on top. The front
        // card is inset by 6 on its right and bottom and under1 by 3 on all sides, so they peek
        // out in steps of 3.
        var face = new Panel();

        var under2 = new Border { Margin = new Thickness(6, 6, 0, 0), CornerRadius = new CornerRadius(9) };
        under2.Bind(Border.BackgroundProperty, new Binding("Under2"));
        // Only the second under card has a visibility flag; under1 is drawn whenever Under1
        // supplies a brush.
        under2.Bind(Visual.IsVisibleProperty, new Binding("HasUnder2"));
        face.Children.Add(under2);

        var under1 = new Border { Margin = new Thickness(3), CornerRadius = new CornerRadius(9) };
        under1.Bind(Border.BackgroundProperty, new Binding("Under1"));
        face.Children.Add(under1);

        var front = new Border
        {
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 1 4 0 #22000000"),
        };
        front.Bind(Border.BackgroundProperty, new Binding("Background"));
        face.Children.Add(front);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(9, 0, 9, 0),
        };
        front.Child = grid;

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        grid.Children.Add(title);

        var count = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(count, 1);
        // The count sits in the Auto column, so a long title trims instead of pushing it out.
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.ForegroundProperty, new Binding("Ink"));
        grid.Children.Add(count);

        return face;
    });
}
