/*
 * Backs the "report a problem" form and sends it. At construction, Describe collects a report with
 * no description to build the visible transcript, and a language change rebuilds it. SubmitAsync
 * collects a fresh report from the current culture, Description and Contact, and sends it with the
 * shared cancellation token. The outcome it gets back drives the status text, the failure flag and
 * whether sending is allowed again. Detach must run when the window goes, so the Localizer event
 * no longer holds this object and a running send is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belvarix.Core.Services.Reports;
using Belvarix.Ui.Localization;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// The "report a problem" form: the description and the contact the user writes, what goes along
/// with them (version, system, language, the log), the send and how it went.
/// </summary>
public sealed partial class ReportViewModel : ObservableObject
{
    private readonly ReportSender _sender;
    /// <summary>
    /// Cancelled only by Detach; a send under way then throws OperationCanceledException, which
    /// SubmitAsync swallows.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Null means no status is shown; it is reset to null at the start of each send.
    /// </summary>
    private ReportOutcome? _outcome;
    /// <summary>
    /// True from the start of SubmitAsync until its finally block; CanSubmit and SubmitLabel read
    /// it.
    /// </summary>
    private bool _sending;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _contact = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranscriptToggleLabel))]
    private bool _isTranscriptVisible;

    public ReportViewModel(ReportSender sender)
    {
        _sender = sender;
        // Read once here in the current language; OnLanguageChanged rebuilds it.
        _transcript = Describe();
        Localizer.Instance.Changed += OnLanguageChanged;
    }

    /// <summary>Asks the window to close.</summary>
    public event Action? CloseRequested;

    /// <summary>What is sent besides the description and the contact.</summary>
    [ObservableProperty]
    private string _transcript;

    public string TranscriptToggleLabel =>
        IsTranscriptVisible ? Localizer.Instance.T.ReportHide : Localizer.Instance.T.ReportShow;

    public string SubmitLabel => _sending ? Localizer.Instance.T.ReportSending : Localizer.Instance.T.ReportSend;

    public string StatusText => _outcome switch
    {
        ReportOutcome.Sent => Localizer.Instance.T.ReportSent,
        ReportOutcome.Offline => Localizer.Instance.T.ReportOffline,
        ReportOutcome.TooMany => Localizer.Instance.T.ReportTooMany,
        ReportOutcome.Rejected => Localizer.Instance.T.ReportRejected,
        _ => string.Empty,
    };

    public bool HasStatus => _outcome is not null;

    /// <summary>
    /// True for Offline, TooMany, Rejected or any other non-null outcome except Sent.
    /// </summary>
    public bool IsFailure => _outcome is not (null or ReportOutcome.Sent);

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand]
    private void ToggleTranscript() => IsTranscriptVisible = !IsTranscriptVisible;

    /// <summary>A report that went through is not sent again from the same window.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        _sending = true;
        // Runs after _sending is set, so its notifications already show the sending label and a
        // disabled command.
        SetOutcome(null);
        var report = ErrorReport.Collect(Localizer.Instance.T.CultureName, Description, Contact);
        try
        {
            // Once this yields Sent, CanSubmit stays false for the window's lifetime.
            SetOutcome(await _sender.SendAsync(report, _cancel.Token));
        }
        catch (OperationCanceledException)
        {
            // The window closed while sending.
        }
        finally
        {
            // The finally block also runs after a cancellation or a failed send, so the button
            // always leaves the sending state.
            _sending = false;
            OnPropertyChanged(nameof(SubmitLabel));
            SubmitCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// A description of only spaces or line breaks counts as empty.
    /// </summary>
    private bool CanSubmit() => !_sending && _outcome != ReportOutcome.Sent && !string.IsNullOrWhiteSpace(Description);

    /// <summary>Drops the language subscription and stops a send still under way.</summary>
    public void Detach()
    {
        Localizer.Instance.Changed -= OnLanguageChanged;
        _cancel.Cancel();
    }

    private void SetOutcome(ReportOutcome? outcome)
    {
        _outcome = outcome;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
        OnPropertyChanged(nameof(IsFailure));
        OnPropertyChanged(nameof(SubmitLabel));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    private static string Describe()
    {
        var t = Localizer.Instance.T;
        // Empty description and null contact: only the version, system, language and log go into
        // the transcript.
        var report = ErrorReport.Collect(t.CultureName, string.Empty, null);
        // A blank log shows the localized placeholder instead of nothing.
        var log = string.IsNullOrWhiteSpace(report.Log) ? t.ReportLogEmpty : report.Log;
        return $"{t.ReportVersion}: {report.Version}\n{t.ReportSystem}: {report.Os}\n{t.ReportLanguage}: {report.Language}\n{t.ReportLog}:\n{log}";
    }

    private void OnLanguageChanged()
    {
        Transcript = Describe();
        // These labels are computed properties, so they must be raised by hand; Transcript raises
        // itself.
        OnPropertyChanged(nameof(TranscriptToggleLabel));
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(StatusText));
    }
}
