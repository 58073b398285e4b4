using Belvarix.Core.Model;
using Belvarix.Core.Storage;
using Belvarix.Core.Sync;

namespace Belvarix.Core.Services;

/// <summary>How a task repeats.</summary>
public enum RepeatKind
{
    /// <summary>Does not repeat.</summary>
    None,
    /// <summary>Every day</summary>
    EveryDay,
    /// <summary>Working days.</summary>
    Weekdays,
    /// <summary>Selected days of the week.</summary>
    ByDays,
    /// <summary>Month.</summary>
    Monthly,
    /// <summary>Year.</summary>
    Yearly
}
