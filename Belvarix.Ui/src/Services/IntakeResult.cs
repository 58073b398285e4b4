using Belvarix.Core.Model;

namespace Belvarix.Ui.Services;

/// <summary>What an intake stored, and the message for what it refused (null when nothing was).</summary>
public sealed record IntakeResult(IReadOnlyList<AttachmentInfo> Added, string? Message);

/// <summary>What a file would be stored as: its type, and for a picture its thumbnail and size.</summary>
public sealed record AttachmentPreview(string Mime, byte[]? Thumbnail, int? Width, int? Height);
