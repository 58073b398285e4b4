namespace Belvarix.Core.Services.Export;

/// <summary>
/// What one export pass did: notes written, files moved to the Deleted folder, and the number of
/// live stickers the folder now holds.
/// </summary>
public sealed record ExportResult(int Written, int Moved, int Count);
