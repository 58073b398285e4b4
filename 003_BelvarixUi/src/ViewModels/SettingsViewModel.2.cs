using CommunityToolkit.Mvvm.Input;
using Belvarix.Core.Model;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// Steps of the device sync pairing flow shown in settings; Off is the default value.
/// </summary>
public enum SyncScreen
{
    Off,
    Warning,
    Invite,
    Join,
    Connected,
}

/// <summary>
/// The blocks of the single settings window (spec chapter 9).
/// </summary>
public enum SettingsBlock
{
    /// <summary>
    /// None is the default, meaning no block is selected.
    /// </summary>
    None,
    Language,
    Look,
    Stack,
    Reminders,
    Data,
    Sync,
    System,
    Support,
}
