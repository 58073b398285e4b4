using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Belvarix.Core.Descriptors;
using Belvarix.Ui.ViewModels;
using System.Runtime.Versioning;
using SkiaSharp;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
}
