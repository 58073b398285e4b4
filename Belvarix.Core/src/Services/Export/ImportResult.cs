namespace Belvarix.Core.Services.Export;

/// <summary>How an import ended.</summary>
public enum ImportOutcome
{
    /// <summary>The folder was read.</summary>
    Done,
    /// <summary>The folder holds no notes; nothing was read.</summary>
    NotFound
}

/// <summary>
/// Counts per imported note: each lands in exactly one of the four outcomes.
/// </summary>
public sealed record ImportResult(ImportOutcome Outcome, int Added, int Updated, int Unchanged, int Skipped);
