using System.Text.Json;
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>View of the payload as it is stored and as it is sent.</summary>
public enum PayloadFormat
{
    /// <summary>JSON in clear.</summary>
    PlainJson,
    /// <summary>JSON encrypted with AES-GCM.</summary>
    AesGcm,
}

/// <summary>View of payload serialization.</summary>
public interface IPayloadCodec
{
    /// <summary>The format this codec writes.</summary>
    PayloadFormat Format { get; }

    /// <summary>
    /// Writes the payload in the format this codec reports as Format.
    /// </summary>
    byte[] Encode(StickerPayload payload);

    /// <summary>
    /// The format is passed in, so stored data need not match the codec's own Format.
    /// </summary>
    StickerPayload Decode(byte[] data, PayloadFormat format);
}
