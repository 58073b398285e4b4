using System.Security.Cryptography;

namespace Belvarix.Core.Sync;

// Конвертик с ключом моста для чужого устройства: Diffie-Hellman на P-256 с эфемерной
// стороны отправителя и длительной стороны получателя, HKDF поверх него, Envelope поверх
// HKDF.
public static class KeyGrant
{
    // Выход: [4 байта длины открытого ключа][открытый ключ SPKI DER][запечатанный ключ],
    // открытый ключ наружу нужен получателю, чтобы прийти ровно к тому же сеансу.
    public static byte[] Seal(byte[] bridgeKey, string recipientPublicKey)
    {
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var recipient = ECDiffieHellman.Create();
        // A malformed base64 string throws FormatException here; it is not wrapped in
        // EnvelopeException.
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKey), out _);
        // The ephemeral key is used once, so every grant has its own shared secret even for the
        // same recipient.
        var shared = ephemeral.DeriveKeyMaterial(recipient.PublicKey);
        var ephemeralPublic = ephemeral.PublicKey.ExportSubjectPublicKeyInfo();
        try
        {
            var sessionKey = Transport(shared, ephemeralPublic);
            // BitConverter uses machine byte order, and Open reads it the same way; both ends are
            // assumed to share endianness.
            var lengthPrefix = BitConverter.GetBytes(ephemeralPublic.Length);
            // Общий сеанс привязывается к открытому ключу отправителя и в конверт тоже:
            // получатель берёт публичность оттуда, неверный открытый ключ даст другой сеанс и сломает вскрытие.
            var bound = Envelope.Seal(bridgeKey, sessionKey);
            var grant = new byte[lengthPrefix.Length + ephemeralPublic.Length + bound.Length];
            var offset = 0;
            lengthPrefix.CopyTo(grant, offset); offset += lengthPrefix.Length;
            ephemeralPublic.CopyTo(grant, offset); offset += ephemeralPublic.Length;
            // Layout example: a P-256 SPKI key is 91 bytes, so the sealed key starts at offset 95.
            bound.CopyTo(grant, offset); // offset + bound.Length == grant.Length.
            return grant;
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    public static byte[] Open(byte[] grant, byte[] devicePrivateKey)
    {
        if (grant.Length < 4) throw new EnvelopeException("Ключ моста пришёл обрезанным");
        var senderPublicLength = BitConverter.ToInt32(grant, 0);
        // Rejects zero or negative lengths and lengths that overrun the grant before anything is
        // sliced.
        if (senderPublicLength <= 0 || grant.Length < 4 + senderPublicLength)
            throw new EnvelopeException("Ключ моста пришёл испорченным");
        var senderPublic = grant.AsSpan(4, senderPublicLength).ToArray();
        using var device = DeviceKeys.Open(devicePrivateKey);
        using var ephemeral = ECDiffieHellman.Create();
        try { ephemeral.ImportSubjectPublicKeyInfo(senderPublic, out _); }
        catch (CryptographicException error) { throw new EnvelopeException("Ключ отправителя не разобрать", error); }
        // Derives the same secret as Seal because ECDH is symmetric between the two key pairs.
        var shared = device.DeriveKeyMaterial(ephemeral.PublicKey);
        try
        {
            var sessionKey = Transport(shared, senderPublic);
            // A wrong device key or altered grant gives a different session key, so Envelope.Open
            // is the point of failure.
            return Envelope.Open(grant.AsSpan(4 + senderPublicLength), sessionKey);
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    // Открытый ключ отправителя входит в соль: конверты с разными публичностями не
    // разделят сеанс, даже если общий секрет вдруг повторится.
    static byte[] Transport(byte[] shared, byte[] senderPublicKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, SHA256.HashData(senderPublicKey), "belvarix-key-grant"u8.ToArray());
}
