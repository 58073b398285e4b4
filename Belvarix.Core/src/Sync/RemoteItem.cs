namespace Belvarix.Core.Sync;

/// <summary>
/// One bridge line turned into routing: the part of it the vault layer acts on,
/// with the envelope kept intact in <see cref="Blob"/>.
///
/// <para><b>Seq</b> is the bridge's value, read from the outer frame. A line marked
/// <c>deleted:true</c> carries no <c>blob</c> and is what a tombstone becomes here.</para>
/// </summary>
public sealed record RemoteItem(
    string Kind,
    string Id,
    long Seq,
    bool Deleted,
    byte[]? Blob);

/// <summary>One page of a pull, and the caller's next cursor.</summary>
public sealed record RemotePage(
    IReadOnlyList<RemoteItem> Items,
    long LastSeq,
    bool HasMore);

/// <summary>One local change to send, with the sequence it was based on.</summary>
public sealed record OutgoingItem(
    string Kind,
    string Id,
    long BaseSeq,
    bool Deleted,
    byte[]? Blob);

/// <summary>What a push got accepted (id to its new sequence), what conflicted, and the newest sequence.</summary>
public sealed record PushOutcome(
    IReadOnlyDictionary<string, long> Accepted,
    IReadOnlyList<RemoteItem> Conflicts,
    long LastSeq);
