using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>How the attachments are stored.</summary>
public interface IAttachmentStore
{
    /// <summary>All stored attachments.</summary>
    IReadOnlyList<StoredAttachment> LoadAll();

    /// <summary>Saves an attachment with its content and thumbnail.</summary>
    void Save(AttachmentInfo info, byte[] data, byte[]? thumbnail);

    /// <summary>Saves the description and thumbnail of an attachment.</summary>
    void SaveMeta(AttachmentInfo info, byte[]? thumbnail);

    /// <summary>Saves the content of an attachment.</summary>
    void SaveData(Guid id, byte[] data);

    /// <summary>Whether the content of an attachment is present.</summary>
    bool HasData(Guid id);

    /// <summary>Content of an attachment.</summary>
    byte[]? ReadData(Guid id);

    /// <summary>Thumbnail of an attachment.</summary>
    byte[]? ReadThumbnail(Guid id);

    /// <summary>Marks an attachment as deleted.</summary>
    void MarkDeleted(Guid id, DateTimeOffset at);

    /// <summary>Brings a deleted attachment back.</summary>
    void Restore(Guid id, DateTimeOffset at);

    /// <summary>Removes an attachment for good.</summary>
    void Purge(Guid id);
}
