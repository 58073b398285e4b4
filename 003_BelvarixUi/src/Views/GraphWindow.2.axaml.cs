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
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Localization;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
    private static readonly IBrush Ink = Brush.Parse("#FF2C2C2E");
    private static readonly IBrush Muted = Brush.Parse("#FF8A8A8E");

    /// <summary>
    /// Builds the localized binding outside XAML; no service provider is passed, so TrExtension
    /// must not need one.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// Builds the whole window in code, registering named parts so lookups by name work after
    /// Complete.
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
                new Setter(Canvas.LeftProperty, new ReflectionBinding("Left")),
                new Setter(Canvas.TopProperty, new ReflectionBinding("Top")),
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
            Margin = new Thickness(16, ExpandedGap, 16, 24),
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
                Height = ExpandedGap,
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
                Height = ExpandedGap,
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
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildDayStripPanel()),
            ItemTemplate = new FuncDataTemplate<GraphDayViewModel>((_, _) => BuildDayHeader()),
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
            ItemTemplate = new FuncDataTemplate<GraphTileViewModel>((_, _) => BuildTile()),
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
            ItemTemplate = new FuncDataTemplate<GraphEntryViewModel>((_, _) => BuildTimelineEntry()),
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
        pale.Bind(OpacityProperty, new ReflectionBinding("PaleOpacity"));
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
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildExpandedPanel()),
            ItemTemplate = new FuncDataTemplate<GraphEntryViewModel>((_, _) => BuildExpandedEntry()),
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
}
