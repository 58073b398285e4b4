using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belvarix.Ui.Platform;

using Avalonia.Markup.Xaml;
using System;

namespace Belvarix.Ui.Views;

/// <summary>
/// Узкая полоска на краю экрана, сигнализирующая о приближении центра.
///
/// Ширина задана явно, высота подстраивается под содержимое: на весь экран
/// по высоте индикатор растягивать нельзя — он закрыл бы соседние приложения.
/// </summary>
public partial class EdgeIndicatorWindow : Window
{
    private const string DimmedClass = "dimmed";
    private Border? _plate;

    public EdgeIndicatorWindow()
    {
        InitializeComponent();
    }

    public IWindowChrome? Chrome { get; set; }

    /// <summary>
    /// Плавно гасит полоску до полной прозрачности.
    /// </summary>
    public void Dim() => _plate?.Classes.Add(DimmedClass);

    /// <summary>
    /// Dim and Restore only toggle the "dimmed" class, and the XAML style fades opacity between 1
    /// and 0 over 0.15 s. Both do nothing if Plate was not found.
    /// </summary>
    public void Restore() => _plate?.Classes.Remove(DimmedClass);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Chrome is applied on every open. When Chrome is null, the window keeps its XAML settings
        // only.
        Chrome?.Apply(this, WindowProfile.Indicator);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _plate = this.FindControl<Border>("Plate");
    }
}
