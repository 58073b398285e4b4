using Belvarix.Core.Model;

namespace Belvarix.Ui.ViewModels;

/// <summary>Edit / View sticker mode.</summary>
public enum NoteMode
{
    /// <summary>
    /// Edit is the first member, so a default-initialized NoteMode is Edit.
    /// </summary>
    Edit,
    View,
}

/// <summary>
/// Repeat picker state. <c>record.repeat</c> encodes only
/// none/days/every_n_days, so this keeps the monthly/yearly choice that
/// encoding cannot hold.
/// </summary>
public enum RepeatMode
{
    /// <summary>
    /// Monthly and Yearly exist only here; saving them must map onto the record's repeat encoding.
    /// </summary>
    None,
    Days,
    Monthly,
    Yearly,
}
