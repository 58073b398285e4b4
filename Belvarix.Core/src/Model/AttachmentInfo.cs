/*
 * Describes one file attached to a sticker, with derived helpers for image checks and display
 * extension.
 */
using System;
using System.IO;

namespace Belvarix.Core.Model;

public sealed record AttachmentInfo(
    Guid Id,
    Guid StickerId,
    string Name,
    string Mime,
    long Size,
    int? Width,
    int? Height,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public bool IsImage => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// "photo.jpeg" yields "JPEG"; a name with no extension yields an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
}
