using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Task status storage.</summary>
public interface IReminderStateStore
{
    /// <summary>
    /// States keyed by sticker id, at most one per sticker.
    /// </summary>
    IReadOnlyDictionary<Guid, ReminderState> LoadAll();

    /// <summary>
    /// Stores this sticker's state under its id.
    /// </summary>
    void Save(Guid stickerId, ReminderState state);

    void Delete(Guid stickerId);

    /// <summary>Removes the states of all stickers not in <paramref name="keep"/>.</summary>
    void Prune(IReadOnlyCollection<Guid> keep);
}
