namespace Belvarix.Core.Sync;

/// <summary>
/// A bridge answered, or did not. <see cref="Code"/> is the machine's;
/// <see cref="Exception.Message"/> is its own sentence, for a person.
/// </summary>
public sealed class SyncException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary><c>offline</c>, <c>revoked</c>, <c>unauthorized</c>, …</summary>
    public string Code { get; } = code;

    /// <summary>How long to wait before trying again, when known.</summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>True when nothing answered; the vault still works locally.</summary>
    public bool Offline => Code is "offline";

    /// <summary>True when the bridge refuses this folder's key.</summary>
    public bool Revoked => Code is "revoked" or "unauthorized";
}
