namespace Belvarix.Core.Sync;

/// <summary>
/// The inviting side of one pairing: a code the other device types or scans, the wait for it to
/// join, and the bridge key handed over once the user saw the same emoji on both screens.
/// </summary>
public sealed class InviterPairing : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    private readonly HttpClient _http;
    private readonly HttpBridgeApi _api;
    private readonly Pairing _pairing;
    private readonly byte[] _bridgeKey;
    private readonly TimeProvider _clock;
    private PairingSecret? _secret;

    internal InviterPairing(HttpClient http, Pairing pairing, PairingCode code, byte[] bridgeKey, TimeProvider clock)
    {
        _http = http;
        _api = new HttpBridgeApi(http);
        _pairing = pairing;
        _bridgeKey = bridgeKey;
        _clock = clock;
        Code = code.Code;
        ExpiresAt = code.ExpiresAt;
    }

    public string Code { get; }

    public DateTimeOffset ExpiresAt { get; }

    /// <summary>The emoji both screens show once the other device joined; null when the code lapsed first.</summary>
    public async Task<IReadOnlyList<string>?> WaitForJoinerAsync(CancellationToken token = default)
    {
        while (_clock.GetUtcNow() < ExpiresAt)
        {
            byte[]? joiner;
            try
            {
                joiner = await _api.JoinerKeyAsync(Code, token);
            }
            catch (SyncException error) when (error.Code == "not-found")
            {
                return null;
            }
            if (joiner is not null)
            {
                _secret = _pairing.Agree(joiner);
                return _secret.Emoji;
            }
            await Task.Delay(Poll, _clock, token);
        }
        return null;
    }

    /// <summary>The emoji matched: the bridge key goes to the joiner, wrapped for this pairing only.</summary>
    public async Task ConfirmAsync(CancellationToken token = default)
    {
        var secret = _secret ?? throw new InvalidOperationException("Nobody has joined yet.");
        await _api.PutBridgeKeyAsync(Code, secret.Wrap(_bridgeKey), token);
    }

    public Task CancelAsync(CancellationToken token = default) => _api.CancelPairingAsync(Code, token);

    public void Dispose()
    {
        _pairing.Dispose();
        _http.Dispose();
    }
}
