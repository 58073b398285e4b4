using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Belvarix.Ui.ViewModels;
using SkiaSharp;

namespace Belvarix.Ui.Views
{
    public partial class GraphWindow : Window
    {
        // Items panel for the store cards: cards are placed absolutely.
        internal static Panel BuildCardCanvas()
        {
            // A Canvas does no layout of its own, so each card appears where its attached position
            // puts it.
            return new Canvas();
        }

        // Item template for a store card. The outer .fade panel carries the
        // fade opacity; the inner .fly border is the card itself.
        internal static Control BuildCard()
        {
            var panel = new Panel
            {
                Classes = { "fade" },
                Width = ExpandedCardWidth,
                Height = ExpandedCardHeight,
            };
            // Panel and card opacities multiply: a FadeOpacity of 0.5 with a FlyOpacity of 0.5
            // shows the card at 0.25.
            panel.Bind(Visual.OpacityProperty, new Binding("FadeOpacity"));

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
            // Transform origin is the centre, so a scale in FlyTransform grows or shrinks the card
            // about its middle rather than its top-left corner.
            card.Bind(Visual.RenderTransformProperty, new Binding("FlyTransform"));
            card.Bind(Visual.OpacityProperty, new Binding("FlyOpacity"));
            card.Bind(Border.BackgroundProperty, new Binding("Background"));
            panel.Children.Add(card);

            var button = new Button
            {
                Classes = { "flat" },
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The card's data context is the entry, not the window's view model, so the command is
            // looked up on the nearest Window ancestor's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCardCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                },
            });
            // An empty binding passes the card's own data context, so the command receives the
            // entry this card shows.
            button.Bind(Button.CommandParameterProperty, new Binding());
            card.Child = button;

            // Auto then star rows give the title the height it needs and leave the rest to the
            // summary.
            var grid = new Grid
            {
                Margin = new Thickness(11, 10, 11, 10),
                RowDefinitions = new RowDefinitions("Auto,*"),
            };
            button.Content = grid;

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
            title.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
            grid.Children.Add(title);

            // The summary is dimmed by its own opacity while sharing the title's foreground brush.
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
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
            grid.Children.Add(summary);

            return panel;
        }
    }
}
