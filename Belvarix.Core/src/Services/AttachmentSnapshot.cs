using Belvarix.Core.Model;
using Belvarix.Core.Services.Export;

namespace Belvarix.Core.Services;

/// <summary>The attachments of every sticker at one moment, with a reader of their bytes.</summary>
public sealed class AttachmentSnapshot(
    IReadOnlyDictionary<Guid, IReadOnlyList<AttachmentInfo>> attachments,
    Func<Guid, byte[]?> read) : IAttachmentSource
{
    /// <summary>No attachments at all.</summary>
    public static AttachmentSnapshot Empty { get; } = new(new Dictionary<Guid, IReadOnlyList<AttachmentInfo>>(), _ => null);

    public IReadOnlyList<AttachmentInfo> For(Guid stickerId) =>
        attachments.TryGetValue(stickerId, out var list) ? list : [];

    /// <summary>An attachment whose bytes have not arrived yet reads as empty.</summary>
    public byte[] ReadData(Guid id) => read(id) ?? [];
}
