/*
 * Reads preferences from a JSON file once, at construction, falling back to defaults when the file
 * is missing, unreadable or malformed. Update sets Current, writes the file, then raises Changed.
 * A write failure is swallowed after Current has changed, so listeners see the new value even if
 * the file was not saved.
 */
using System.Text.Json;
using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>Per-machine preferences, kept as JSON in the settings file.</summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public SettingsService(string? path = null)
    {
        _path = path ?? AppPaths.SettingsFile;
        Current = Read();
    }

    public AppSettings Current { get; private set; }

    public event EventHandler<AppSettings>? Changed;

    public void Update(AppSettings settings)
    {
        // When == reports the two equal, the file is not rewritten and Changed is not raised.
        if (settings == Current) return;
        Current = settings;
        Write(settings);
        Changed?.Invoke(this, settings);
    }

    private AppSettings Read()
    {
        try
        {
            // A file holding JSON null deserializes to null, which also yields the defaults.
            return !File.Exists(_path)
                ? AppSettings.Default
                : JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? AppSettings.Default;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return AppSettings.Default;
        }
    }

    private void Write(AppSettings settings)
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            // A bare file name gives an empty directory part, so directory creation is skipped.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save of preferences is not worth a dialog.
        }
    }
}
