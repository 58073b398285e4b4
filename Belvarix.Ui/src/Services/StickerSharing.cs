using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Belvarix.Ui.Services;

/// <summary>
/// Шаринг записки: системный буфер обмена получает текст записки, и, если в ней есть вложения,
/// файлы — окно получателя решает сам. Файлы готовятся во временном каталоге, который
/// здесь не очищается.
/// </summary>
public sealed class StickerSharing
{
    private readonly StickerService _stickers;
    private readonly AttachmentService _attachments;
    private readonly AttachmentFiles _files;
    private readonly SettingsService _settings;

    public StickerSharing(StickerService stickers, AttachmentService attachments, AttachmentFiles files, SettingsService settings)
    {
        _stickers = stickers;
        _attachments = attachments;
        _files = files;
        _settings = settings;
    }

    private static string ShareRoot => Path.Combine(AttachmentFiles.TempRoot, "share");

    /// <summary>Текст записки: заголовок и тело, для заметок без заголовка — только тело.</summary>
    public static string PlainText(Sticker sticker)
    {
        // Title and body are trimmed separately. If both are empty, the result is an empty string,
        // and no blank lines are added when either one is missing.
        var title = sticker.Payload.Title.Trim();
        var text = sticker.Payload.Text.Trim();
        return title.Length == 0 ? text : text.Length == 0 ? title : $"{title}\n\n{text}";
    }

    /// <summary>Готовит каталог: текст как Markdown и все вложения записки под своими именами.</summary>
    public IReadOnlyList<string> Prepare(Guid id)
    {
        var sticker = _stickers.Find(id);
        if (sticker is null)
            return [];
        try
        {
            // Each sticker has its own folder, keyed by its id without dashes; a second share
            // writes into the same folder.
            var directory = Path.Combine(ShareRoot, id.ToString("N"));
            Directory.CreateDirectory(directory);
            var title = sticker.Payload.Title.Trim();
            // The file name falls back to the display title when the note has no title of its own.
            var name = AttachmentFiles.SafeName(title.Length == 0 ? sticker.DisplayTitle : title);
            var textPath = Path.Combine(directory, $"{name}.md");
            var text = sticker.Payload.Text.Trim();
            // The Markdown file gets a "# title" heading only when a title exists.
            File.WriteAllText(textPath, title.Length == 0 ? text : $"# {title}\n\n{text}\n");
            var paths = new List<string> { textPath };
            foreach (var info in _attachments.For(id))
            {
                var path = _files.ExtractToTemp(info);
                // Attachments that could not be extracted are skipped rather than failing the
                // whole share.
                if (path is not null)
                    paths.Add(path);
            }
            return paths;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Полезная нагрузка буфера: при режиме «только текст» — одна текстовая строка, иначе файлы
    /// и текст вместе: приложение получателя возьмёт из этого то, что умеет.
    /// </summary>
    public async Task<DataTransfer?> BuildAsync(TopLevel top, Guid id)
    {
        var sticker = _stickers.Find(id);
        if (sticker is null)
            return null;
        var data = new DataTransfer();
        if (_settings.Current.ShareMode == ShareMode.Text)
        {
            data.Add(DataTransferItem.CreateText(PlainText(sticker)));
            return data;
        }
        foreach (var path in Prepare(id))
        {
            // Each path is turned into a file URI for the storage provider. Paths it cannot
            // resolve are dropped.
            var file = await top.StorageProvider.TryGetFileFromPathAsync(new Uri(path));
            if (file is not null)
                data.Add(DataTransferItem.CreateFile(file));
        }
        // Text is always added last, even when files are present, so receivers that take only text
        // still get the note.
        data.Add(DataTransferItem.CreateText(PlainText(sticker)));
        return data;
    }

    /// <summary>Кладёт записку в буфер обмена; без доступа к буферу возвращает false.</summary>
    public async Task<bool> CopyAsync(TopLevel top, Guid id)
    {
        // This returns false both when there is no clipboard and when the sticker no longer
        // exists.
        if (top.Clipboard is not { } clipboard || await BuildAsync(top, id) is not { } data)
            return false;
        await clipboard.SetDataAsync(data);
        return true;
    }
}
