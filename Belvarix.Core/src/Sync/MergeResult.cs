using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

/// <summary>Итог слияния: слитый стикер, был ли конфликт по заголовку или тексту,
/// и версия проигравшей стороны для копии, если конфликт был.</summary>
public sealed record MergeResult(StickerPayload Merged, bool Conflicted, StickerPayload? Copy);
