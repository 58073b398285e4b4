using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Belvarix.Core.Sync;

// Потоковое шифрование вложения с ключом его записи.
//   [1 байт версии][8 байтов соли][чанк][чанк]...[чанк последний]
// Чанк: [4 байта длины открытого текста] + шифртекст + тег AES-GCM на 16 байтов.
// Нонс чанка — соль, за которой следует номер чанка, и нонс никогда не переиспользуется
// при одном ключе. Номер и признак последнего чанка входят в associated data, так что
// фрейм нельзя ни дописать, ни выбросить, ни переставить: проверка по тегу не пройдёт.
public static class AttachmentCipher
{
    public const byte Version = 1;
    public const int ChunkSize = 1 << 20;

    const int SaltSize = 8;
    const int NonceSize = 12; // AES-GCM обязан нончем в 12 байтов.
    const int TagSize = 16;
    const int LengthSize = 4;

    // Итоговые байты для открытого текста известного размера: поток всегда кончается
    // неполным чанком, поэтому пустые вложения и вложения кратные чанку получают
    // в конце пустой чанк.
    public static long EncryptedLength(long plainLength) =>
        9 + (plainLength / ChunkSize + 1) * (LengthSize + TagSize) + plainLength;

    public static async Task EncryptAsync(Stream source, Stream destination, byte[] itemKey,
        CancellationToken token = default)
    {
        // A fresh random salt per stream keeps nonces apart across attachments under the same item
        // key.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        await destination.WriteAsync(new[] { Version }, token);
        await destination.WriteAsync(salt, token);

        using var cipher = new AesGcm(itemKey, TagSize);
        var plain = new byte[ChunkSize];
        // One frame buffer holds length, ciphertext and tag, so each chunk goes out in a single
        // write.
        var frame = new byte[LengthSize + ChunkSize + TagSize];
        var index = 0;
        while (true)
        {
            var count = await ReadChunkAsync(source, plain, token);
            // A full chunk is never last, so input that is an exact multiple of ChunkSize, or
            // empty, ends with a zero-length final chunk.
            var last = count < ChunkSize;

            BinaryPrimitives.WriteInt32LittleEndian(frame, count);
            // The length prefix is not in associated data; a changed length moves the tag boundary
            // and fails authentication instead.
            cipher.Encrypt(Nonce(salt, index), plain.AsSpan(0, count),
                frame.AsSpan(LengthSize, count), frame.AsSpan(LengthSize + count, TagSize), Associated(index, last));
            await destination.WriteAsync(frame.AsMemory(0, LengthSize + count + TagSize), token);

            if (last) break;
            index++;
        }
    }

    // Сторона получателя: чанки идут по порядку, усеченный или подмененный поток
    // проваливается на тэге, после последнего чанка открытым байтам верят.
    public static async Task DecryptAsync(Stream source, Stream destination, byte[] itemKey,
        CancellationToken token = default)
    {
        var header = new byte[1 + SaltSize]; // Версия и соль едут обычным заголовком.
        if (await ReadChunkAsync(source, header, token) != header.Length)
            throw new EnvelopeException("Данные вложения короче собственного заголовка");
        if (header[0] != Version)
            throw new EnvelopeException(
                $"Вложение версии {header[0]}: эта сборка умеет только {Version}. Нужно обновить приложение");

        var salt = header.AsSpan(1, SaltSize).ToArray();
        using var cipher = new AesGcm(itemKey, TagSize);
        var length = new byte[LengthSize];
        var frame = new byte[ChunkSize + TagSize];
        var plain = new byte[ChunkSize];
        var index = 0;
        while (true)
        {
            if (await ReadChunkAsync(source, length, token) != LengthSize)
                throw new EnvelopeException("Данные вложения оборваны");
            var size = BinaryPrimitives.ReadInt32LittleEndian(length);
            // Bounding size before the read keeps the frame buffer slice in range and rejects
            // negative lengths.
            if (size < 0 || size > ChunkSize)
                throw new EnvelopeException("Данные вложения испорчены");
            if (await ReadChunkAsync(source, frame.AsMemory(0, size + TagSize), token) != size + TagSize)
                throw new EnvelopeException("Данные вложения оборваны");

            // The last flag is recomputed from the received size, so a full chunk presented as the
            // end fails the tag check.
            var last = size < ChunkSize;
            try
            {
                cipher.Decrypt(Nonce(salt, index), frame.AsSpan(0, size), frame.AsSpan(size, TagSize),
                    plain.AsSpan(0, size), Associated(index, last));
            }
            catch (CryptographicException error)
            {
                throw new EnvelopeException("Данные вложения не расшифровываются", error);
            }

            // Each chunk is written only after its tag passes, but earlier chunks are already out
            // when a later one fails.
            await destination.WriteAsync(plain.AsMemory(0, size), token);
            // Bytes after the final chunk are never read.
            if (last) return;
            index++;
        }
    }

    // Нонс: соль, затем номер чанка в big-endian.
    static byte[] Nonce(ReadOnlySpan<byte> salt, int index)
    {
        var nonce = new byte[NonceSize];
        salt.CopyTo(nonce);
        // The index fills the last 4 bytes after the 8-byte salt; an int index wraps after 2^31
        // chunks.
        BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(SaltSize), index);
        return nonce;
    }

    static byte[] Associated(int index, bool last)
    {
        var value = new byte[sizeof(int) + 1];
        BinaryPrimitives.WriteInt32BigEndian(value, index);
        // Byte 4 is the last-chunk flag after the 4-byte big-endian index.
        value[4] = last ? (byte)1 : (byte)0;
        return value;
    }

    // Читает, пока буфер не заполнится или поток не кончится: короткое чтение иначе
    // приняли бы за последний чанк. Возвращает число прочитанных байтов, меньше буфера
    // только на конце потока.
    static async Task<int> ReadChunkAsync(Stream source, Memory<byte> buffer, CancellationToken token)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Stream.ReadAsync may return fewer bytes than asked before the end; zero means end of
            // stream.
            var count = await source.ReadAsync(buffer[total..], token);
            if (count == 0) break;
            total += count;
        }
        return total;
    }
}
