using System.Text.Json;
using System.Text.Json.Serialization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

/// <summary>Содержимое конверта v2: текущий стикер, кем и когда записан. Сами
/// ключи имён полей — контракт, к которому привязаны не протокол как таковой,
/// а те данные, что оба устройства должны читать одинаково (значения enum-ов
/// у <see cref="StickerPayload"/> тем же контрактом не считаются — ими
/// закрепленный обмен только внутри одного пакета с обоими концами).</summary>
public sealed record SyncBody(DateTimeOffset UpdatedAt, string Device, StickerPayload Payload)
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, and those names are the
    /// cross-device contract. WhenWritingDefault omits nulls, zeros and false, so a reader must
    /// treat a missing key as the default value.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    public static SyncBody FromBytes(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // A literal JSON null deserializes to null, and it is reported like malformed input
            // rather than being returned.
            return JsonSerializer.Deserialize<SyncBody>(bytes, Options) ?? throw new EnvelopeException("Пустое содержимое конверта", null);
        }
        catch (JsonException e)
        {
            throw new EnvelopeException("Содержимое конверта не разобрать", e);
        }
    }
}
