using System.Linq;
using System.Buffers;
using Belvarix.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;
using Belvarix.Ui;
using Belvarix.Ui.Localization;
using Avalonia.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace Belvarix.Ui.Services;

public sealed class AttachmentIntake
{
    private AttachmentService _attachments;
    private SettingsService _settings;
    private TimeProvider _clock;

    public AttachmentIntake(AttachmentService attachments, SettingsService settings, TimeProvider clock)
    {
        _attachments = attachments;
        _settings = settings;
        _clock = clock;
    }

    // The same rule the core stores by, so the preview matches the saved mime.
    public static string MimeOf(string name) => AttachmentMime.Of(name);

    public static AttachmentPreview Preview(string name, byte[] data)
    {
        if (MimeOf(name).StartsWith("image/", StringComparison.Ordinal)
            && ImageTools.Prepare(data, false) is { } image)
        {
            return new AttachmentPreview(MimeOf(name), image.Thumbnail, image.Width, image.Height);
        }

        return new AttachmentPreview(MimeOf(name), null, null, null);
    }

    public async Task<IntakeResult> AddFilesAsync(Guid stickerId, IEnumerable<IStorageItem> items)
    {
        var compress = _settings.Current.CompressImages;
        var limit = AttachmentLimits.Bytes(_settings.Current.AttachmentLimitMegabytes);
        var prepared = new List<Prepared>();
        var skipped = 0;
        foreach (var item in items)
        {
            // A native file reads on a worker.
            if (item.TryGetLocalPath() is { } path)
            {
                prepared.Add(await Task.Run(() => ReadFile(path, compress, limit)));
            }
            else if (item is IStorageFile file)
            {
                // Swallow an unreadable file, so one bad handle cannot discard
                // the rest of a drop that a browser may deliver as handles only.
                prepared.Add(await ReadStreamAsync(file, compress, limit));
            }
            else if (item is IStorageFolder)
            {
                // A folder itself cannot be attached.
                prepared.Add(Prepared.Rejected(item.Name, Localizer.Instance.T.IsFolder));
            }
            else
            {
                skipped++;
            }
        }

        return await StoreAsync(stickerId, prepared, skipped);
    }

    // A dropped folder, already expanded into the files inside it.
    public async Task<IntakeResult> AddPathsAsync(Guid stickerId, IReadOnlyList<string> paths)
    {
        var compress = _settings.Current.CompressImages;
        var limit = AttachmentLimits.Bytes(_settings.Current.AttachmentLimitMegabytes);
        // Each path is read on the worker in order, so the results keep the order of the paths
        // given; none are skipped.
        var prepared = await Task.Run(() => paths.Select(path => ReadFile(path, compress, limit)).ToList());
        return await StoreAsync(stickerId, prepared, 0);
    }

    private async Task<IntakeResult> StoreAsync(Guid stickerId, IReadOnlyList<Prepared> prepared, int skipped)
    {
        var added = new List<AttachmentInfo>();
        // Rejected items are kept apart from the stored ones and reported together with the
        // skipped count.
        var rejected = prepared.Where(item => item.Reason is not null).ToList();
        // The adds run on the UI thread, while reading and encoding happened on workers before it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var item in prepared.Where(item => item.Reason is null))
            {
                added.Add(_attachments.Add(
                    stickerId, item.Name, item.Mime, item.Data, item.Thumbnail, item.Width, item.Height));
            }
        });

        return new IntakeResult(added, Explain(rejected, skipped));
    }

    // An image held in memory, stored as a png named by the local time.
    public async Task<IntakeResult> AddBitmapAsync(Guid stickerId, Bitmap bitmap)
    {
        var compress = _settings.Current.CompressImages;
        var limit = AttachmentLimits.Bytes(_settings.Current.AttachmentLimitMegabytes);
        var name =
            $"{Localizer.Instance.T.Screenshot} {_clock.GetLocalNow():yyyy-MM-dd HH.mm}.png";

        using var buffer = new MemoryStream();
        bitmap.Save(buffer, new PngBitmapEncoderOptions());
        var png = buffer.ToArray();

        var prepared = await Task.Run(() => FromBytes(name, png, compress, limit));
        if (prepared.Reason is not null)
        {
            return new IntakeResult([], Explain([prepared], 0));
        }

        return new IntakeResult([_attachments.Add(
            stickerId, prepared.Name, prepared.Mime, prepared.Data,
            prepared.Thumbnail, prepared.Width, prepared.Height)], null);
    }

    // An image source may exceed the limit, since its encode may still fit it.
    private const long MaxImageSource = 64L * 1024 * 1024;

    private static Prepared ReadFile(string path, bool compress, long limit)
    {
        var name = Path.GetFileName(path);
        try
        {
            if (Directory.Exists(path))
            {
                return Prepared.Rejected(name, Localizer.Instance.T.IsFolder);
            }

            var size = new FileInfo(path).Length;
            var isImage = MimeOf(name).StartsWith("image/", StringComparison.Ordinal);

            // An image may be larger than its encode, so trust this size only
            // to refuse a file huge enough to exhaust memory before the
            // encode can check it again; one between the two still compresses.
            if (size > (isImage ? Math.Max(MaxImageSource, limit) : limit))
            {
                return Prepared.Rejected(name, TooBig(limit));
            }

            return FromBytes(name, File.ReadAllBytes(path), compress, limit);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Prepared.Rejected(name, Localizer.Instance.T.CantRead);
        }
    }

    // Stop reading past the cap instead of filling memory for a file refused
    // anyway.
    private static async Task<Prepared> ReadStreamAsync(IStorageFile file, bool compress, long limit)
    {
        var name = file.Name;
        var isImage = MimeOf(name).StartsWith("image/", StringComparison.Ordinal);
        // The same cap as ReadFile, so a handle and a native path of the same file are refused at
        // the same size.
        var cap = isImage ? Math.Max(MaxImageSource, limit) : limit;
        try
        {
            await using var stream = await file.OpenReadAsync();
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            while (await stream.ReadAsync(chunk) is > 0 and var count)
            {
                buffer.Write(chunk, 0, count);
                // The check runs after each chunk is written, so the buffer may hold up to one
                // chunk past the cap before the read stops.
                if (buffer.Length > cap)
                {
                    return Prepared.Rejected(name, TooBig(limit));
                }
            }

            var bytes = buffer.ToArray();
            return await Task.Run(() => FromBytes(name, bytes, compress, limit));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return Prepared.Rejected(name, Localizer.Instance.T.CantRead);
        }
    }

    // An image is prepared, but keeps its name and extension whenever its
    // encoding matched the bytes as given. Otherwise the file is named by its
    // format: a `.jpg` that is really a png must say so on disk too.
    private static Prepared FromBytes(string name, byte[] bytes, bool compress, long limit)
    {
        if (MimeOf(name).StartsWith("image/", StringComparison.Ordinal)
            && ImageTools.Prepare(bytes, compress) is { } image)
        {
            // A matching extension or unchanged data keeps the given name; otherwise the name
            // takes the extension of the format actually produced.
            var sameFormat = string.Equals(
                    Path.GetExtension(name), image.Extension, StringComparison.OrdinalIgnoreCase)
                || ReferenceEquals(image.Data, bytes);
            var stored = sameFormat ? name : Path.ChangeExtension(name, image.Extension);
            // The limit is checked against the prepared bytes, not the source, so a compressed
            // image can fit where its source did not.
            return image.Data.Length <= limit
                ? new Prepared(stored, image.Mime, image.Data,
                    image.Thumbnail, image.Width, image.Height, null)
                : Prepared.Rejected(name, TooBig(limit));
        }

        return bytes.Length <= limit
            ? new Prepared(name, MimeOf(name), bytes, null, null, null, null)
            : Prepared.Rejected(name, TooBig(limit));
    }

    private static string TooBig(long limit) =>
        Localizer.Instance.T.TooBig(limit / (1024 * 1024));

    private sealed record Prepared(
        string Name, string Mime, byte[]? Data, byte[]? Thumbnail, int? Width, int? Height, string? Reason)
    {
        public static Prepared Rejected(string name, string reason) =>
            new(name, string.Empty, null, null, null, null, reason);
    }

    private static string? Explain(IReadOnlyList<Prepared> rejected, int skipped)
    {
        // Skipped items count as dropped but have no name, so a single skipped item gets the
        // generic message instead of a named reason.
        var dropped = rejected.Count + skipped;
        return dropped switch
        {
            0 => null,
            1 when rejected.Count == 1 =>
                Localizer.Instance.T.RejectedFile(rejected[0].Name, rejected[0].Reason!),
            1 => Localizer.Instance.T.CantAttachThis,
            _ => Localizer.Instance.T.NotAttached(dropped),
        };
    }
}
