/*
 * Holds one weekday option: a fixed day, plus a display name and a checked flag that both raise
 * change notices.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvarix.Ui.ViewModels;

/// <summary>
///     按星期选择时的一个选项。
/// </summary>
public sealed partial class DayChoiceViewModel : ObservableObject {
    public DayChoiceViewModel(DayOfWeek day, string name) {
        Day = day;
        _name = name;
    }

    public DayOfWeek Day { get; }
    [ObservableProperty] private string _name;

    [ObservableProperty] private bool _isChecked;
}
