using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One tag in the stack's filter; checked while the filter asks for it.
/// </summary>
public sealed partial class TagChoiceViewModel : ObservableObject
{
    private readonly Action<string> _toggle;

    public TagChoiceViewModel(string name, bool isChecked, Action<string> toggle)
    {
        Name = name;
        IsChecked = isChecked;
        _toggle = toggle;
    }

    public string Name { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    [RelayCommand]
    private void Toggle() => _toggle(Name);
}
