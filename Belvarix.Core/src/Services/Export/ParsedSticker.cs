using Belvarix.Core.Model;

namespace Belvarix.Core.Services.Export;

/// <summary>
/// A sticker read back from a note file. <paramref name="Layout"/> is true when the file gave both
/// page and order, so the position can be used as it stands.
/// </summary>
public sealed record ParsedSticker(
    Guid? Id,
    DateTimeOffset? Updated,
    StickerPayload Payload,
    bool Layout,
    IReadOnlyList<ParsedAttachment>? Attachments)
{
    /// <summary>The attachments the file lists; empty when it lists none.</summary>
    public IReadOnlyList<ParsedAttachment> AttachmentList => Attachments ?? [];
}
