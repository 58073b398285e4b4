/*
 * Sets the attachment size bounds in megabytes and converts a chosen limit to bytes.
 */
using System;

namespace Belvarix.Core.Model;

public static class AttachmentLimits
{
    private const long Megabyte = 1024 * 1024;

    public const int DefaultMegabytes = 10;
    public const int MinMegabytes = 10;
    public const int MaxMegabytes = 50;
    public const int StepMegabytes = 10;
    public const long CeilingBytes = MaxMegabytes * Megabyte;

    /// <summary>
    /// The value is clamped first, so 5 gives 10 MB and 80 gives 50 MB (52,428,800 bytes).
    /// </summary>
    public static long Bytes(int megabytes) => Math.Clamp(megabytes, MinMegabytes, MaxMegabytes) * Megabyte;
}
