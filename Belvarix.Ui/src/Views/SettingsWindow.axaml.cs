/*
 * Settings dialog that lends its view model platform services: folder picking, clipboard copy,
 * opening links and closing the window. When a SettingsViewModel becomes the data context, the
 * window hooks its close event and assigns these delegates; the close hook is removed when the
 * window closes. On open it applies the dialog chrome and plays the pop animation that the
 * constructor readied on the Root border.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Theme;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

public partial class SettingsWindow : Window
{
    public IWindowChrome? Chrome { get; set; }

    public SettingsWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Window;
        // Readies the Root border here so that OnOpened can play the pop animation on it.
        SpringPop.Arm(this.FindControl<Border>("Root")!);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SettingsViewModel vm)
        {
            vm.CloseRequested += Close;
            vm.PickFolder = PickFolder;
            vm.CopyToClipboard = CopyToClipboard;
            vm.OpenLink = OpenLink;
        }
    }

    private async System.Threading.Tasks.Task OpenLink(System.Uri uri)
    {
        await Launcher.LaunchUriAsync(uri);
    }

    private async System.Threading.Tasks.Task CopyToClipboard(string text)
    {
        var cb = Clipboard;
        if (cb is not null)
            await cb.SetTextAsync(text);
    }

    private async System.Threading.Tasks.Task<string?> PickFolder(string? start)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = Localizer.Instance.T.PickExportFolder,
            AllowMultiple = false,
        };
        // Only a folder that exists on disk is offered as the start location; otherwise the picker
        // opens at its own default.
        if (start is not null && System.IO.Directory.Exists(start))
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start);

        IReadOnlyList<IStorageFolder> folders;
        try
        {
            folders = await StorageProvider.OpenFolderPickerAsync(options);
        }
        catch (ArgumentException)
        {
            // The GTK picker can hand back a typed folder that does not exist, which Avalonia refuses
            // to wrap; that counts as nothing picked.
            return null;
        }
        // A cancelled picker yields an empty list and so null; TryGetLocalPath can also give null
        // for a folder with no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Dialog);
        SpringPop.Play(this.FindControl<Border>("Root")!);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unhooking stops the view model from calling Close on a window that is already closed.
        if (DataContext is SettingsViewModel vm)
            vm.CloseRequested -= Close;
        base.OnClosed(e);
    }

    private void OnBlockClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control block && block.Parent is Control target)
        {
            // Posting at Background priority lets pending input and layout finish first; the
            // scroll targets the clicked block's parent, not the block itself.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => target.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private void OnCaptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on caption buttons are left to the buttons so they still click instead of
        // starting a drag.
        if (e.Source is Button) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        BeginMoveDrag(e);
    }
}
