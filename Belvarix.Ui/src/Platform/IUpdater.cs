namespace Belvarix.Ui.Platform;

/// <summary>
/// In-place update: check → download to a staging dir → swap files on
/// next exit and reopen (explicit, never surprise reload).
/// </summary>
public interface IUpdater
{
    /// <summary>
    /// When false, callers skip checking and never call ApplyOnExit; no staging directory is used.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Downloads the latest release into the staging dir. Returns the staged
    /// file's location, or null when already current, unreachable or ineligible.</summary>
    Task<string?> CheckAndDownloadAsync(CancellationToken cancellation);

    /// <summary>Version waiting to be applied, null when nothing is staged.</summary>
    string? Ready { get; }

    /// <summary>
    /// Registers the hand-off: at process exit, when a staged version exists
    /// and <paramref name="restart"/> asks, the install files are replaced
    /// and the app reopens (explicit, never a reload that loses state).
    /// </summary>
    void ApplyOnExit(bool restart);
}
