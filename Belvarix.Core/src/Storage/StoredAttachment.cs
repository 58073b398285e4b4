using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>An attachment as the store keeps it: deleted ones too, and whether its bytes are here.</summary>
public sealed record StoredAttachment(AttachmentInfo Info, bool Deleted, bool HasData);
