using Belvarix.Core.Model;
using Belvarix.Core.Sync;

namespace Belvarix.Core.Services;

/// <summary>What happens to the task today.</summary>
public enum ScheduleMark
{
    /// <summary>It has not yet matured.</summary>
    Upcoming,
    /// <summary>Ripe, waiting for resolution.</summary>
    Due,
    /// <summary>Done.</summary>
    Done,
    /// <summary>Repeat skipped.</summary>
    Skipped,
    /// <summary>Expired and was missed</summary>
    Passed
}
