using System.IO;
using Avalonia.Media.Imaging;
using QRCoder;
using Belvarix.Core.Sync;

namespace Belvarix.Ui.Services;

/// <summary>
/// The pairing code as a square matrix of modules — what the dialog paints and what the
/// camera has to read back off a screen. Each module is drawn four pixels wide, with the
/// quiet zone around the symbol, at medium error correction.
/// </summary>
public static class PairingQr
{
    /// <summary>
    /// Scanned off a screen, so modules are drawn whole pixels wide and the quiet zone kept, as a
    /// reader needs it.
    /// </summary>
    private const int ModulePixels = 4;
    private static readonly byte[] Dark = { 0x2C, 0x2C, 0x2E, 0xFF };
    private static readonly byte[] Light = { 0xFF, 0xFF, 0xFF, 0xFF };

    public static Bitmap Render(string code)
    {
        // What is encoded is the link built from the code, not the bare code.
        using var data = QRCodeGenerator.GenerateQrCode(PairingLink.For(code), QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(ModulePixels, Dark, Light, drawQuietZones: true);
        using var stream = new MemoryStream(png);
        return new Bitmap(stream);
    }
}
