using Belvarix.Core.Model;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// What the stack asks for when a new sticker is made from it: the colour, the page it lands on
/// and the tags it starts with, so that it shows up under the filter it was made in.
/// </summary>
public sealed record NewStickerRequest(StickerColor Color, int Page, IReadOnlyList<string> Tags);
