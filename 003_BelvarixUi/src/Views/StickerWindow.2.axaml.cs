using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Belvarix.Core;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

/// <summary>
/// Edit one sticker's details. Saves to the local file the Host
/// watches, so the change reflects on the cabinet immediately.
/// </summary>
public partial class StickerWindow : Window
{
    public StickerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call before the window opens: the handlers use ViewModel, and the sizing handler runs only
    /// if it is attached before Opened fires.
    /// </summary>
    internal void Load(StickerEntry entry, IReadOnlyList<string> holidayCodes)
    {
        var state = StickerEditorState.FromEntry(entry);

        // The bindings and the code-behind handlers share this one instance.
        DataContext =
            ViewModel = new StickerEditorViewModel(state, holidayCodes);

        // Size the window to its content: the groups wrap and the
        // message grows with its lines, so only the height is
        // measured — the width stays the fixed design width, since
        // the controls' own wraps depend on it. Measured at the
        // window's chrome scaling so it matches how it will render;
        // floored at the minimum size.
        Opened += (_, _) =>
        {
            var chromeScale = DesktopScaleHelper.GetScaleFactorForWindow(this);
            var content = (Control)Content!;
            content.Measure(
                new Size(
                    Width,
                    double.PositiveInfinity));
            // Example: a content height of 1200 at a scale of 1.5 gives 800; at a scale of 2 it
            // gives 600, which is raised to the minimum of 740.
            Height = Math.Max(
                MinHeight,
                Math.Ceiling(content.DesiredSize.Height /
                    chromeScale));
        };
    }

    private void OnColorSelected(object? sender, RoutedEventArgs e)
    {
        // Only swatch buttons, whose item is a StickerColor, change the colour.
        if (sender is Button b &&
            b.DataContext is StickerColor { Background: var background })
        {
            ViewModel.Background = background;
        }
    }

    // Reset the day filter: everything shown again, nothing
    // selected.
    private void OnShowAllClick(object? sender, RoutedEventArgs e)
    {
        foreach (var day in ViewModel.Days)
        {
            day.IsSelected = false;
        }
    }

    private sealed class FileFilter
    {
        internal const string JsonArray = "JSON Array";
        internal const string All = "All";
    }

    [UnsupportedOSPlatform("Browser")]
    [UnsupportedOSPlatform("iOS")]
    [UnsupportedOSPlatform("Android")]
    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        var picks = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Import sticker.json",
                FileTypeFilter =
                [
                    new FilePickerFileType(FileFilter.JsonArray)
                    {
                        Patterns = ["*.json"],
                    },
                    new FilePickerFileType(FileFilter.All)
                    {
                        Patterns = ["*"],
                    },
                ],
                AllowMultiple = false,
            });

        // A cancelled picker returns no items, so nothing is read.
        if (picks.Count != 1 || picks[0].Path.LocalPath == null)
        {
            return;
        }

        // A day key must be a whole number that indexes the holiday codes, and that code must
        // itself parse as an integer. Anything else throws and ends in the catch below.
        try
        {
            // Apply one record's contents to the form — by the key
            // named in ini and json. Calendar keys are the cabinet
            // daycode indices, so the holiday list must be in the
            // same order: day keys off the holiday list's codes.
            var result = StickerDocument.ApplyKeyedSticker(
                await File.ReadAllTextAsync(picks[0].Path.LocalPath),
                ViewModel.IniLine,
                key => ViewModel.Apply(key, StickerDocument.ParseKey(key)),
                key => ViewModel.ApplyDays(
                    key,
                    int.Parse(
                        ViewModel.Holiday.Codes[int.Parse(key)],
                        System.Globalization.CultureInfo.InvariantCulture)));

            switch (result.Outcome)
            {
                case ImportOutcome.Applied:
                    // A shorter array leaves positions untouched.
                    if (result.Count < 6)
                    {
                        // One line reads "Imported 1 line."; three read "Imported 3 lines.". Six
                        // or more leave the status as it was.
                        ViewModel.StatusMessage =
                            $"Imported {result.Count} " +
                            $"line{(result.Count == 1 ? "" : "s")}.";
                    }
                    break;

                // With no matching line, only the file's metadata is applied to the form.
                case ImportOutcome.NoKeyedLine:
                    ViewModel.ApplyMetadata(
                        StickerDocument.ReadMetadata(result.Document));
                    ViewModel.StatusMessage
                        = "The file has no line keyed " +
                          $"\"{ViewModel.IniLine}\".";
                    break;

                default:
                    ViewModel.StatusMessage =
                        "Could not read the file as sticker.json.";
                    break;
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so an exception escaping here would reach no caller. It
            // is shown as the status instead.
            ViewModel.StatusMessage = $"Import failed: {ex.Message}";
        }
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        // The window closes before the writes, which then run in order: store value, plain files,
        // sticker JSON.
        Close();

        // The belvarix_sticker value carries only
        // {"name","size"}; borders, background, and color are
        // not part of it.
        StickerStore.WriteValue(
            ViewModel.IniLine,
            StickerDocument.Serialize(ViewModel.ToStickerEntry()));

        StickerDocument.WriteFiles(
            ViewModel.IniLine,
            ViewModel.ToStickerEntry(),
            ViewModel.ToStickerHour(),
            ViewModel.GetLines());

        StickerDocument.WriteStickerJson(
            ViewModel.IniLine,
            ViewModel.ToStickerEntry(),
            ViewModel.ToStickerHour(),
            ViewModel.GetLines(),
            Counters.Sum(ViewModel.CounterWeights));

        ViewModel.StatusMessage = "Saved.";
    }
}
