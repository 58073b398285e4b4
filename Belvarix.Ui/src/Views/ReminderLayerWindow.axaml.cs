/*
 * Hosts reminder cards docked against the window's right edge and keeps the window's hit region
 * matched to the parts of them now on screen, so clicks elsewhere fall through. Pointer movement,
 * SetSummoned and the view model's RevealRequested and Relaid events mark cards active or schedule
 * later changes as deadlines in per-card dictionaries. A 25 ms DispatcherTimer runs only while any
 * deadline is pending; it expires them and recomputes the region. The region goes to Chrome only
 * when the rectangle list differs from the last one sent.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belvarix.Ui.Platform;
using Belvarix.Ui.ViewModels;
using System.Linq;

namespace Belvarix.Ui.Views;

/// <summary>
/// 浮盘图层：承载最前的小浮盘卡片，并随屏幕命中区域穿透点击。
/// </summary>
public partial class ReminderLayerWindow : Window
{
    /// <summary>
    /// Shortest time a hovered card stays extended, counted from when hovering began, not from when
    /// the pointer left.
    /// </summary>
    private static readonly TimeSpan MinExtendTime = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// How long a revealed card stays active before the timer retracts it.
    /// </summary>
    private static readonly TimeSpan RevealHold = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// After a card turns inactive, its hit region keeps full width for this long.
    /// </summary>
    private static readonly TimeSpan RetractGrace = TimeSpan.FromMilliseconds(420);
    /// <summary>
    /// How long after a re-layout the hit region spans both a moved card's old and new positions.
    /// </summary>
    private static readonly TimeSpan MoveGrace = TimeSpan.FromMilliseconds(340);
    /// <summary>
    /// Padding added on every side of each hit rectangle, in device-independent units.
    /// </summary>
    private const double RegionMargin = 22;
    /// <summary>
    /// Started through Kick; OnTick stops it once all three deadline dictionaries are empty.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    /// <summary>
    /// Cards that are active and when they should turn inactive.
    /// </summary>
    private readonly Dictionary<StickerThumbnailViewModel, DateTime> _retractAt = [];
    /// <summary>
    /// Cards already inactive whose hit region stays full width until the given time.
    /// </summary>
    private readonly Dictionary<StickerThumbnailViewModel, DateTime> _wideUntil = [];
    /// <summary>
    /// Previous top of a card that moved in a re-layout, with the time that old position stops
    /// counting.
    /// </summary>
    private readonly Dictionary<StickerThumbnailViewModel, (double Top, DateTime Until)> _moves = [];
    /// <summary>
    /// Last LayerTop seen per card; OnRelaid compares against it to detect moves.
    /// </summary>
    private readonly Dictionary<StickerThumbnailViewModel, double> _tops = [];
    /// <summary>
    /// Last region sent to Chrome; null forces the next UpdateRegion to send even an identical
    /// list.
    /// </summary>
    private List<PixelRect>? _lastRects;
    private ReminderLayerViewModel? _model;
    private bool _summoned;
    private StickerThumbnailViewModel? _hovered;
    private DateTime _hoveredSince;

    /// <summary>
    /// 对应的窗口特性接口。
    /// </summary>
    public IWindowChrome? Chrome { get; set; }

    public ReminderLayerWindow()
    {
        InitializeComponent();
        _timer.Tick += OnTick;
    }

    private static double CardWidth => StickerThumbnailViewModel.CardWidth;
    private static double CardHeight => StickerThumbnailViewModel.CardHeight;
    /// <summary>
    /// Cards are right-aligned, so a fully extended card starts one card width left of the window's
    /// right edge.
    /// </summary>
    private double CardLeft => Width - CardWidth;

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model first, or its events would keep driving this window after
        // the switch.
        if (_model is not null)
        {
            _model.Relaid -= OnRelaid;
            _model.RevealRequested -= Reveal;
        }

        _model = DataContext as ReminderLayerViewModel;
        if (_model is not null)
        {
            _model.Relaid += OnRelaid;
            _model.RevealRequested += Reveal;
        }
    }

    /// <inheritdoc />
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Reminder);
        // Cleared so the region is sent again once Chrome has applied the window profile.
        _lastRects = null;
        UpdateRegion();
    }

    /// <inheritdoc />
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        TrackHover(e.GetPosition(this));
    }

    /// <inheritdoc />
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving the window ends any hover, which schedules that card's retraction.
        SetHovered(null);
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }

    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // 按钮另有命令，点到按钮不双开。
        if (sender is not Control { DataContext: StickerThumbnailViewModel card } ||
            _model is null ||
            _model.IsLeaving(card) ||
            !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The true argument includes the source itself, so pressing a Button directly is also
        // skipped.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        _model.OpenCommand.Execute(card.Id);
    }

    /// <summary>
    /// 召唤态切换：召唤时全员外移显形，撤离后按贴边时的停留重新隐入。
    /// </summary>
    public void SetSummoned(bool summoned)
    {
        // Repeated calls with the same value return early and leave pending deadlines untouched.
        if (_summoned == summoned)
        {
            return;
        }

        _summoned = summoned;
        if (_model is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var card in _model.Cards)
        {
            if (!card.IsPlaced || _model.IsLeaving(card))
            {
                continue;
            }

            _retractAt.Remove(card);
            // When unsummoning, the hovered card is skipped and stays active; its retraction is
            // scheduled when hover ends.
            if (summoned)
            {
                _wideUntil.Remove(card);
                card.IsActive = true;
            }
            else if (card != _hovered)
            {
                // 撤离不能是瞬间的：到贴边边缘缩进里停留片刻再软化。
                card.IsActive = false;
                _wideUntil[card] = now + RetractGrace;
            }
        }

        UpdateRegion();
        Kick();
    }

    private void Reveal(StickerThumbnailViewModel card)
    {
        // The region is widened before the slide starts so the card can be clicked at once.
        _wideUntil.Remove(card);
        card.IsActive = true;
        UpdateRegion();
        // SlideOffset is reset inside two nested animation-frame callbacks, so it changes in a
        // later frame than the activation.
        RequestAnimationFrame(_ => RequestAnimationFrame(_ => card.SlideOffset = 0));
        // Unless the card is hovered by then or the layer is summoned, OnTick retracts it once
        // this time passes.
        _retractAt[card] = DateTime.UtcNow + RevealHold;
        Kick();
    }

    /// <summary>
    /// 托盘只在悬停卡片上时拉伸露出分隔条与分隔键，离开后停留片刻再收回。
    /// </summary>
    private void TrackHover(Point position)
    {
        if (_model is null)
        {
            return;
        }

        StickerThumbnailViewModel? hit = null;
        foreach (var card in _model.Cards)
        {
            if (!card.IsPlaced || _model.IsLeaving(card))
            {
                continue;
            }

            // Hovered or active cards are hit across the full card width; resting cards only on
            // the VisibleEdge strip at the right. With a CardWidth of 200 and VisibleEdge of 12, a
            // resting card counts only for X at or beyond CardLeft + 188.
            var left = card == _hovered || card.IsActive ? CardLeft : CardLeft + CardWidth - StickerThumbnailViewModel.VisibleEdge;
            if (position.X >= left && position.Y >= card.LayerTop && position.Y < card.LayerTop + CardHeight)
            {
                hit = card;
                // The first matching card in Cards order wins.
                break;
            }
        }

        SetHovered(hit);
    }

    private void SetHovered(StickerThumbnailViewModel? card)
    {
        if (card == _hovered)
        {
            return;
        }

        // 触发太快会让人搞不清是自己点中了哪张：拉伸至少维持 MinExtendTime。
        if (_hovered is not null)
        {
            var floor = _hoveredSince + MinExtendTime;
            var now = DateTime.UtcNow;
            // Hover began at t: leaving at t+100 ms retracts at t+300 ms; leaving at t+500 ms
            // retracts on the next tick.
            _retractAt[_hovered] = floor > now ? floor : now;
        }

        _hovered = card;
        if (card is not null)
        {
            // A newly hovered card cancels any pending retraction or grace period of its own.
            _retractAt.Remove(card);
            _wideUntil.Remove(card);
            card.IsActive = true;
            _hoveredSince = DateTime.UtcNow;
            UpdateRegion();
        }

        // Always kicked so the previous card's new deadline gets processed.
        Kick();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // Snapshots allow removing entries while iterating.
        foreach (var entry in _retractAt.ToList())
        {
            // While summoned, due entries stay in place and keep the timer running.
            if (entry.Value > now || _summoned)
            {
                continue;
            }

            _retractAt.Remove(entry.Key);
            // A hovered card just loses its deadline and stays active.
            if (entry.Key != _hovered)
            {
                entry.Key.IsActive = false;
                // 托盘再停一个剩余时间，与卡片的贴边滑出同拍收回。
                _wideUntil[entry.Key] = now + RetractGrace;
            }
        }

        foreach (var entry in _wideUntil.ToList())
        {
            if (entry.Value <= now)
            {
                _wideUntil.Remove(entry.Key);
            }
        }

        foreach (var entry in _moves.ToList().Where(entry => entry.Value.Until <= now))
        {
            _moves.Remove(entry.Key);
        }

        UpdateRegion();
        // Nothing is pending, so the timer stops until the next Kick.
        if (_retractAt.Count == 0 && _wideUntil.Count == 0 && _moves.Count == 0)
        {
            _timer.Stop();
        }
    }

    private void OnRelaid()
    {
        if (_model is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var present = _model.Cards.ToHashSet();
        // Drops state for cards no longer in Cards so the dictionaries do not hold removed cards.
        Forget(_retractAt, present);
        Forget(_wideUntil, present);
        Forget(_moves, present);
        Forget(_tops, present);
        if (_hovered is not null && !present.Contains(_hovered))
        {
            _hovered = null;
        }

        foreach (var card in _model.Cards)
        {
            // 清空操作会整体重排，只为真正移动了位置的卡片拉出“垫一下”的过渡。
            if (_tops.TryGetValue(card, out var previous) && Math.Abs(previous - card.LayerTop) > 0.5)
            {
                // A card going from top 100 to 180 gets a hit region spanning 100 through 180 +
                // CardHeight until MoveGrace expires; a card seen for the first time has no
                // previous top and no move.
                _moves[card] = (previous, now + MoveGrace);
            }

            _tops[card] = card.LayerTop;
        }

        UpdateRegion();
        if (_moves.Count > 0)
        {
            Kick();
        }
    }

    /// <summary>
    /// 命中区域取每张卡片的当前可见部分；移动中的卡片取新旧矩形之并，让停泊
    /// 动画经过时鼠标在路上也能接住这一格，不会被预清空点击穿出去。
    /// </summary>
    private void UpdateRegion()
    {
        if (_model is null)
        {
            return;
        }

        // Unlike hover tracking, leaving cards still get a rectangle while placed.
        var rects = new List<PixelRect>();
        foreach (var card in _model.Cards)
        {
            if (!card.IsPlaced)
            {
                continue;
            }

            var left = card.IsActive || _wideUntil.ContainsKey(card) ? CardLeft : CardLeft + CardWidth - StickerThumbnailViewModel.VisibleEdge;
            var top = card.LayerTop;
            var bottom = top + CardHeight;
            if (_moves.TryGetValue(card, out var move))
            {
                top = Math.Min(top, move.Top);
                bottom = Math.Max(bottom, move.Top + CardHeight);
            }

            // Each rectangle runs from the visible left edge to the window's right edge; a fully
            // extended card gives CardWidth + 44 wide and CardHeight + 44 tall.
            var rect = new Rect(left - RegionMargin, top - RegionMargin, Width - left + RegionMargin * 2, bottom - top + RegionMargin * 2);
            // Converted to device pixels using the window's RenderScaling.
            rects.Add(PixelRect.FromRect(rect, RenderScaling));
        }

        // OnTick calls this every 25 ms, so an unchanged region is not sent again.
        if (_lastRects is not null && _lastRects.SequenceEqual(rects))
        {
            return;
        }

        _lastRects = rects;
        Chrome?.SetHitRegion(this, rects);
    }

    private void Kick()
    {
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// 清掉卡片已删除或已离场后残留的记录，字典只保留在场卡片。
    /// </summary>
    private static void Forget<T>(Dictionary<StickerThumbnailViewModel, T> map, HashSet<StickerThumbnailViewModel> present)
    {
        // Keys are copied because entries are removed during the loop.
        foreach (var card in map.Keys.ToList())
        {
            if (!present.Contains(card))
            {
                map.Remove(card);
            }
        }
    }
}
