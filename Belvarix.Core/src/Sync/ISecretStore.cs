namespace Belvarix.Core.Sync;

/// <summary>Secrets that are not stored in the database: keys, token.</summary>
public interface ISecretStore
{
    byte[] Read(string name);

    void Write(string name, byte[] value);

    void Delete(string name);
}

/// <summary>Names of the stored secrets.</summary>
public static class SecretNames
{
    public const string BridgeKey = "bridge-key";
    /// <summary>
    /// Held beside BridgeKey while the bridge key is migrated to a new one.
    /// </summary>
    public const string PreviousBridgeKey = "bridge-key-previous";
    public const string DeviceToken = "device-token";
    public const string DeviceKey = "device-key";
}
