namespace Belvarix.Core.Sync;

/// <summary>How this device calls itself on the bridge's device list.</summary>
public static class DeviceIdentity
{
    /// <summary>The machine's name.</summary>
    public static string Name => Environment.MachineName;
}
