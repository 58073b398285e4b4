namespace Belvarix.Ui.Services;

/// <summary>
/// Every reminder that has come due and still wants an answer. Bounded: several voices at
/// once is noise, so the overflow waits its turn and is shown as room opens.
/// </summary>
public sealed class ReminderRegistry
{
    private readonly List<ReminderFiring> _fired = new();
    private readonly List<ReminderFiring> _waiting = new();
    private int _capacity;

    /// <summary>
    /// Below one is raised to one, so at least one reminder always shows.
    /// </summary>
    public ReminderRegistry(int capacity) => _capacity = Math.Max(1, capacity);

    public IReadOnlyList<ReminderFiring> Fired => _fired;

    public event Action? Changed;

    /// <summary>A fired surface begins showing.</summary>
    public event Action<ReminderFiring>? Shown;

    public event Action<Guid>? Resolved;

    public bool IsFired(Guid id) => _fired.Exists(firing => firing.StickerId == id);

    public ReminderFiring? Find(Guid id) => _fired.Find(firing => firing.StickerId == id);

    public void Fire(ReminderFiring firing)
    {
        // One firing per sticker at a time: a repeat while showing or waiting is dropped, and
        // Changed is not raised.
        if (IsFired(firing.StickerId) || _waiting.Exists(waiting => waiting.StickerId == firing.StickerId))
        {
            return;
        }
        if (_fired.Count < _capacity)
        {
            Show(firing);
        }
        else
        {
            // The waiting list is first in, first out: Promote always takes its head.
            _waiting.Add(firing);
        }
        Changed?.Invoke();
    }

    /// <summary>A reminder that was answered leaves, and the room held for it goes to the
    /// next one waiting. A removal that removed nothing changes nothing.</summary>
    public void Resolve(Guid id)
    {
        // Non-short-circuiting +: both lists are always cleared of the id, whichever held it.
        if (_fired.RemoveAll(firing => firing.StickerId == id)
            + _waiting.RemoveAll(firing => firing.StickerId == id) == 0)
        {
            return;
        }
        // Resolved comes before Promote, so listeners see the room freed before the next
        // reminder's Shown.
        Resolved?.Invoke(id);
        Promote();
        Changed?.Invoke();
    }

    public void SetCapacity(int capacity)
    {
        // Lowering capacity hides nothing already shown; only raising it promotes waiting
        // reminders.
        _capacity = Math.Max(1, capacity);
        Promote();
        Changed?.Invoke();
    }

    private void Promote()
    {
        while (_fired.Count < _capacity && _waiting.Count > 0)
        {
            var next = _waiting[0];
            _waiting.RemoveAt(0);
            Show(next);
        }
    }

    /// <summary>The one way a surface begins showing (a first Fire or a promotion) — the
    /// single place Shown fires from.</summary>
    private void Show(ReminderFiring firing)
    {
        _fired.Add(firing);
        Shown?.Invoke(firing);
    }
}
