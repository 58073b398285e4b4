using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Belvarix.Core.Models;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using System;

namespace Belvarix.Ui.Views;

public partial class StickerStackWindow : Window
{
    public StickerStackWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds one note card in code, bound to the note's item view model as DataContext. Each card
    /// gets its own name scope so "Handle" can be registered once per card without clashing across
    /// cards in the stack.
    /// </summary>
    private Border BuildStickerCard(IServiceProvider services)
    {
        var nameScope = new NameScope();

        var card = new Border
        {
            Width = 200,
            Height = 68,
            HorizontalAlignment = HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BoxShadow = BoxShadows.Parse("-3 3 10 0 #33000000"),
        };
        NameScope.SetNameScope(card, nameScope);
        card.Classes.Add("card");
        // The dragged, active and fired classes follow the item's flags so styles can restyle the
        // card by state; a null priority leaves the class binding at its default priority.
        card.BindClass("dragged", new Binding("IsDragged"), null);
        card.BindClass("active", new Binding("IsActive"), null);
        card.BindClass("fired", new Binding("IsFired"), null);
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        // Margin and the delete command come from the enclosing ItemsControl's DataContext, not
        // from the item, because they belong to the stack as a whole.
        card.Bind(MarginProperty, FromStack("CardMargin"));
        // Pointer presses on the handle also bubble up to the card, so the card handler sees
        // presses from anywhere on the card.
        card.AddHandler(PointerPressedEvent, OnCardPressed);
        card.AddHandler(ContextRequestedEvent, OnCardContextRequested);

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
        // The "reveal" class lets styles show or hide the handle, content and delete button
        // together.
        handle.Classes.Add("reveal");
        nameScope.Register("Handle", handle);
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
        icons.Children.Add(CreateIcon(
            "ReminderToolTip",
            "HasReminder",
            10,
            "M12,22c1.1,0,2-0.9,2-2h-4C10,21.1,10.9,22,12,22z M18,16v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-0.83-0.67-1.5-1.5-1.5S10.5,3.17,10.5,4v0.68C7.63,5.36,6,7.92,6,11v5l-2,2v1h16v-1L18,16z"));
        icons.Children.Add(CreateIcon(
            "AttachmentToolTip",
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
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.MaxLinesProperty, new Binding("MaxLines"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        titleRow.Children.Add(text);
        content.Children.Add(titleRow);

        var subtitle = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11,
            Opacity = 0.6,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(IsVisibleProperty, new Binding("HasSubtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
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
        // The localized tooltip comes from the Tr markup extension, resolved against the supplied
        // service provider because there is no XAML context here.
        deleteButton.Bind(ToolTip.TipProperty, new TrExtension("Delete").ProvideValue(services));
        deleteButton.Bind(Button.CommandProperty, FromStack("DeleteCommand"));
        // The note's Id is passed to the stack's DeleteCommand, so the command always knows which
        // note to remove.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding("Id"));

        var deleteIcon = new Path
        {
            Height = 18,
            Stretch = Stretch.Uniform,
            Opacity = 0.65,
            Data = Geometry.Parse("M6,19a2,2 0 0 0 2,2h8a2,2 0 0 0 2-2V7H6v12zM19,4h-3.5l-1-1h-5l-1,1H5v2h14V4z"),
        };
        deleteIcon.Bind(Shape.FillProperty, new Binding("Foreground"));
        deleteButton.Content = deleteIcon;
        layout.Children.Add(deleteButton);

        return card;
    }

    private static Binding FromStack(string property)
    {
        // The path is prefixed with "DataContext." because the source is the ItemsControl control
        // itself, not its view model.
        return new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
    }

    private static Rectangle CreateHandleBar()
    {
        var bar = new Rectangle
        {
            Width = 10,
            Height = 1.5,
            Margin = new Thickness(0, 2, 0, 2),
            Opacity = 0.45,
        };
        bar.Bind(Shape.FillProperty, new Binding("Foreground"));
        return bar;
    }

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

        var path = new Path
        {
            Height = height,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            Data = Geometry.Parse(geometry),
        };
        path.Bind(Shape.FillProperty, new Binding("Foreground"));
        icon.Child = path;
        return icon;
    }
}
