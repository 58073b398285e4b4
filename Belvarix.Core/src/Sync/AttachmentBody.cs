/*
 * Carries an attachment's metadata and thumbnail as web-style JSON bytes. From builds it from
 * stored info plus device and thumbnail, ToBytes serializes it, FromBytes parses it back, and
 * ToInfo rebuilds stored info under a given id without Device or Thumbnail.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

// Описание вложения: имя, тип, размер, размеры картинки и миниатюра.
public sealed record AttachmentBody(DateTimeOffset UpdatedAt, string Device, Guid StickerId, string Name, string Mime, long Size,
    int? Width, int? Height, DateTimeOffset CreatedAt, byte[] Thumbnail)
{
    /// <summary>
    /// Web defaults use camelCase names; a null Width or Height is left out on write and reads back
    /// as null.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static AttachmentBody From(AttachmentInfo info, string device, byte[] thumbnail) =>
        new(info.UpdatedAt, device, info.StickerId, info.Name, info.Mime, info.Size,
            info.Width, info.Height, info.CreatedAt, thumbnail);

    public AttachmentInfo ToInfo(Guid id) =>
        new(id, StickerId, Name, Mime, Size, Width, Height, CreatedAt, UpdatedAt);

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    // Ошибка формата становится EnvelopeException.
    public static AttachmentBody FromBytes(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // A JSON literal null deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<AttachmentBody>(bytes, Options)
                ?? throw new EnvelopeException("Пустое описание вложения");
        }
        catch (JsonException error)
        {
            throw new EnvelopeException("Описание вложения не разобрать", error);
        }
    }
}
