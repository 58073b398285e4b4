namespace Belvarix.Core.Model;

/// <summary>
/// The recorded decision for one occurrence of a sticker, the durable ledger
/// behind occurrence state.
/// </summary>
public sealed record ReminderLogEntry(
    Guid StickerId,
    DateTimeOffset Occurrence,
    ReminderOutcome Outcome,
    DateTimeOffset DecidedAt);
