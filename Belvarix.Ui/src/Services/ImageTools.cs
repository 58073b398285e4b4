using SkiaSharp;

namespace Belvarix.Ui.Services;

/// <summary>What leaves the editor ready to be stored: the picture (compressed or not, as
/// chosen), what it is, and a small copy kept for the list's row.</summary>
public sealed record PreparedImage(
    byte[] Data,
    string Mime,
    string Extension,
    int Width,
    int Height,
    byte[] Thumbnail);

/// <summary>
/// Choosing a file and storing a picture are two questions with one answer each. The file
/// keeps its own format — copying what was chosen between disks is loss, and an animated
/// file would lose its animation to a decoder that takes the first frame. What the user
/// asks to make smaller is a decoded image, whose format and transparency are this
/// decoder's business. Nothing resamples through a surface: an opaque speck at the corner
/// should remain a speck, not be spread over a canvas it shares with transparency.
/// </summary>
public static class ImageTools
{
    public const int MaxSide = 1920;
    private const int ThumbnailSide = 128;
    private const int PhotoQuality = 85;
    private const int ThumbnailQuality = 80;
    private static readonly SKSamplingOptions Smooth =
        new(SKCubicResampler.Mitchell);

    public static PreparedImage? Prepare(byte[] source, bool compress)
    {
        // The codec is kept to read the encoded format and orientation, which a plain decode of
        // the bytes would not report.
        using var codec = SKCodec.Create(new SKMemoryStream(source));
        if (codec is null)
        {
            return null;
        }
        using var decoded = SKBitmap.Decode(codec);
        if (decoded is null)
        {
            return null;
        }
        // Everything measured and drawn later works on the upright copy; the decoded bitmap is
        // used only for the transparency test.
        using var bitmap = Orient(decoded, codec.EncodedOrigin);

        var format = codec.EncodedFormat;
        // A bitmap whose alpha type is opaque can't hold transparency, so the pixel probe runs
        // only when the alpha type allows it.
        var transparent = decoded.AlphaType != SKAlphaType.Opaque && HasTransparency(decoded);
        var (mime, extension) = Describe(format);

        // Unless recompressed, the stored bytes are the chosen file's own, in its own format, not
        // the upright copy.
        var data = source;
        // Gif is never recompressed so an animation keeps all its frames; pictures already within
        // MaxSide are kept as chosen too.
        if (compress && format != SKEncodedImageFormat.Gif
            && Math.Max(bitmap.Width, bitmap.Height) > MaxSide)
        {
            using var scaled = Scale(bitmap, MaxSide);
            // Jpeg has no alpha, so anything seen as transparent is written as Png.
            var coder = transparent ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            data = Encode(scaled, coder, PhotoQuality);
            (mime, extension) = Describe(coder);
        }

        using var thumbnail = Scale(bitmap, ThumbnailSide);
        var thumb = Encode(thumbnail,
            transparent ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg,
            ThumbnailQuality);
        // Width and Height are the upright picture's, even when Data holds the unrotated original
        // bytes.
        return new PreparedImage(data, mime, extension, bitmap.Width, bitmap.Height, thumb);
    }

    public static byte[] EncodePng(SKBitmap bitmap) => Encode(bitmap, SKEncodedImageFormat.Png, 100);

    private static (string Mime, string Extension) Describe(SKEncodedImageFormat format) => format switch
    {
        SKEncodedImageFormat.Jpeg => ("image/jpeg", ".jpg"),
        SKEncodedImageFormat.Png => ("image/png", ".png"),
        SKEncodedImageFormat.Gif => ("image/gif", ".gif"),
        SKEncodedImageFormat.Webp => ("image/webp", ".webp"),
        SKEncodedImageFormat.Bmp => ("image/bmp", ".bmp"),
        SKEncodedImageFormat.Heif => ("image/heic", ".heic"),
        SKEncodedImageFormat.Avif => ("image/avif", ".avif"),
        _ => ("image/" + format.ToString().ToLowerInvariant(), "." + format.ToString().ToLowerInvariant()),
    };

    private static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality);
        return data.ToArray();
    }

    private static SKBitmap Scale(SKBitmap bitmap, int side)
    {
        // Never above 1, so a picture smaller than the side is not enlarged; a 3840 by 2160 image
        // at side 1920 gets 0.5, giving 1920 by 1080.
        var factor = Math.Min(1.0, (double)side / Math.Max(bitmap.Width, bitmap.Height));
        var width = Math.Max(1, (int)Math.Round(bitmap.Width * factor));
        var height = Math.Max(1, (int)Math.Round(bitmap.Height * factor));
        return bitmap.Resize(new SKImageInfo(width, height, bitmap.ColorType, bitmap.AlphaType), Smooth)
            ?? bitmap.Copy();
    }

    /// <summary>Gives a picture its upright orientation. The pixels alone are not what a
    /// chosen file looks like: the camera wrote them by its sensor, and the photograph was
    /// only turned by the metadata sharing the file. Making it smaller draws them again,
    /// and what had drifted into them keeps doing so in the produced file while the
    /// original shows it straight — the same photograph, two orientations.</summary>
    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
        {
            // A copy, not the source, because the caller disposes both.
            return source.Copy();
        }
        // These four origins swap width and height in the upright picture.
        var rotates = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var oriented = new SKBitmap(rotates ? source.Height : source.Width,
            rotates ? source.Width : source.Height, source.ColorType, source.AlphaType);
        using var canvas = new SKCanvas(oriented);
        var width = source.Width;
        var height = source.Height;
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Scale(-1, 1, width / 2f, 0);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.RotateDegrees(180, width / 2f, height / 2f);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Scale(1, -1, 0, height / 2f);
                break;
            case SKEncodedOrigin.LeftTop:
                canvas.Translate(height, 0);
                canvas.RotateDegrees(90);
                canvas.Scale(1, -1, 0, height / 2f);
                break;
            case SKEncodedOrigin.RightTop:
                canvas.Translate(height, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                canvas.Scale(-1, 1, height / 2f, 0);
                canvas.Translate(0, width);
                canvas.RotateDegrees(270);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, width);
                canvas.RotateDegrees(270);
                break;
        }
        canvas.DrawBitmap(source, 0, 0);
        return oriented;
    }

    /// <summary>Whether anything is transparent, read on a coarse grid rather than every
    /// pixel: a grid of at most about 64 by 64 probes answers at the decoded size instead
    /// of touching a million pixels to answer a question that usually ends at the corner.</summary>
    private static bool HasTransparency(SKBitmap bitmap)
    {
        // A step of at least one keeps small images probed at every pixel; a 4000-pixel side gives
        // step 62, about 65 probes across.
        var stepX = Math.Max(1, bitmap.Width / 64);
        var stepY = Math.Max(1, bitmap.Height / 64);
        for (var y = 0; y < bitmap.Height; y += stepY)
        {
            for (var x = 0; x < bitmap.Width; x += stepX)
            {
                if (bitmap.GetPixel(x, y).Alpha < 255)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
