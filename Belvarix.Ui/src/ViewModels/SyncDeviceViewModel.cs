/*
 * Immutable, value-compared description of one sync device and its key state.
 */
namespace Belvarix.Ui.ViewModels;

public sealed record SyncDeviceViewModel(string Id, string Name, bool IsSelf, bool HasKey, string Note);
