/*
 * Turns a NoteDocument into a tree of Avalonia controls and rebuilds that whole tree whenever the
 * document or any look property changes. Rebuild clears the children and hands the top-level
 * blocks to AddBlocks, which spaces them and asks Block for one control each. List and Quote call
 * AddBlocks again for their nested blocks and pass down a done flag, so text under a checked task
 * is struck through at any depth. Link runs are recorded by character range and resolved by
 * hit-testing on pointer release, which raises LinkClicked, while checkbox clicks raise
 * TaskToggled with the task's offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Belvarix.Core.Markdown;
using Path = Avalonia.Controls.Shapes.Path;

namespace Belvarix.Ui.Controls;

/// <summary>
/// Renders a parsed <see cref="NoteDocument"/> as native Avalonia controls:
/// headings, paragraphs, lists with real checkboxes, quotes, rules and
/// monospace code blocks — all with the note's own ink.
/// </summary>
public sealed class NoteView : StackPanel
{
    public static readonly StyledProperty<NoteDocument?> DocumentProperty =
        AvaloniaProperty.Register<NoteView, NoteDocument?>(nameof(Document));

    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<NoteView, IBrush?>(nameof(Ink));

    public static readonly StyledProperty<IBrush?> PaperProperty =
        AvaloniaProperty.Register<NoteView, IBrush?>(nameof(Paper));

    /// <summary>
    /// Base font size: level 1 and 2 headings add 4 and 2 points to it, and code uses one point
    /// less.
    /// </summary>
    public static readonly StyledProperty<double> BodySizeProperty =
        AvaloniaProperty.Register<NoteView, double>(nameof(BodySize), 13);

    /// <summary>
    /// Edge length of a task checkbox, which also scales its corner radius and the gap to its
    /// right.
    /// </summary>
    public static readonly StyledProperty<double> TaskSizeProperty =
        AvaloniaProperty.Register<NoteView, double>(nameof(TaskSize), 14);

    public static readonly StyledProperty<double> BlockGapProperty =
        AvaloniaProperty.Register<NoteView, double>(nameof(BlockGap), 6);

    public static readonly StyledProperty<double> ItemGapProperty =
        AvaloniaProperty.Register<NoteView, double>(nameof(ItemGap), 2);

    // The hyperlink brush is part of the look, not hardcoded: a sticker borrows
    // its ink and accent, and a fixed blue would fight every theme it sits on.
    public static readonly StyledProperty<IBrush?> LinkProperty =
        AvaloniaProperty.Register<NoteView, IBrush?>(nameof(Link));

    /// <summary>
    /// Every styled property triggers a full Rebuild, so setting several properties in a row
    /// discards and recreates all child controls once per change.
    /// </summary>
    static NoteView()
    {
        DocumentProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        InkProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        PaperProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        BodySizeProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        TaskSizeProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        BlockGapProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        ItemGapProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
        LinkProperty.Changed.AddClassHandler<NoteView>((view, _) => view.Rebuild());
    }

    public double BlockGap { get => GetValue(BlockGapProperty); set => SetValue(BlockGapProperty, value); }

    public double ItemGap { get => GetValue(ItemGapProperty); set => SetValue(ItemGapProperty, value); }

    public IBrush? Link { get => GetValue(LinkProperty); set => SetValue(LinkProperty, value); }

    public double BodySize { get => GetValue(BodySizeProperty); set => SetValue(BodySizeProperty, value); }

    public double TaskSize { get => GetValue(TaskSizeProperty); set => SetValue(TaskSizeProperty, value); }

    public NoteDocument? Document { get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }

    public IBrush? Ink { get => GetValue(InkProperty); set => SetValue(InkProperty, value); }

    public IBrush? Paper { get => GetValue(PaperProperty); set => SetValue(PaperProperty, value); }

    /// <summary>Raised with the task's byte offset when its checkbox is toggled.</summary>
    public event Action<int>? TaskToggled;

    /// <summary>Raised with the target of a link clicked in the preview.</summary>
    public event Action<string>? LinkClicked;

    private void Rebuild()
    {
        // Children are cleared before the null check, so a null Document leaves the view empty
        // rather than showing stale content.
        Children.Clear();
        var document = Document;

        if (document is null)
        {
            return;
        }

        AddBlocks(this, document.Blocks, done: false);
    }

    /// <summary>
    /// Gives each block except the last a bottom margin of BlockGap, but only if Block left its
    /// Margin unset. With three paragraphs and a gap of 6, the first two get a bottom margin of 6
    /// and the last gets none.
    /// </summary>
    private void AddBlocks(Panel into, IReadOnlyList<NoteBlock> blocks, bool done)
    {
        for (var index = 0; index < blocks.Count; index++)
        {
            var control = Block(blocks[index], done);

            // A rule already sets its own margin, so it keeps that spacing instead of BlockGap.
            if (index < blocks.Count - 1 && control.Margin == default)
            {
                control.Margin = new Thickness(0, 0, 0, BlockGap);
            }

            into.Children.Add(control);
        }
    }

    /// <summary>
    /// Heading size is BodySize plus 4 for level 1, plus 2 for level 2 and plus 0 otherwise, so 17,
    /// 15 and 13 at the default. Code blocks never receive done, so they are not struck through,
    /// and an unknown block type becomes an empty Panel that still takes a slot and its gap.
    /// </summary>
    private Control Block(NoteBlock block, bool done) => block switch
    {
        NoteHeading heading => Text(heading.Inlines, BodySize + (heading.Level == 1 ? 4 : heading.Level == 2 ? 2 : 0), FontWeight.SemiBold, done),
        NoteParagraph paragraph => Text(paragraph.Inlines, BodySize, FontWeight.Normal, done),
        NoteList list => List(list, done),
        NoteQuote quote => Quote(quote, done),
        NoteCode code => Code(code),
        NoteRule => new Rectangle { Height = 1, Fill = Ink, Opacity = 0.25, Margin = new Thickness(0, 4, 0, 10) },
        _ => new Panel()
    };

    /// <summary>
    /// Builds one selectable block of text with one Run per inline, layering bold, italic, code and
    /// link styling onto that run.
    /// </summary>
    private SelectableTextBlock Text(IReadOnlyList<NoteInline> inlines, double size, FontWeight weight, bool done)
    {
        var text = new SelectableTextBlock
        {
            FontSize = size,
            FontWeight = weight,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            SelectionBrush = new SolidColorBrush(Color.Parse("#33000000")),
            Inlines = new InlineCollection()
        };

        // A link is one Run in a sea of text, so a click has to be resolved by
        // character offset rather than by an Inline we could attach a handler to.
        var links = new List<(int Start, int End, string Url)>();
        // Counts the characters already emitted, which gives each link a half-open [Start, End)
        // range in the block's text. For inlines "See " and a link "docs", the link range is 4 to
        // 8.
        var cursor = 0;

        foreach (var item in inlines)
        {
            var run = new Run(item.Text);

            if (item.Style.HasFlag(NoteStyle.Bold))
            {
                run.FontWeight = FontWeight.Bold;
            }

            if (item.Style.HasFlag(NoteStyle.Italic))
            {
                run.FontStyle = FontStyle.Italic;
            }

            if (item.Style.HasFlag(NoteStyle.Code))
            {
                run.FontFamily = Mono;
                // Inline code is one point smaller than the surrounding text and sits on a faint
                // shade.
                run.FontSize = size - 1;
                run.Background = CodeShade;
            }

            if (item.Link is { } url)
            {
                // Without a Link brush, links fall back to the palette accent.
                run.Foreground = Link ?? Belvarix.Ui.Theme.StickerPalette.Accent;
                run.TextDecorations = TextDecorations.Underline;
                links.Add((cursor, cursor + item.Text.Length, url));
            }

            // Strikethrough replaces the link underline, because TextDecorations is assigned
            // again. The link range is already recorded, so a struck-through link still opens.
            if (item.Style.HasFlag(NoteStyle.Strike) || done)
            {
                run.TextDecorations = TextDecorations.Strikethrough;
            }

            text.Inlines!.Add(run);
            cursor += item.Text.Length;
        }

        // Only blocks that contain links get the pointer handlers.
        if (links.Count > 0)
        {
            WireLinks(text, links);
        }

        return text;
    }

    private void WireLinks(SelectableTextBlock text, List<(int Start, int End, string Url)> links)
    {
        // Returns the URL under the pointer, or null. When no range matches, FirstOrDefault yields
        // a default tuple whose Url is null.
        string? LinkAt(PointerEventArgs e)
        {
            // The point is mapped through this visual, shifted by the padding
            // and then hit-tested with its TextLayout directly.
            var point = e.GetPosition(text) - new Point(text.Padding.Left, text.Padding.Top);
            // The hit test runs on the block's own TextLayout, so the resulting TextPosition
            // counts characters in the same way as the cursor used to build the ranges.
            var hit = text.TextLayout.HitTestPoint(ref point);
            if (!hit.IsInside)
            {
                return null;
            }

            var index = hit.TextPosition;
            return links.FirstOrDefault(l => index >= l.Start && index < l.End).Url;
        }

        // Shows a hand cursor only while the pointer is over a link range.
        text.PointerMoved += (_, e) =>
            text.Cursor = LinkAt(e) is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);

        // Shared by the press and release handlers of this one text block, and reset after every
        // release.
        Point? pressedAt = null;
        // Registered with handledEventsToo so the press position is recorded even if another
        // handler has already marked the event handled.
        text.AddHandler(InputElement.PointerPressedEvent, (_, e) => pressedAt = e.GetPosition(text),
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

        text.AddHandler(InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                // A press without movement is a click; a press that moved is
                // SelectableTextBlock's text-selection gesture and opens nothing.
                var moved = pressedAt is { } from && Point.Distance(from, e.GetPosition(text)) > 4;
                // Movement beyond 4 units counts as a drag. A press at (10,10) and a release at
                // (13,13) are about 4.24 apart, so no link opens.
                pressedAt = null;

                if (moved || e.InitialPressMouseButton != MouseButton.Left)
                {
                    return;
                }

                if (LinkAt(e) is { } url)
                {
                    // The selection is cleared so a click on a link leaves no highlighted text
                    // behind.
                    text.ClearSelection();
                    LinkClicked?.Invoke(url);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Each item becomes a two-column grid, with the marker or checkbox sized to fit and the
    /// content taking the rest.
    /// </summary>
    private Control List(NoteList list, bool done)
    {
        var panel = new StackPanel();

        for (var index = 0; index < list.Items.Count; index++)
        {
            var item = list.Items[index];
            // Done carries down from a checked ancestor, so nested items under a finished task are
            // struck through too.
            var itemDone = done || (item.Task?.Checked ?? false);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // Only rows before the last get ItemGap below them, which keeps the list's bottom edge
            // flush with the block gap.
            row.Margin = index == list.Items.Count - 1 ? default : new Thickness(0, 0, 0, ItemGap);

            Control marker = item.Task is { } task ? Box(task) : Marker(item.Marker);
            row.Children.Add(marker);

            // The fade applies only to a checked task. Since nested content sits inside this
            // panel, opacities multiply, so a checked task inside another shows at 0.25.
            var content = new StackPanel { Opacity = item.Task?.Checked == true ? 0.5 : 1 };
            AddBlocks(content, item.Blocks, itemDone);
            Grid.SetColumn(content, 1);
            row.Children.Add(content);

            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>A bullet or a number, the way the writer typed it.</summary>
    private TextBlock Marker(string marker) => new()
    {
        Text = marker,
        FontSize = BodySize,
        Foreground = Ink,
        Opacity = 0.7,
        MinWidth = 16,
        Margin = new Thickness(2, 0, 4, 0),
        TextAlignment = TextAlignment.Right
    };

    /// <summary>
    /// A real checkbox: empty always reads as "still to do", full as "done".
    /// Clicking it raises <see cref="TaskToggled"/> with the task's offset.
    /// </summary>
    private Border Box(NoteTask task)
    {
        // The top margin centres the box on a first line about BodySize × 1.4 tall. At the
        // defaults this is (18.2 − 14) / 2 = 2.1, with Math.Max clamping it to 0 when the box is
        // taller than the line. The radius is 14 × 0.3 = 4.2 and the right gap is 14 × 0.52 =
        // 7.28.
        var box = new Border
        {
            Width = TaskSize,
            Height = TaskSize,
            CornerRadius = new CornerRadius(TaskSize * 0.3),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Ink,
            Background = task.Checked ? Ink : Brushes.Transparent,
            Margin = new Thickness(2, Math.Max(0, (BodySize * 1.4 - TaskSize) / 2), TaskSize * 0.52, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        if (task.Checked)
        {
            // A checked box is filled with Ink and its mark is drawn with Paper, so the colours
            // invert relative to the text.
            box.Child = new Path
            {
                Data = CheckMark,
                Fill = Paper,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(1)
            };
        }

        // The box does not change its own look: it only reports the offset, and it is redrawn when
        // Rebuild runs again. Marking the event handled keeps the release from bubbling further.
        box.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                e.Handled = true;
                TaskToggled?.Invoke(task.Offset);
            }
        };

        return box;
    }

    private Control Quote(NoteQuote quote, bool done)
    {
        // A thin bar in the auto column stretches to the full height of the quoted content beside
        // it.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        row.Children.Add(new Rectangle
        {
            Width = 2,
            Fill = Ink,
            Opacity = 0.3,
            Margin = new Thickness(1, 0, 8, 0)
        });

        var content = new StackPanel { Opacity = 0.8 };
        // Quotes pass done through unchanged, and their content shows at 0.8 opacity.
        AddBlocks(content, quote.Blocks, done);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        return row;
    }

    /// <summary>
    /// Code text is shown as plain text with no inline styling, wraps instead of scrolling, and is
    /// never struck through.
    /// </summary>
    private Control Code(NoteCode code)
    {
        var text = new SelectableTextBlock
        {
            Text = code.Text,
            FontFamily = Mono,
            FontSize = BodySize - 1,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            SelectionBrush = new SolidColorBrush(Color.Parse("#33000000"))
        };

        // The block reads as set apart, not pasted in: a tinted ground rather
        // than a framed box, so a sticker's ink still carries through it.
        return new Border
        {
            Background = BlockShade,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6),
            Child = text
        };
    }

    /// <summary>
    /// A comma-separated fallback list of families, ending in the generic monospace.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New, monospace");
    /// <summary>
    /// Both shades are translucent black, so they darken whatever Paper sits beneath them instead
    /// of replacing it.
    /// </summary>
    private static readonly IBrush CodeShade = new SolidColorBrush(Color.Parse("#14000000"));
    private static readonly IBrush BlockShade = new SolidColorBrush(Color.Parse("#0F000000"));
    /// <summary>
    /// Path data for the check mark, scaled uniformly to fit inside the box less a one-unit margin.
    /// </summary>
    private static readonly Geometry CheckMark = Geometry.Parse("M9,16.2L4.8,12l-1.4,1.4L9,19 21,7l-1.4-1.4L9,16.2z");
}
