/*
 * Wraps an attachment record and optional thumbnail bytes as a tile, decoding the bytes once into
 * a picture and otherwise showing a file badge. The derived properties read from Info, so Refresh
 * swaps the record, clears the deleted state and raises change notices for them. RefreshTexts
 * re-notifies the localized badge and tooltip after a language change. Marking the tile deleted
 * dims its content, while the undo sweep and timer hold countdown state that this class only
 * stores.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Belvarix.Core.Model;
using Belvarix.Ui.Localization;

namespace Belvarix.Ui.ViewModels;

/// <summary>
///     图片与文档附件卡片的绑定上下文。文档的图标取自文件名后缀，
///     后缀能长到把卡片撑出圆角，所以超过五个字母的一律收成「文件」。
/// </summary>
public sealed partial class AttachmentTileViewModel : ObservableObject {
    public AttachmentTileViewModel(AttachmentInfo info, byte[]? thumbnail) {
        Info = info;

        // Null or empty bytes skip decoding, and bytes that fail to decode are caught and leave
        // Thumbnail null, so the tile falls back to the file badge.
        if (thumbnail is { Length: > 0 })
            try {
                using var stream = new MemoryStream(thumbnail);
                Thumbnail = new Bitmap(stream);
            } catch (Exception) {
                Thumbnail = null;
            }
    }

    public AttachmentInfo Info { get; private set; }
    public Bitmap? Thumbnail { get; }
    public bool ShowPicture => Thumbnail is not null;
    public bool ShowFile => Thumbnail is null;
    public double ContentOpacity => IsDeleted ? 0.3 : 1;

    /// <summary>
    /// An empty extension also falls back to the badge.
    /// </summary>
    public string Extension =>
        Info.Extension is { Length: > 0 and <= 5 } ? Info.Extension : Localizer.Instance.T.FileBadge;

    public string Name => Info.Name;

    public string Tip => Info.Name + " · " + Size(Info.Size);

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ContentOpacity))]
    private bool _isDeleted;

    /// <summary>撤销倒计时的弧度，从满圈（360）收到零。</summary>
    [ObservableProperty] private double _undoSweep = 360;

    internal DispatcherTimer? UndoTimer { get; set; }

    /// <summary>界面语言切换后，重新通知依赖本地化文字的属性。</summary>
    internal void RefreshTexts() {
        OnPropertyChanged(nameof(Extension));
        OnPropertyChanged(nameof(Tip));
    }

    /// <summary>换上新的附件信息，并回到未删除的状态。</summary>
    internal AttachmentTileViewModel Refresh(AttachmentInfo info) {
        Info = info;
        IsDeleted = false;
        // Name, badge and size are read from Info, so the tile is told they may have changed.
        OnPropertyChanged(nameof(Name));
        RefreshTexts();

        return this;
    }

    private static string? Size(long bytes) {
        var t = Localizer.Instance.T;

        // For example, 1536 bytes gives Kilobytes(1.5), while 1048576 bytes reaches the last arm
        // and gives Megabytes(1.0).
        return bytes switch {
            < 1024 => t.Bytes(bytes),
            < 1024 * 1024 => t.Kilobytes((double)bytes / 1024),
            _ => t.Megabytes(bytes / 1048576.0)
        };
    }
}
