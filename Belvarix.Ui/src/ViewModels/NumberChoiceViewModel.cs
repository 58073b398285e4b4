/*
 * Holds one numeric option: a fixed value, plus observable name, checked and enabled flags. The
 * constructor writes the backing fields directly, so the initial name and enabled state raise no
 * change notices.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvarix.Ui.ViewModels;

/// <summary>
///     一组数值选项中的一项，例如「分钟」「次」等。
/// </summary>
public sealed partial class NumberChoiceViewModel : ObservableObject {
    public NumberChoiceViewModel(int value, string name) {
        Value = value;
        _name = name;
        _isEnabled = true;
    }

    public int Value { get; }
    [ObservableProperty] private string _name;

    [ObservableProperty] private bool _isChecked;

    /// <summary>该选项是否可供选择，默认可选。</summary>
    [ObservableProperty] private bool _isEnabled;
}
