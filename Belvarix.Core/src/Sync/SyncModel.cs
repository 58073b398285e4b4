using System.Text.Json.Serialization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

/// <summary>Category of the synchronization record.</summary>
/// <remarks>
/// The attachment has its own record, separate from the note, so that it is synchronized
/// on its own.
/// </remarks>
public static class ItemKinds
{
    public const string Sticker = "sticker";
    public const string Attachment = "attachment";

    /// <summary>Bridge key migration record.</summary>
    public const string Key = "key";
}

/// <summary>How and when the synchronization cycle began.</summary>
public enum SyncTrigger
{
    /// <summary>Button "Sync now".</summary>
    Button,
    /// <summary>
    /// Startup, Event and Edit cover the extra runs that SyncMode.OnEvents describes: after the
    /// start and after changes.
    /// </summary>
    Startup,
    Event,
    Edit,
}
