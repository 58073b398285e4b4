using Avalonia;
using Avalonia.Threading;
using Belvarix.Ui.Platform;

namespace Belvarix.Ui.Services;

/// <summary>
/// Noticing an intent is not reacting to noise: the pointer has to mean it for a few
/// frames before anything moves. A shorter dwell decides when a panel steps away.
/// </summary>
public sealed class EdgeHoverWatcher
{
    /// <summary>
    /// The zone and the panel area are widened by this many device pixels on every side before the
    /// pointer counts as gone, so a pointer resting on the border doesn't flicker the panel shut.
    /// </summary>
    private const int GraceMargin = 12;
    /// <summary>
    /// Every dwell is counted in whole ticks: with 80 ms, a 350 ms open delay takes five ticks
    /// inside the zone (400 ms) and a 250 ms close delay four ticks outside (320 ms).
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(80);

    private IScreenPointer _pointer;
    private readonly DispatcherTimer _timer;
    private bool _suspended;
    private TimeSpan _insideZone;
    private TimeSpan _outsideArea;
    private bool _awaitingVisit;
    private TimeSpan _patience;
    private TimeSpan _waited;

    public EdgeHoverWatcher(IScreenPointer pointer)
    {
        _pointer = pointer;
        _timer = new DispatcherTimer { Interval = PollInterval };
        OpenDelay = TimeSpan.FromMilliseconds(350);
        CloseDelay = TimeSpan.FromMilliseconds(250);
        PanelArea = () => null;
    }

    /// <summary>How long the pointer dwells before the panel comes out.</summary>
    public TimeSpan OpenDelay { get; set; }

    /// <summary>How long it must be away before the panel goes back in.</summary>
    public TimeSpan CloseDelay { get; set; }

    /// <summary>The strip on the right edge: the card stack, plus, when several stickers
    /// call, the ribbon above it.</summary>
    public PixelRect Zone { get; set; }

    /// <summary>The panel's own area, whatever portion of it is up, so opening it doesn't
    /// count as leaving it.</summary>
    public Func<PixelRect?> PanelArea { get; set; }

    /// <summary>An answer (or a message) is being written. Staying still is then not a
    /// verdict to take back: the panel stays until the sticker answers in full.</summary>
    public bool HoldOpen { get; set; }

    /// <summary>While a panel is covering the area, never open another. Covering, not
    /// merely open: a panel that just came out is still moving into place, and the idle
    /// timer would step it straight back in while it travels.</summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            if (_suspended == value)
            {
                return;
            }
            _suspended = value;
            // A detail covering the area has taken the space over: without this, the
            // moment the reader leaves it the panel's own pointer leaves, and it steps
            // away over the very detail that was opened to be read.
            if (_suspended)
            {
                Close();
            }
        }
    }

    public bool IsOpen { get; private set; }

    /// <summary>The panel came out because a sticker asked, not because the pointer
    /// reached the edge: the reader has to go to it, so it waits longer and the zone
    /// doesn't have to be inhabited for it to stay.</summary>
    public bool IsSummoned { get; private set; }

    public event Action? Opened;
    public event Action? Closed;

    public void Start()
    {
        // Calling Start twice would attach the handler twice and count every tick double.
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    public void Summon(TimeSpan patience)
    {
        _patience = patience;
        _waited = TimeSpan.Zero;
        _awaitingVisit = true;
        _insideZone = TimeSpan.Zero;
        _outsideArea = TimeSpan.Zero;
        // Already summoned and open: only the counters above were reset, so the patience starts
        // again without another Opened.
        if (IsOpen && IsSummoned)
        {
            return; // a further ring pushes the deadline, it doesn't reopen anything
        }
        // Open because the pointer dwelt: Closed then Opened is raised so listeners can take it
        // again as a summoned panel.
        if (IsOpen)
        {
            IsOpen = false;
            Closed?.Invoke(); // the panel widens into an answer panel from the same edge
        }
        IsSummoned = true;
        IsOpen = true;
        Opened?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        IsOpen = false;
        IsSummoned = false;
        _awaitingVisit = false;
        _insideZone = TimeSpan.Zero;
        _outsideArea = TimeSpan.Zero;
        Closed?.Invoke();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Suspended only blocks opening; a panel already open is still watched so it can close.
        if (_suspended && !IsOpen)
        {
            return;
        }

        var pointer = _pointer.GetPosition();

        if (!IsOpen)
        {
            // Leaving the zone for a single tick starts the dwell over: the time must be spent
            // inside in one stretch.
            if (Zone.Contains(pointer))
            {
                _insideZone += PollInterval;
                if (_insideZone >= OpenDelay)
                {
                    _insideZone = TimeSpan.Zero;
                    IsOpen = true;
                    Opened?.Invoke();
                }
            }
            else
            {
                _insideZone = TimeSpan.Zero;
            }
            return;
        }

        // With no panel area reported, only the zone counts as inside.
        var grace = Inflate(PanelArea() is { } area ? area.Union(Zone) : Zone, GraceMargin);

        if (_awaitingVisit)
        {
            // Reaching the panel is the whole point of a summon, so here the panel never
            // closes because the reader is away from its zone; only running out of
            // patience closes it.
            if (grace.Contains(pointer))
            {
                // Once reached, the summoned panel is treated like one opened from the edge and
                // closes after CloseDelay away.
                _awaitingVisit = false;
                return;
            }
            // While HoldOpen is set, patience isn't spent at all, so the summoned panel waits as
            // long as the writing takes.
            if (!HoldOpen)
            {
                _waited += PollInterval;
                if (_waited >= _patience)
                {
                    Close();
                }
            }
            return;
        }

        // Any tick back inside restarts the close count, so only an unbroken stretch away closes
        // the panel.
        if (HoldOpen || grace.Contains(pointer))
        {
            _outsideArea = TimeSpan.Zero;
            return;
        }

        _outsideArea += PollInterval;
        if (_outsideArea >= CloseDelay)
        {
            Close();
        }
    }

    private static PixelRect Inflate(PixelRect rect, int margin)
        => new(rect.X - margin, rect.Y - margin, rect.Width + margin * 2, rect.Height + margin * 2);
}
