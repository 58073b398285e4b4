using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using Belvarix.Core.Stickers;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Belvarix.Core.Printing;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Ui.Views;

public partial class StickerWindow : Window
{
    /// <summary>
    /// Chips are templated items, so their own DataContext is the chip item; the command is looked
    /// up on the nearest ItemsControl's DataContext, which must be the editor view model.
    /// </summary>
    private static Binding EditorCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

    private static Button BuildMonthChip()
    {
        var button = new Button
        {
            Classes = { "day", "month" }
        };
        // The "on" class follows IsSelected and drives the highlighted style of the chosen chip.
        button.BindClass("on", new Binding("IsSelected"), null!);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, EditorCommand(nameof(StickerEditorViewModel.SetBirthdayMonthCommand)));
        // An empty binding passes the whole chip item as the command parameter, so the command
        // receives the item rather than its label.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Button BuildDayChip()
    {
        var button = new Button
        {
            Classes = { "day" }
        };
        button.BindClass("on", new Binding("IsSelected"), null!);
        // Only day chips bind enablement, so unavailable days stay visible but cannot be clicked;
        // month chips are always enabled.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, EditorCommand(nameof(StickerEditorViewModel.SetBirthdayDayCommand)));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Each access builds a new template, and each template builds a fresh button per item, so no
    /// control is shared between chips.
    /// </summary>
    private static IDataTemplate MonthChipTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildMonthChip());

    private static IDataTemplate DayChipTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildDayChip());

    private static ITemplate<Panel?> WrapChipsPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static ITemplate<Panel?> RowChipsPanel =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        });
}
