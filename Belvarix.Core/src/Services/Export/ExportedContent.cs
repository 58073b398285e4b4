using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belvarix.Core.Services.Export;

/// <summary>
/// The record of the note texts the app itself wrote into the export folder, kept as their
/// SHA-256 digests in one file. Shared by the scheduler's worker thread and a manual export,
/// so every member takes a lock.
/// </summary>
public sealed class ExportedContent(string path)
{
    private readonly Lock _gate = new();
    private HashSet<string>? _digests;
    private bool _changed;

    /// <summary>Notes one written text; it reaches the file on the next <see cref="Save"/>.</summary>
    public void Remember(string text)
    {
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        lock (_gate)
        {
            if (Digests().Add(digest))
                _changed = true;
        }
    }

    /// <summary>Writes the record when something was added. Best effort: a failure is ignored.</summary>
    public void Save()
    {
        lock (_gate)
        {
            if (!_changed)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(_digests));
                _changed = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { }
        }
    }

    /// <summary>The record as last saved, read once; a missing or torn file reads as empty.</summary>
    private HashSet<string> Digests()
    {
        if (_digests is not null)
            return _digests;
        try
        {
            _digests = File.Exists(path)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            _digests = [];
        }
        return _digests;
    }
}
