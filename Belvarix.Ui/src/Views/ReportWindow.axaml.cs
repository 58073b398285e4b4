using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Theme;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

/// <summary>The "Report a problem" panel — app-native dialog owning the submit dialogue.</summary>
public partial class ReportWindow : Window
{
    public ReportWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Window;
        // Arming before the window opens leaves the root ready for the pop played in OnOpened.
        SpringPop.Arm(this.FindControl<Border>("Root"));
    }

    /// <summary>Rendered OS chrome; the caption supplies drag behaviour itself.</summary>
    public IWindowChrome? Chrome { get; set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The handler is removed only in OnClosed, so each view model assigned here stays
        // subscribed until the window closes.
        if (DataContext is ReportViewModel viewModel)
            viewModel.CloseRequested += Close;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Chrome?.Apply(this, WindowProfile.Dialog);
        SpringPop.Play(this.FindControl<Border>("Root"));
        // Open with focus inside the form: the owner's caption button drops the panel's own
        // key focus, and an unfocused panel cannot receive PageUp/PageDown transcript scrolling.
        Dispatcher.UIThread.Post(
            () => this.FindControl<TextBox>("DescriptionBox")?.Focus(), DispatcherPriority.Input);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is ReportViewModel viewModel)
        {
            // Unhook before the view model is detached, so a close it raises later cannot reach
            // this disposed window.
            viewModel.CloseRequested -= Close;
            viewModel.Detach();
        }

        base.OnClosed(e);
    }

    private void OnCaptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the close button must not start a window drag, and only the left button moves
        // the window.
        if (e.Source is Button || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        BeginMoveDrag(e);
    }
}
