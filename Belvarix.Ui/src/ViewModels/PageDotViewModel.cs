using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One dot under the stack: a page of cards. Pressing it shows that page; a card dropped on it
/// moves there.
/// </summary>
public sealed partial class PageDotViewModel : ObservableObject
{
    private readonly Action<int> _show;

    public PageDotViewModel(int page, bool isCurrent, Action<int> show)
    {
        Page = page;
        IsCurrent = isCurrent;
        _show = show;
    }

    /// <summary>The stored page number, counted from 0.</summary>
    public int Page { get; }

    [ObservableProperty]
    public partial bool IsCurrent { get; set; }

    /// <summary>Pages are counted from 1 for people.</summary>
    public string Label => Localization.Localizer.Instance.T.Page(Page + 1);

    [RelayCommand]
    private void Show() => _show(Page);
}
