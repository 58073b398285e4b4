using Belvarix.Core.Localization;
using Belvarix.Core.Sync;
using Belvarix.Ui.Localization;
using System;

namespace Belvarix.Ui.Services;

/// <summary>
/// Из ошибки синхронизации в понятный текст: ключ сменился, сеть недоступна, доступ отозван,
/// запросы слишком частые или средство связи переполнено. Неизвестная ошибка — общим текстом.
/// </summary>
public static class SyncErrors
{
    public static string Message(Exception error)
    {
        Texts t = Localizer.Instance.T;
        return error switch
        {
            EnvelopeException => t.SyncErrorKeyChanged,
            SyncException { Code: "offline" } => t.SyncErrorOffline,
            SyncException { Revoked: true } => t.SyncErrorRevoked,
            SyncException { Code: "too-many-requests", RetryAfter: { } after } when after.TotalMinutes >= 1 =>
                t.SyncErrorTooOftenIn((int)Math.Ceiling(after.TotalMinutes)),
            SyncException { Code: "too-many-requests" } => t.SyncErrorTooOften,
            SyncException { Code: "bridge-full" } => t.SyncErrorFull,
            SyncException { Code: "unsupported-protocol" } => t.SyncErrorProtocol,
            _ => t.SyncErrorOther,
        };
    }
}
