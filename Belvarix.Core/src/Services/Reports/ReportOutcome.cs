namespace Belvarix.Core.Services.Reports;

/// <summary>What happened to a sent report.</summary>
public enum ReportOutcome
{
    /// <summary>The report was delivered.</summary>
    Sent,
    /// <summary>No connection.</summary>
    Offline,
    /// <summary>Too many reports.</summary>
    TooMany,
    /// <summary>The report was refused.</summary>
    Rejected
}
