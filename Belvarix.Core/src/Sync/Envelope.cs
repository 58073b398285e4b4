using System.Security.Cryptography;

namespace Belvarix.Core.Sync;

/// <summary>
/// Конверт: оболочка одной записи, закрытая ключом моста.
///
///   [1 версия] [12 nonce обёртки] [32 + 16 ключ записи в обёртке] [12 nonce тела] [n + 16 тело]
///
/// Ключ записи — случайный на каждый конверт, он никак не выводится из содержимого и из
/// идентификаторов. Тело зашифровано отдельно этим ключом, а сам ключ завёрнут ключом моста:
/// <see cref="ReadItemKey"/> проверяет ключ моста по одной обёртке, не трогая тело.
/// </summary>
public static class Envelope
{
    /// <summary>Версия раскладки конверта.</summary>
    public const byte Version = 1;

    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Разница конверта и тела: то, что добавляет шифрование (даже пустому телу).</summary>
    public const int Overhead = 1 + NonceSize + (KeySize + TagSize) + NonceSize + TagSize;

    /// <summary>
    /// Заворачивает тело одной записи в конверт под ключом моста.
    /// <paramref name="key"/>, если задан, используется как ключ записи как есть и не
    /// обнуляется; иначе генерируется новый и обнуляется после шифрования.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> content, ReadOnlySpan<byte> bridgeKey, byte[]? key = null)
    {
        // A caller-supplied key must be exactly KeySize bytes, because it is encrypted into a
        // fixed 32-byte slot and the plaintext and ciphertext lengths must match.
        byte[] itemKey = key ?? RandomNumberGenerator.GetBytes(KeySize);

        try
        {
            byte[] envelope = new byte[Overhead + content.Length];
            int at = 0;

            envelope[at++] = Version;

            // This first nonce, at offset 1, belongs to the key wrap, not to the body. Each
            // envelope draws two independent random nonces.
            Span<byte> wrapNonce = envelope.AsSpan(at, NonceSize);
            RandomNumberGenerator.Fill(wrapNonce);
            at += NonceSize;

            using (AesGcm wrap = new(bridgeKey, TagSize))
            {
                wrap.Encrypt(wrapNonce, itemKey,
                    envelope.AsSpan(at, KeySize),
                    envelope.AsSpan(at + KeySize, TagSize));
            }

            // The offset now points past the wrapped key and its tag, where the body nonce starts.
            at += KeySize + TagSize;

            Span<byte> contentNonce = envelope.AsSpan(at, NonceSize);
            RandomNumberGenerator.Fill(contentNonce);
            at += NonceSize;

            using (AesGcm body = new(itemKey, TagSize))
            {
                body.Encrypt(contentNonce, content,
                    envelope.AsSpan(at, content.Length),
                    envelope.AsSpan(at + content.Length, TagSize));
            }

            return envelope;
        }
        finally
        {
            // Сгенерированный здесь ключ не покидает этот метод; ключ, переданный
            // вызывающим, остаётся на его попечении.
            if (key is null)
            {
                CryptographicOperations.ZeroMemory(itemKey);
            }
        }
    }

    /// <summary>
    /// Расшифровывает конверт тем же ключом моста, которым он был закрыт. Подделка и чужой
    /// конверт одинаково приводят к <see cref="EnvelopeException"/>.
    /// </summary>
    public static byte[] Open(ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> bridgeKey)
    {
        // ReadItemKey has already checked the length and version, so the fixed offsets and the
        // subtraction below cannot go negative or out of range.
        byte[] itemKey = ReadItemKey(envelope, bridgeKey);

        try
        {
            int at = 1 + NonceSize + KeySize + TagSize;
            ReadOnlySpan<byte> nonce = envelope.Slice(at, NonceSize);
            at += NonceSize;

            // The body length is recovered only from the total length, since the layout stores no
            // explicit length field.
            byte[] content = new byte[envelope.Length - Overhead];

            using AesGcm body = new(itemKey, TagSize);
            body.Decrypt(nonce,
                envelope.Slice(at, content.Length),
                envelope.Slice(at + content.Length, TagSize),
                content);

            return content;
        }
        catch (CryptographicException fault)
        {
            // A wrong key or tampering is reported with the same error type as a bad wrap, so
            // callers handle a single failure kind.
            throw new EnvelopeException("Содержимое конверта не расшифровывается", fault);
        }
        finally
        {
            // The item key is zeroed on every path, including success, because only the decrypted
            // content leaves this method.
            CryptographicOperations.ZeroMemory(itemKey);
        }
    }

    /// <summary>
    /// Разворачивает ключ записи из конверта ключом моста. Проверяет длину и версию
    /// конверта; тело при этом не расшифровывается.
    /// </summary>
    public static byte[] ReadItemKey(ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> bridgeKey)
    {
        // This check runs before the version byte is read, so an empty span never reaches the
        // envelope[0] access.
        if (envelope.Length < Overhead)
        {
            throw new EnvelopeException("Конверт короче, чем его собственный заголовок");
        }

        // Чужую раскладку на этой сборке читать нельзя, ниже используется раскладка именно этой версии.
        if (envelope[0] != Version)
        {
            throw new EnvelopeException($"Конверт версии {envelope[0]}: эта сборка умеет только {Version}. Нужно обновить приложение");
        }

        byte[] itemKey = new byte[KeySize];

        try
        {
            using AesGcm wrap = new(bridgeKey, TagSize);
            // Only the 61-byte header is authenticated here, so a bridge key can be checked
            // without decrypting the body.
            wrap.Decrypt(
                envelope.Slice(1, NonceSize),
                envelope.Slice(1 + NonceSize, KeySize),
                envelope.Slice(1 + NonceSize + KeySize, TagSize),
                itemKey);

            return itemKey;
        }
        catch (CryptographicException fault)
        {
            // On failure, the buffer may hold partial output and is never returned, so it is wiped
            // here.
            CryptographicOperations.ZeroMemory(itemKey);
            throw new EnvelopeException("Ключ записи не разворачивается этим ключом моста", fault);
        }
    }

    /// <summary>
    /// Новый ключ моста: 32 байта из криптостойкого генератора.
    /// </summary>
    public static byte[] NewBridgeKey() => RandomNumberGenerator.GetBytes(KeySize);
}

/// <summary>
/// Конверт не открывается: чужой ключ, подделка, обрыв или неверная версия.
/// </summary>
public sealed class EnvelopeException : System.Exception
{
    public EnvelopeException(string message, System.Exception? inner = null)
        : base(message, inner)
    {
    }
}
