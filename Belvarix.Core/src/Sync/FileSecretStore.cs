namespace Belvarix.Core.Sync;

/// <summary>
/// Secrets kept plainly, one file per secret, in a folder under the data folder.
/// A secret that was never written reads as empty.
/// </summary>
public sealed class FileSecretStore(string folder) : ISecretStore
{
    public byte[] Read(string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? File.ReadAllBytes(path) : [];
    }

    public void Write(string name, byte[] value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), value);
    }

    public void Delete(string name)
    {
        var path = Path.Combine(folder, name);
        if (File.Exists(path)) File.Delete(path);
    }
}
