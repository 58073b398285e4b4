/*
 * Builds the tray icon and its menu. The menu items are made once in the constructor, each wired
 * to its callback, and Start attaches them to the application. The sync item exists only when a
 * sync callback is given, so every use of it checks for null. Start sets the labels from the
 * localizer and relabels them on each language change until Dispose unhooks that handler and
 * removes the icon. Calling Dispose without Start only unhooks the handler.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Belvarix.Core.Localization;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.Services;

/// <summary>
/// The notification-area icon: a click shows or hides the stack, the menu summons it, opens
/// Settings and the Graph, syncs (when sync is set up) and quits.
/// </summary>
public sealed class TrayService : IDisposable
{
    private const int GlyphSize = 32;

    private readonly ITaskbarTheme _taskbar;
    private readonly Action _toggle;
    private readonly NativeMenuItem _summon;
    private readonly NativeMenuItem _settings;
    private readonly NativeMenuItem _graph;
    private readonly NativeMenuItem? _sync;
    private readonly NativeMenuItem _quit;
    private Application? _application;
    private TrayIcon? _icon;

    public TrayService(
        ITaskbarTheme taskbar, Action toggle, Action summon, Action settings, Action graph, Action quit, Action? syncNow)
    {
        _taskbar = taskbar;
        _toggle = toggle;
        _summon = Item(summon);
        _settings = Item(settings);
        _graph = Item(graph);
        // With no sync callback the item stays null, which keeps it out of both the menu and
        // Relabel.
        _sync = syncNow is null ? null : Item(syncNow);
        _quit = Item(quit);
    }

    /// <summary>Puts the icon in the notification area of <paramref name="application"/>.</summary>
    public void Start(Application application)
    {
        var menu = new NativeMenu { _summon, _settings, _graph };
        if (_sync is not null) menu.Add(_sync);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(_quit);

        _icon = new TrayIcon
        {
            Icon = _taskbar.IsSupported ? Glyph(_taskbar.IsLight) : AppIcon.Window,
            ToolTipText = application.Name,
            Menu = menu,
        };
        _icon.Clicked += OnClicked;
        _application = application;
        // Replaces the application's set of tray icons with this one icon.
        TrayIcon.SetIcons(application, [_icon]);

        // Runs once before subscribing, so the headers are filled straight away rather than at the
        // first language switch.
        Relabel();
        Localizer.Instance.Changed += Relabel;
    }

    /// <summary>Takes the icon off the notification area.</summary>
    public void Dispose()
    {
        Localizer.Instance.Changed -= Relabel;
        if (_icon is null) return;
        _icon.Clicked -= OnClicked;
        // The empty list clears the icon from the application before it is disposed.
        if (_application is not null) TrayIcon.SetIcons(_application, []);
        _icon.Dispose();
        _icon = null;
    }

    private static NativeMenuItem Item(Action action)
    {
        var item = new NativeMenuItem();
        item.Click += (_, _) => action();
        return item;
    }

    private void OnClicked(object? sender, EventArgs e) => _toggle();

    private void Relabel()
    {
        Texts t = Localizer.Instance.T;
        _summon.Header = t.TraySummon;
        _settings.Header = t.SettingsTitle;
        _graph.Header = t.MenuGraph;
        if (_sync is not null) _sync.Header = t.SyncNow;
        _quit.Header = t.TrayQuit;
    }

    /// <summary>
    /// A sticker square outlined to stand out on the taskbar: dark on a light taskbar, light on a
    /// dark one.
    /// </summary>
    private static WindowIcon Glyph(bool lightTaskbar)
    {
        const uint paper = 0xFFF5D76E;
        var outline = lightTaskbar ? 0xFF2C2C2Eu : 0xFFF5F5F7u;
        var bitmap = new WriteableBitmap(
            new PixelSize(GlyphSize, GlyphSize), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = bitmap.Lock())
        {
            var row = new int[GlyphSize];
            for (var y = 0; y < GlyphSize; y++)
            {
                for (var x = 0; x < GlyphSize; x++)
                {
                    // A pixel belongs to the outline when it is within 3 of any edge. On the
                    // 32-pixel glyph that is x or y in 0..2 or 29..31, which leaves a 26×26 paper
                    // square inside.
                    var edge = x < 3 || y < 3 || x >= GlyphSize - 3 || y >= GlyphSize - 3;
                    // The unchecked cast keeps the 0xAARRGGBB bits. Stored little-endian, they
                    // come out as the B, G, R, A bytes that Bgra8888 expects. Full alpha makes
                    // premultiplied equal straight colour.
                    row[x] = unchecked((int)(edge ? outline : paper));
                }

                // Each row starts at a multiple of RowBytes, which may be wider than 32 × 4 bytes,
                // so rows are copied one at a time.
                Marshal.Copy(row, 0, buffer.Address + y * buffer.RowBytes, GlyphSize);
            }
        }

        return new WindowIcon(bitmap);
    }
}
