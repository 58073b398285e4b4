namespace Belvarix.Core.Sync;

/// <summary>
/// The joining side of one pairing: the emoji to compare, and the wait for the inviter to hand
/// over the bridge key.
/// </summary>
public sealed class JoinerPairing : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    private readonly HttpClient _http;
    private readonly HttpBridgeApi _api;
    private readonly Pairing _pairing;
    private readonly PairingSecret _secret;
    private readonly string _code;
    private readonly TimeProvider _clock;
    private readonly Action<TakenKey, byte[]> _adopt;

    internal JoinerPairing(HttpClient http, Pairing pairing, PairingSecret secret, string code, TimeProvider clock,
        Action<TakenKey, byte[]> adopt)
    {
        _http = http;
        _api = new HttpBridgeApi(http);
        _pairing = pairing;
        _secret = secret;
        _code = code;
        _clock = clock;
        _adopt = adopt;
    }

    public IReadOnlyList<string> Emoji => _secret.Emoji;

    /// <summary>True once the wrapped bridge key is taken, opened and saved.</summary>
    public async Task<bool> WaitForKeyAsync(CancellationToken token = default)
    {
        while (true)
        {
            if (await _api.TakeBridgeKeyAsync(_code, token) is { } taken)
            {
                _adopt(taken, _secret.Unwrap(taken.Wrapped));
                return true;
            }
            await Task.Delay(Poll, _clock, token);
        }
    }

    public void Dispose()
    {
        _pairing.Dispose();
        _http.Dispose();
    }
}
