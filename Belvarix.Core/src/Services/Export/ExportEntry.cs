namespace Belvarix.Core.Services.Export;

/// <summary>A file in the export folder: its path, size and modification moment.</summary>
public sealed record ExportEntry(string Path, long Size, DateTimeOffset Modified);
