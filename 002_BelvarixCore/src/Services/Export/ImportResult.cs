namespace Belvarix.Core.Services.Export;

/// <summary>
/// Counts per imported note: each lands in exactly one of the four outcomes.
/// </summary>
public sealed record ImportResult(int Added, int Updated, int Unchanged, int Skipped);
