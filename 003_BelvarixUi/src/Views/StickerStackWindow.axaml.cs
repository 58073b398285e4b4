using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Belvarix.Ui.Localization;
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
    /// These fields are assigned in InitializeComponent and are not null after the constructor.
    /// </summary>
    private StackPanel Stack = null!;
    private ItemsControl Cards = null!;
    private Panel PlusSlot = null!;
    private ItemsControl PageDots = null!;

    public StickerStackWindow()
    {
        InitializeComponent();
    }

    // Text goes through the app's translation extension so it follows runtime language changes.
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// The view is built in code, not XAML. Each named control is registered in nameScope, and the
    /// scope is attached and completed only at the end. Name("Stack") selectors in AddStyles depend
    /// on the Name set here.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 272;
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
        Cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stickers"));
        Cards.ClipToBounds = false;
        Cards.ItemTemplate = new FuncDataTemplate<StickerThumbnailViewModel>((_, _) => BuildCardTemplate());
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
                        // The slide animates only when RenderTransform changes, which happens when
                        // ShownClass is added or removed.
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseOut(),
                    },
                }),
            },
        });
        // This style comes after the base Stack style, so adding ShownClass overrides
        // translateX(284px). 284 is the 272-pixel window width plus 12, so the hidden stack sits
        // fully outside the window.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Stack").Class(ShownClass))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("translateX(0)")) },
        });

        // Cards and the plus card
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card"),
            x.OfType<Border>().Class("plus")))
        {
            Setters =
            {
                new Setter(TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // This animates card moves between the Transform and LiftedTransform
                        // bindings and the plus card's slide. Dragged cards turn it off.
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                        Easing = new CubicEaseOut(),
                    },
                }),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters = { new Setter(RenderTransformProperty, new Binding("Transform")) },
        });
        // This style is added after the plain "card" style, so for active or dragged cards
        // LiftedTransform wins over Transform. Moving this style above the plain one would stop
        // cards from lifting.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card").Class("active"),
            x.OfType<Border>().Class("card").Class("dragged")))
        {
            Setters = { new Setter(RenderTransformProperty, new Binding("LiftedTransform")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("active"))
        {
            Setters = { new Setter(ZIndexProperty, 10) },
        });
        // A fired card is invisible and ignores hit tests, so pointer input reaches whatever lies
        // beneath it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("fired"))
        {
            Setters =
            {
                new Setter(OpacityProperty, 0d),
                new Setter(IsHitTestVisibleProperty, false),
            },
        });
        // Clearing the transitions makes a dragged card follow the pointer with no 160 ms lag.
        // ZIndex 20 keeps it above the active card, which sits at 10.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("dragged"))
        {
            Setters =
            {
                new Setter(ZIndexProperty, 20),
                new Setter(TransitionsProperty, new Transitions()),
            },
        });
        // At rest the plus card sits 140 of its 200 pixels to the right, so only a 60-pixel strip
        // shows. Hover or the droptarget class slides it fully in.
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
            // Reveal labels start hidden and fade in over 160 ms once a later style sets opacity
            // to 1.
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
        // Card labels show only on active or dragged cards. Plus-card labels show on hover or
        // droptarget, in the styles below.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("card").Class("active").Descendant().Is<Control>().Class("reveal"),
            x.OfType<Border>().Class("card").Class("dragged").Descendant().Is<Control>().Class("reveal")))
        {
            Setters = { new Setter(OpacityProperty, 1d) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("plus").Class(":pointerover").Descendant().Is<Control>().Class("reveal"))
        {
            Setters = { new Setter(OpacityProperty, 1d) },
        });
        // This matches the hover style, so the plus card also opens while a card is dragged over
        // it, not only on pointer hover.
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
        // Fluent's pointer-over style paints the template's ContentPresenter. This override keeps
        // flat buttons transparent on hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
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
        // Tool buttons get a faint dark circle on hover. The 14 radius on a 28-pixel button makes
        // it round.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x1A000000)) },
        });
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
        // While dragging, larger padding makes each dot button bigger and scale(1.35) enlarges it
        // further. The 140 ms transform transition animates that change.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("dragging").Descendant().OfType<Button>().Class("dot"))
        {
            Setters =
            {
                new Setter(Button.PaddingProperty, new Thickness(8, 12)),
                new Setter(RenderTransformProperty, TransformOperations.Parse("scale(1.35)")),
            },
        });
        // This keeps page dots from getting a hover background from the Fluent theme.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dot").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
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
        // Page pip width changes animate over 160 ms.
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
}
