namespace Belvarix.Core.Model;

/// <summary>The MIME type an attachment is stored under, from its file name's extension.</summary>
public static class AttachmentMime
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".bmp"] = "image/bmp", [".heic"] = "image/heic", [".heif"] = "image/heic",
        [".avif"] = "image/avif", [".txt"] = "text/plain", [".md"] = "text/markdown", [".pdf"] = "application/pdf",
        [".zip"] = "application/zip", [".json"] = "application/json",
    };

    /// <summary>An unknown extension is stored as plain bytes.</summary>
    public static string Of(string name) =>
        Types.TryGetValue(Path.GetExtension(name), out var mime) ? mime : "application/octet-stream";
}
