/*
 * Tests the edge stack's view model and window over a real SQLite file. It covers creating through
 * the plus command, paging, tag and colour filters, reordering, moving between pages, undoing a
 * delete, sliding in and out, and dragging by a card's handle in a headless window. The open
 * callback records ids. The new-sticker callback records the request, creates the sticker itself
 * with the request's colour, page and tags, and records it as opened. Make creates a titled
 * sticker, and Titles reads the thumbnails in display order, which the tests show as newest first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using Belvarix.Ui.Views;

namespace Belvarix.Tests;

/// <summary>The edge stack over a real sticker file, joined as StickerHost joins it.</summary>
public sealed class StackTests : IDisposable
{
    /// <summary>
    /// A Guid in the name keeps each test instance's folder unique; the constructor creates it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"belvarix-stack-{Guid.NewGuid():N}");
    private readonly BelvarixDatabase _database;
    private readonly StickerService _stickers;
    private readonly List<Guid> _opened = [];
    private readonly List<NewStickerRequest> _requests = [];
    private readonly SettingsService _settings;
    private readonly StickerStackViewModel _stack;

    public StackTests()
    {
        Directory.CreateDirectory(_folder);
        _database = new BelvarixDatabase(Path.Combine(_folder, "belvarix.db"));
        // No clock is given, so these services use whatever time source they use by default.
        _stickers = new StickerService(new SqliteStickerStore(_database, new JsonPayloadCodec()));
        _stickers.Load();
        _settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        var attachments = new AttachmentService(new SqliteAttachmentStore(_database));
        attachments.Load(_stickers.Tombstones());
        // The registry has room for 3 reminders, and no test here fires any.
        _stack = new StickerStackViewModel(_stickers, _settings, new ReminderRegistry(3), _opened.Add,
            request => { _requests.Add(request); _opened.Add(_stickers.Create(request.Color, request.Page, request.Tags).Id); },
            () => { }, attachments);
    }

    public void Dispose()
    {
        _database.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Creates, then updates the title, and returns the updated sticker, so the caller holds the
    /// stored payload.
    /// </summary>
    private Sticker Make(string title, StickerColor color = StickerColor.Yellow, int page = 0, params string[] tags)
    {
        var sticker = _stickers.Create(color, page, tags);
        return _stickers.Update(sticker.Id, sticker.Payload with { Title = title });
    }

    private string[] Titles() => _stack.Thumbnails.Select(card => card.Title).ToArray();

    [AvaloniaFact]
    public void PlusCreatesOnTheCurrentPageInTheFilterColourAndOpensIt()
    {
        Make("zero");
        Make("first", page: 1);
        // Showing page 1 and switching on the teal filter make the plus command ask for a teal
        // sticker on page 1.
        _stack.PageDots.Single(dot => dot.Page == 1).ShowCommand.Execute(null);
        _stack.Colors.Single(swatch => swatch.Color == StickerColor.Teal).ToggleCommand.Execute(null);

        _stack.NewStickerCommand.Execute(null);

        var request = Assert.Single(_requests);
        Assert.Equal((StickerColor.Teal, 1), (request.Color, request.Page));
        var created = _stickers.Find(Assert.Single(_opened))!;
        Assert.Equal((StickerColor.Teal, 1), (created.Payload.Color, created.Payload.Page));
        // The new sticker becomes the first thumbnail.
        Assert.Equal(created.Id, _stack.Thumbnails[0].Id);
    }

    [AvaloniaFact]
    public void PagesShowTheirOwnCardsAndAFullPageDrawsItsCardsCloser()
    {
        Make("a"); Make("b"); Make("c");
        Make("other", page: 1);
        // Capacity 2 with three cards on page 0 overfills the page. The cards then share the
        // height of two slots: 2 * 78 = 156, divided by 3 gives 52 each. Page 1's single card
        // keeps the full 78.
        _stack.Capacity = 2;

        Assert.Equal(["c", "b", "a"], Titles());
        Assert.Equal([true, false], _stack.PageDots.Select(dot => dot.IsCurrent));
        Assert.Equal(2 * 78, _stack.CardsHeight, 3);
        Assert.Equal(52, _stack.SlotHeight, 3);

        _stack.PageDots[1].ShowCommand.Execute(null);
        Assert.Equal(["other"], Titles());
        Assert.Equal(78, _stack.SlotHeight);

        // The last card leaving a page hands the stack to the page before.
        _stack.MoveToPage(_stack.Thumbnails[0].Id, 0);
        // The only card on page 1 moves to page 0. Page 1 empties, the stack falls back to page 0,
        // and with one page left no dots are shown.
        Assert.Equal(0, _stack.Page);
        Assert.Empty(_stack.PageDots);
    }

    [AvaloniaFact]
    public void FilterNarrowsByTagAndColourAndResets()
    {
        // The second card's tag is "Home", yet the "home" filter below matches it too, so tag
        // matching here ignores case.
        Make("home blue", StickerColor.Blue, 0, "home");
        Make("home rose", StickerColor.Rose, 0, "Home");
        Make("work blue", StickerColor.Blue, 0, "work");

        _stack.Tags.Single(tag => tag.Name == "home").ToggleCommand.Execute(null);
        Assert.Equal(["home rose", "home blue"], Titles());
        _stack.Colors.Single(swatch => swatch.Color == StickerColor.Blue).ToggleCommand.Execute(null);
        Assert.Equal(["home blue"], Titles());
        Assert.True(_stack.IsFilterActive);
        // With a filter on, the request takes the filter's colour and tag and the current page.
        var request = _stack.NewRequest();
        Assert.Equal((StickerColor.Blue, 0), (request.Color, request.Page));
        Assert.Equal(["home"], request.Tags);

        // After these two toggles no card matches, so the stack shows its no-match state instead
        // of cards.
        _stack.Colors.Single(swatch => swatch.Color == StickerColor.Green).ToggleCommand.Execute(null);
        _stack.Colors.Single(swatch => swatch.Color == StickerColor.Blue).ToggleCommand.Execute(null);
        Assert.True(_stack.ShowNoMatch);

        _stack.ResetFilterCommand.Execute(null);
        Assert.Equal(3, _stack.Thumbnails.Count);
        Assert.False(_stack.IsFilterActive || _stack.ShowNoMatch);
    }

    [AvaloniaFact]
    public void DraggedCardLandsInItsNewPlaceAndMovesToAPage()
    {
        var a = Make("a");
        Make("b");
        Make("c");
        Make("far", page: 2);

        // Move puts the card at the given index of the current page: first to the top, then
        // second.
        _stack.Move(a.Id, 0);
        Assert.Equal(["a", "c", "b"], Titles());
        _stack.Move(a.Id, 1);
        Assert.Equal(["c", "a", "b"], Titles());

        // OtherPages lists pages other than the current one that hold cards, here just page 2.
        Assert.Equal([2], _stack.OtherPages);
        _stack.MoveToPage(a.Id, 2);
        Assert.Equal(["c", "b"], Titles());
        Assert.Equal(2, _stickers.Find(a.Id)!.Payload.Page);
        // The top card moves to a new page numbered one past the highest, so the dots become 0, 2
        // and 3.
        _stack.MoveToNewPage(_stack.Thumbnails[0].Id);
        Assert.Equal([0, 2, 3], _stack.PageDots.Select(dot => dot.Page));
        Assert.False(_stack.CanMoveToNewPage);
    }

    [AvaloniaFact]
    public void DeletedCardComesBackWithUndo()
    {
        var kept = Make("kept");
        var gone = Make("gone");

        // Deleting removes the card at once and offers undo.
        _stack.DeleteCommand.Execute(gone.Id);
        Assert.Equal(["kept"], Titles());
        Assert.True(_stack.ShowUndo);

        // Undo restores the card at its former top position with its payload intact.
        _stack.UndoDeleteCommand.Execute(null);
        Assert.False(_stack.ShowUndo);
        Assert.Equal(["gone", "kept"], Titles());
        Assert.Equal("gone", _stickers.Find(gone.Id)!.Payload.Title);
        Assert.Equal(kept.Id, _stack.Thumbnails[1].Id);
    }

    [AvaloniaFact]
    public async Task StackSlidesInShowingThePageAndSlidesOutOfSight()
    {
        Make("a");
        var window = new StickerStackWindow { DataContext = _stack };
        var panel = window.FindControl<StackPanel>("Stack")!;

        window.SlideIn();
        Assert.True(window.IsVisible);
        // Jobs run, one render tick is forced, then jobs run again, so the slide-in has applied
        // the shown class before the check.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains(StickerStackWindow.ShownClass, panel.Classes);
        Assert.Single(window.FindControl<ItemsControl>("Cards")!.ItemsSource!.Cast<object>());

        window.SlideOut();
        Assert.False(panel.Classes.Contains(StickerStackWindow.ShownClass));
        // The shown class goes away at once, but the window hides only later; 400 ms of real time
        // lets the slide finish first.
        await Task.Delay(400, TestContext.Current.CancellationToken);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task CardDraggedByItsHandleLandsInItsNewPlaceOrOnThePageItFlipsTo()
    {
        Make("a"); Make("b"); Make("c");
        Make("far", page: 1);
        // A height of 700 gives the three cards room to lay out with measurable handles.
        var window = new StickerStackWindow { DataContext = _stack, Height = 700 };
        window.SlideIn();
        // Two rounds of tick, jobs and a 300 ms wait let the slide-in settle, so the handle
        // positions read below are final.
        for (var i = 0; i < 2; i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(300, TestContext.Current.CancellationToken);
        }
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        var handles = window.GetVisualDescendants().OfType<Border>().Where(border => border.Name == "Handle").ToList();
        // A point 6 by 20 into the top card's handle, in window coordinates.
        var top = handles[0].TranslatePoint(new Point(6, 20), window)!.Value;

        window.MouseDown(top, MouseButton.Left);
        Assert.True(_stack.IsDragging);
        // The drag moves in two 80 px steps. Dropping 160 px below the start takes the top card
        // "c" from the first place to the last, giving b, a, c.
        window.MouseMove(top + new Point(0, 80));
        window.MouseMove(top + new Point(0, 160));
        window.MouseUp(top + new Point(0, 160), MouseButton.Left);

        Assert.Equal(["b", "a", "c"], Titles());
        Assert.False(_stack.IsDragging);

        // Held below the last card, the card flips the stack to the next page and lands there,
        // while the setting is on.
        async Task<int> HoldBelowTheCards()
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var last = window.GetVisualDescendants().OfType<Border>().Last(border => border.Name == "Handle").TranslatePoint(new Point(6, 20), window)!.Value;
            window.MouseDown(last, MouseButton.Left);
            window.MouseMove(last + new Point(0, 60));
            await Task.Delay(900, TestContext.Current.CancellationToken);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var page = _stack.Page;
            window.MouseUp(last + new Point(0, 60), MouseButton.Left);
            return page;
        }
        // With flipping off the stack stays on page 0. With it on, the hold flips to page 1, and
        // the dropped card "c" lands there below "far".
        _settings.Update(_settings.Current with { FlipPageOnDragEdge = false });
        Assert.Equal(0, await HoldBelowTheCards());
        _settings.Update(_settings.Current with { FlipPageOnDragEdge = true });
        Assert.Equal(1, await HoldBelowTheCards());
        Assert.Equal(["far", "c"], Titles());
    }
}
