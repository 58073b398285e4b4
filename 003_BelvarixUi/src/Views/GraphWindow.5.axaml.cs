using Avalonia.Controls;
using Avalonia.Data;
using Belvarix.Ui.Controls;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
    private static TimelinePanel BuildTimelinePanel()
    {
        var panel = new TimelinePanel();
        // BeginInit/EndInit batch the three bindings so layout settles once they are all applied.
        panel.BeginInit();
        panel.Bind(TimelinePanel.ColumnsProperty, WindowViewModelBinding("Columns"));
        panel.Bind(TimelinePanel.ItemHeightProperty, WindowViewModelBinding("ItemHeight"));
        panel.Bind(TimelinePanel.CascadeProperty, WindowViewModelBinding("Cascade"));
        panel.EndInit();
        return panel;
    }

    /// <summary>
    /// Binds to the enclosing Window's DataContext rather than the panel's own, so the panel
    /// follows the window's view model even when it sits inside an item template with a different
    /// DataContext.
    /// </summary>
    private static Binding WindowViewModelBinding(string property)
    {
        return new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }
}
