using System.Security.Cryptography;

namespace Belvarix.Core.Sync;

/// <summary>
/// The two keypairs one pairing needs, and the agreement they make.
/// </summary>
public sealed class Pairing : IDisposable
{
    private readonly ECDiffieHellman _keys = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>What the phone's QR code needs: this device's own half.</summary>
    public byte[] PublicKey => _keys.PublicKey.ExportSubjectPublicKeyInfo();

    /// <summary>
    /// Agree with the phone's half. Its byte order does not depend on whose
    /// answer arrived first: the smaller key of the two goes first either way,
    /// which is what the fingerprint has to say.
    /// </summary>
    public PairingSecret Agree(byte[] otherPublicKey)
    {
        // The curve comes from the imported key; a key on another curve than nistP256 makes
        // DeriveKeyMaterial throw.
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(otherPublicKey, out _);
        var z = _keys.DeriveKeyMaterial(other.PublicKey);
        try
        {
            // The salt binds both public keys into the derivation; a swapped key on either side
            // gives a different fingerprint on each screen.
            var salt = Salt(PublicKey, otherPublicKey);
            // Each key gets its own info label, so the 16-byte fingerprint shown to the user
            // reveals nothing about the 32-byte transport key.
            return new PairingSecret(
                TransportKey: HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, salt, "belvarix-bridge-key"u8.ToArray()),
                Fingerprint: HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 16, salt, "belvarix-fingerprint"u8.ToArray()));
        }
        finally
        {
            // A shared secret is a key; it does not sit in a heap page until
            // the collector gets there.
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>
    /// After disposal this device's private half is gone; a pairing cannot be resumed, only started
    /// again with a new key.
    /// </summary>
    public void Dispose() => _keys.Dispose();

    private static byte[] Salt(byte[] mine, byte[] other)
    {
        // Ordering the two keys by byte value makes both devices build the same salt, so both
        // derive the same transport key and fingerprint whichever side calls Agree.
        var (a, b) = Compare(mine, other) <= 0 ? (mine, other) : (other, mine);
        return SHA256.HashData([.. a, .. b]);
    }

    private static int Compare(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right) =>
        left.SequenceCompareTo(right);
}

/// <summary>
/// Both keys of one agreement, and the two things either side does with them.
///
/// <para><see cref="TransportKey"/> wraps the sync key;
/// <see cref="Fingerprint"/> is what the user compares and is never sent.</para>
/// </summary>
public sealed record PairingSecret(byte[] TransportKey, byte[] Fingerprint)
{
    /// <summary>The fingerprint as emoji, for the user to compare with the phone.</summary>
    public IReadOnlyList<string> Emoji => PairingEmoji.From(Fingerprint);

    /// <summary>Seal a sync key before leaving this device.</summary>
    public byte[] Wrap(byte[] bridgeKey) => Envelope.Seal(bridgeKey, TransportKey);

    /// <summary>
    /// Open one that came back. Throws <see cref="CryptographicException"/> when it
    /// was not made with this pair of keys, which is also a fingerprint mismatch.
    /// </summary>
    public byte[] Unwrap(byte[] wrapped) => Envelope.Open(wrapped, TransportKey);
}
