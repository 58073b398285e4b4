using Avalonia.Controls;

namespace Belvarix.Ui.Views;

public partial class SettingsWindow : Window
{
}
