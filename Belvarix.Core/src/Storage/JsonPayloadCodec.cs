using System.Text.Json;
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Stores the payload as plain JSON.</summary>
public sealed class JsonPayloadCodec : IPayloadCodec
{
    public PayloadFormat Format => PayloadFormat.PlainJson;

    public byte[] Encode(StickerPayload payload) => JsonSerializer.SerializeToUtf8Bytes(payload);

    /// <summary>This codec holds no key, so an encrypted payload cannot be read by it.</summary>
    public StickerPayload Decode(byte[] data, PayloadFormat format) => format == PayloadFormat.PlainJson
        ? JsonSerializer.Deserialize<StickerPayload>(data) ?? StickerPayload.Empty
        : throw new NotSupportedException($"Payload format {format} needs a key.");
}
