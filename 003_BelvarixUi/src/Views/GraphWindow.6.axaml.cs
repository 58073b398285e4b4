using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
    // Body of one entry in the stack list; the item itself is the data context.
    private Panel BuildStackItem()
    {
        // One Panel stacks three layers (marker, stack, card) in the same cell; each layer's
        // IsVisible is bound to its own flag, so which one shows depends on the item.
        var root = new Panel();

        var insertionMarker = new Border
        {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Background = new ImmutableSolidColorBrush(0xFF3C7DD9),
        };
        insertionMarker.Bind(Visual.IsVisibleProperty, new Binding("IsInsertionMarker"));
        root.Children.Add(insertionMarker);

        var stack = new Panel();
        stack.Bind(Visual.IsVisibleProperty, new Binding("IsStack"));

        var face = new ContentControl();
        // The face gets the item itself as content and draws it through the "StackFace" template;
        // if the resource is missing, the cast yields null and no template is set.
        face.Bind(ContentControl.ContentProperty, new Binding());
        face.ContentTemplate = this.FindResource("StackFace") as IDataTemplate;
        // The face ignores hit testing so that clicks reach the transparent button laid over it.
        face.IsHitTestVisible = false;
        stack.Children.Add(face);

        var stackButton = new Button
        {
            Margin = new Thickness(0, 0, 6, 6),
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        stackButton.Classes.Add("flat");
        stackButton.Click += OnStackClicked;
        stack.Children.Add(stackButton);
        root.Children.Add(stack);

        var card = new Border();
        card.Bind(Visual.IsVisibleProperty, new Binding("IsCard"));
        card.Bind(Visual.RenderTransformProperty, new Binding("Transform"));
        card.CornerRadius = new CornerRadius(9);
        // Clipping keeps the button and its content inside the rounded corners.
        card.ClipToBounds = true;
        card.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        card.BoxShadow = BoxShadows.Parse("0 1 4 0 #22000000");
        card.Bind(ToolTip.TipProperty, new Binding("Title"));

        var cardButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        cardButton.Classes.Add("flat");
        // The item is the data context here, so the command is taken from the enclosing Window's
        // data context, with the item passed as the parameter.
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
        title.FontSize = ExpandedGap;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.TextDecorationsProperty, new Binding("TitleDecorations"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        texts.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.FontSize = 11;
        subtitle.Opacity = 0.7;
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        texts.Children.Add(subtitle);

        var badge = new TextBlock();
        Grid.SetColumn(badge, 1);
        badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Margin = new Thickness(6, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        badge.FontSize = ExpandedGap;
        badge.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        grid.Children.Add(badge);

        root.Children.Add(card);

        return root;
    }
}
