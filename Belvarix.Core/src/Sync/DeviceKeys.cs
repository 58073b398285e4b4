using System.Security.Cryptography;

namespace Belvarix.Core.Sync;

// Ключи устройства для передачи ключа моста: пара ECDH на P-256.
public static class DeviceKeys
{
    // Новая пара: закрытый ключ в PKCS#8, открытый в SPKI DER как base64.
    public static (byte[] PrivateKey, string PublicKey) Create()
    {
        // PKCS#8 carries the curve, so Open needs no curve argument.
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKey(), Convert.ToBase64String(key.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    // Открытая половина в SPKI DER.
    public static byte[] Public(byte[] privateKey)
    {
        using var key = Open(privateKey);
        return key.PublicKey.ExportSubjectPublicKeyInfo();
    }

    // Владелец обязан удалить объект: внутри закрытый ключ, и финализатор GC всего лишь
    // отложен, а не детерминирован.
    public static ECDiffieHellman Open(byte[] privateKey)
    {
        // The curve given here is replaced by the one in the imported PKCS#8 key.
        var key = ECDiffieHellman.Create();
        key.ImportPkcs8PrivateKey(privateKey, out _);
        return key;
    }
}
