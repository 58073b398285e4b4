using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Journal of reminders.</summary>
public interface IReminderLogStore
{
    /// <summary>
    /// Records one journal entry, such as a Done or Skipped outcome.
    /// </summary>
    void Save(ReminderLogEntry entry);

    /// <summary>
    /// Entries whose moments fall between from and to.
    /// </summary>
    IReadOnlyList<ReminderLogEntry> Load(DateTimeOffset from, DateTimeOffset to);

    /// <summary>Removes entries older than <paramref name="before"/>.</summary>
    void Prune(DateTimeOffset before);
}
