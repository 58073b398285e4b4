using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belvarix.Core.Markdown;
using Belvarix.Core.Services;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

/// <summary>
/// One sticker: a window whose content is a note. The
/// <see cref="StickerEditorViewModel"/> opened for this note is its model,
/// and what the window does to the note goes through that.
/// </summary>
public partial class StickerWindow : Window
{
    public StickerWindow()
    {
        InitializeComponent();
        InitFormatBar();
        // Tunnel: the box marks the text input handled before a bubbling handler would see it.
        Body.AddHandler(TextInputEvent, OnBodyTextInput, RoutingStrategies.Tunnel);
        // Tunnel: the note's shortcuts are looked at before the focused box takes the key.
        AddHandler(KeyDownEvent, OnTextKeyDown, RoutingStrategies.Tunnel);
        var note = this.FindControl<NoteView>("NoteView")!;
        note.TaskToggled += OnTaskToggled;
        note.LinkClicked += OpenLink;
        var scroll = this.FindControl<ScrollViewer>("NoteScroll")!;
        scroll.ScrollChanged += (_, _) => _noteOffset = scroll.Offset;
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        // A box under the pointer may have marked the drop handled; files are still the note's.
        AddHandler(DragDrop.DropEvent, OnDrop, handledEventsToo: true);
    }

    private StickerEditorViewModel _model = null!;

    /// <summary>The note this window shows; also its DataContext. Set before the window opens.</summary>
    public StickerEditorViewModel Model
    {
        get => _model;
        set
        {
            if (_model is not null)
                _model.PropertyChanged -= OnModelChanged;
            _model = value;
            _model.Storage = StorageProvider;
            _model.Launcher = Launcher;
            _model.PropertyChanged += OnModelChanged;
            DataContext = value;
        }
    }

    /// <summary>Shapes this window's non-client area; applied once the window is open.</summary>
    public IWindowChrome? Chrome { get; set; }

    /// <summary>Where the rendered note was last scrolled to.</summary>
    private Vector _noteOffset;

    /// <summary>The body's selection as it was when the format bar was pressed; used once.</summary>
    private (int Start, int End)? _barSelection;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Sticker);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Written before Closed is raised, so the host's handler already sees the saved note.
        _model.PropertyChanged -= OnModelChanged;
        _model.Detach();
        base.OnClosed(e);
    }

    /// <summary>
    /// Typing starts: a selection taken from a bar press that never became a click is stale now.
    /// </summary>
    private void StartTyping() => _barSelection = null;

    /// <summary>
    /// A tile added or a refusal shown lies at the end of the attachment strip: scroll it there.
    /// </summary>
    private void OnAttachmentsLayoutChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(StickerEditorViewModel.HasAttachments) or nameof(StickerEditorViewModel.AttachmentMessage)))
            return;
        if (this.FindControl<ScrollViewer>("AttachmentScroll") is { } strip)
            Dispatcher.UIThread.Post(strip.ScrollToEnd, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A flyout acts on the saved sticker, so what was typed is written before it opens.
    /// </summary>
    private void OnFlyoutOpened(object? sender, EventArgs e) => Model.Flush();

    private void OnTextKeyDown(object? sender, KeyEventArgs e)
    {
        if (HandleTextKey(e))
            e.Handled = true;
    }

    private void OnDragOver(object? sender, DragEventArgs e) =>
        e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer.TryGetFiles() is not { Length: > 0 } files) return;
        e.Handled = true;
        await Model.AddFilesAsync(files);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnAttachmentsLayoutChanged(e);

        // Every other property change stops here, after the attachments layout has had its look.
        if (e.PropertyName != nameof(StickerEditorViewModel.Document)) return;

        // On a new document, put back where this note was last read. The view
        // model holds this off until here: the property changed with the
        // scroll still for the previous note, so scrolling then would move
        // that note instead. `Post' waits for the text to be laid out.
        if (this.FindControl<ScrollViewer>("NoteScroll") is not { } scroll) return;

        // Copy the offset now. The posted lambda runs later, and by then the field may hold
        // another value.
        var offset = _noteOffset;
        Dispatcher.UIThread.Post(() => scroll.Offset = offset, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sends a link out. An OS URI handler hands the address to its browser or
    /// mail client without checking it - a `file:' or `javascript:' there is
    /// whatever that person wrote - so only schemes that mean "out on the
    /// network" are given any further.
    /// </summary>
    private async void OpenLink(string url)
    {
        // Internal links are handed to the model before the scheme check, because `belvarix' is
        // not in OpenableSchemes and would be dropped.
        if (url.StartsWith(Onboarding.LinkScheme, StringComparison.OrdinalIgnoreCase))
        {
            Model.RequestInternalLink(url);
            return;
        }

        // Relative or unparsable addresses fail TryCreate and open nothing.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && OpenableSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
            await Launcher.LaunchUriAsync(uri);
    }

    private static readonly string[] OpenableSchemes = ["http", "https", "mailto"];

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closes the reminder flyout once its item has run.
    /// </summary>
    private void OnReminderPicked(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(() => this.FindControl<Button>("ReminderButton")?.Flyout?.Hide());

    private void OnReminderFlyoutOpened(object? sender, EventArgs e)
    {
        // Presets are refreshed on each opening, so their times are worked out from now.
        Model.RefreshPresets();
        OnFlyoutOpened(sender, e);
    }

    /// <summary>
    /// Enter commits the custom date.
    /// </summary>
    private void OnCustomKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // Enter is marked handled even when the command cannot run, so it never reaches the box as
        // a newline.
        e.Handled = true;
        if (!Model.ApplyCustomCommand.CanExecute(null)) return;

        Model.ApplyCustomCommand.Execute(null);
        // The flyout closes only after the command has run.
        OnReminderPicked(sender, e);
    }

    /// <summary>
    /// Enter commits the repeat fields, as the custom ones above.
    /// </summary>
    private void OnRepeatKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        if (!Model.ApplyRepeatCommand.CanExecute(null)) return;

        Model.ApplyRepeatCommand.Execute(null);
        OnReminderPicked(sender, e);
    }

    /// <summary>
    /// The service that copies the whole sticker as a link. Not something the
    /// view model could own - the link is the id of a note, which only the
    /// sharing service knows how to hand out.
    /// </summary>
    public StickerSharing? Sharing { get; set; }

    private TextBox Body => this.FindControl<TextBox>("BodyBox")!;

    /// <summary>
    /// A format button applied to the current selection - see <see cref="Format"/>.
    /// </summary>
    private void OnBoldClicked(object? sender, RoutedEventArgs e) =>
        Format((text, start, end) => NoteEdits.ToggleWrap(text, start, end, "**"));

    private void OnItalicClicked(object? sender, RoutedEventArgs e) =>
        Format((text, start, end) => NoteEdits.ToggleWrap(text, start, end, "*"));

    private void OnStrikeClicked(object? sender, RoutedEventArgs e) =>
        Format((text, start, end) => NoteEdits.ToggleWrap(text, start, end, "~~"));

    private void OnListClicked(object? sender, RoutedEventArgs e) =>
        Format((text, start, end) => NoteEdits.ToggleList(text, start, end));

    private void OnChecklistClicked(object? sender, RoutedEventArgs e) =>
        Format((text, start, end) => NoteEdits.ToggleChecklist(text, start, end));

    /// <summary>
    /// The selection can run backwards, with SelectionEnd before SelectionStart. Start and End
    /// always give the lower and the higher index.
    /// </summary>
    private static int Start(TextBox body) => Math.Min(body.SelectionStart, body.SelectionEnd);
    private static int End(TextBox body) => Math.Max(body.SelectionStart, body.SelectionEnd);

    /// <summary>
    /// Takes the selection as of when a button is pressed. A button's click
    /// moves focus, so by the time the click handler runs, the selection
    /// being formatted may already be gone. `Tunnel` runs before any of it:
    /// focus moves at `Press`.
    /// </summary>
    private void InitFormatBar() =>
        this.FindControl<Control>("FormatBar")?.AddHandler(PointerPressedEvent,
            (_, _) => _barSelection = (Start(Body), End(Body)), RoutingStrategies.Tunnel);

    private void OnBodyTextInput(object? sender, TextInputEventArgs e) => StartTyping();

    private void OnTaskToggled(int offset) => Model.ToggleTask(offset);

    private void OnFormatBarPressed(object? sender, PointerPressedEventArgs e) =>
        _barSelection = (Start(Body), End(Body));

    /// <summary>
    /// A format button or shortcut: applies `edit` to the selection taken
    /// when the bar was pressed, or to the current one. Applied through the
    /// box's own edit, so undo works like any other edit.
    /// </summary>
    private void Format(Func<string, int, int, TextEdit> edit)
    {
        // Buttons other than Edit's are disabled while viewing, but a key
        // shortcut reaches the window regardless of which Format calls this.
        if (!Model.IsEditing) return;

        var body = Body;
        // A selection taken when the bar was pressed wins over the live one. It is cleared after
        // one use, so a later shortcut works on the current selection.
        var (start, end) = _barSelection ?? (Start(body), End(body));
        _barSelection = null;

        Apply(body, edit(body.Text ?? string.Empty, start, end));
        body.Focus();
    }

    /// <summary>
    /// Replaces the text and puts the selection where the caller says.
    /// Only the middle part that differs from the current text is replaced,
    /// so the unchanged start and end of the text are left as they are.
    /// </summary>
    private static void Apply(TextBox body, TextEdit edit)
    {
        var old = body.Text ?? string.Empty;
        if (edit.Text != old)
        {
            // Skip the common prefix and suffix, so only the middle is replaced. With "a b c"
            // becoming "a **b** c", start = 2 and end = 2, so old[2..3] "b" becomes new[2..7]
            // "**b**".
            var start = 0;
            while (start < old.Length && start < edit.Text.Length && old[start] == edit.Text[start]) start++;
            var end = 0;
            // The bounds stop the suffix from running into the prefix when the texts overlap. With
            // "aa" becoming "aaa", start = 2 and end stays 0, so an empty range at 2 becomes "a".
            while (end < old.Length - start && end < edit.Text.Length - start
                && old[old.Length - 1 - end] == edit.Text[edit.Text.Length - 1 - end]) end++;

            // Select the differing range, then type over it through SelectedText, so the change is
            // one ordinary edit for undo.
            Select(body, start, old.Length - end);
            body.SelectedText = edit.Text[start..(edit.Text.Length - end)];
        }

        // The caller's selection is set last, since the replacement leaves the caret just after
        // the inserted text.
        Select(body, edit.SelectionStart, edit.SelectionEnd);
    }

    private static void Select(TextBox body, int start, int end)
    {
        body.SelectionStart = start;
        body.SelectionEnd = end;
    }

    /// <summary>
    /// The text body's own shortcuts - formatting, and the rest of a list item
    /// following Enter. While viewing, the window is a reader and Primary+A
    /// copies the whole note; the formatting shortcuts are off.
    /// </summary>
    private bool HandleTextKey(KeyEventArgs e)
    {
        if (e.Key == Key.V && e.KeyModifiers == Shortcuts.Primary)
        {
            _ = PasteAsync(e.Source as TextBox);
            return true;
        }

        if (Model.IsViewing)
        {
            if (e.Key == Key.A && e.KeyModifiers == Shortcuts.Primary)
                // Copy every word only where no box holds the caret; a box
                // with the focus keeps the keystroke for itself.
                if (FocusManager?.GetFocusedElement() is not TextBox)
                    _ = CopyAllAsync();
                else
                    return false;
            else
                return false;

            // True marks the key as handled; false lets the focused box keep it.
            return true;
        }

        if (FocusManager?.GetFocusedElement() is not TextBox { Name: "BodyBox" } body) return false;

        if (e.KeyModifiers == Shortcuts.Primary && e.Key is Key.B or Key.I)
        {
            // Drop any selection left from a bar press that never became a click, so the shortcut
            // formats what is selected now.
            _barSelection = null;
            Format((text, start, end) => NoteEdits.ToggleWrap(text, start, end,
                e.Key == Key.B ? "**" : "*"));
            return true;
        }

        // Only a bare Enter with no selection continues a list. A null from ContinueList leaves
        // the key unhandled, so the box inserts its usual newline.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && Start(body) == End(body)
            && NoteEdits.ContinueList(body.Text ?? string.Empty, body.CaretIndex, body.NewLine) is { } next)
        {
            StartTyping();
            Apply(body, next);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Files or an image on the clipboard are attached, as a drop attaches them; anything else is
    /// the focused box's own text paste.
    /// </summary>
    private async Task PasteAsync(TextBox? box)
    {
        if (Clipboard is not { } clipboard) return;

        if (await clipboard.TryGetFilesAsync() is { Length: > 0 } files)
            await Model.AddFilesAsync(files);
        else if (await clipboard.TryGetBitmapAsync() is { } bitmap)
            using (bitmap)
                await Model.AddBitmapAsync(bitmap);
        else
            box?.Paste();
    }

    private async void OnShareClicked(object? sender, RoutedEventArgs e)
    {
        if (Sharing is not { } sharing) return;

        // Write out pending edits first, so the shared note holds what is on screen.
        Model.Flush();
        // No icon flash unless the copy succeeded.
        if (!await sharing.CopyAsync(this, Model.Id)) return;

        Flash(nameof(ShareIcon), nameof(SharedIcon));
    }

    /// <summary>
    /// Swaps one pair of stacked icons for a moment, then back — the way the
    /// app confirms a copy without a window of its own to say so.
    /// </summary>
    private void Flash(string icon, string done)
    {
        if (this.FindControl<Control>(icon) is not { } normal
            || this.FindControl<Control>(done) is not { } check) return;

        normal.IsVisible = false;
        check.IsVisible = true;

        // The icons swap back after 1.2 seconds, on the UI thread.
        DispatcherTimer.RunOnce(() =>
        {
            normal.IsVisible = true;
            check.IsVisible = false;
        }, TimeSpan.FromSeconds(1.2));
    }

    private void OnCopyAllClicked(object? sender, RoutedEventArgs e) => _ = CopyAllAsync();

    private async Task CopyAllAsync()
    {
        // Without a clipboard, nothing is copied and no flash is shown.
        if (Clipboard is not { } clipboard) return;

        await clipboard.SetTextAsync(Model.Text);
        Flash(nameof(CopyIcon), nameof(CopiedIcon));
    }
}
