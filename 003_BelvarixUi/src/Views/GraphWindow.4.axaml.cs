using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Belvarix.Ui.Views;

public partial class GraphWindow : Window
{
	/// <summary>
	/// Fully opaque grey in ARGB, shared by the weekday label and the marker dot.
	/// </summary>
	static readonly IBrush MutedText = new ImmutableSolidColorBrush( 0xFF8A8A8E );

	/// <summary>
	/// Templates are built once and shared; each call to the lambda makes a fresh control tree.
	/// </summary>
	internal static readonly IDataTemplate DayChipTemplate = new FuncDataTemplate<object>( ( _, _ ) => BuildChip() );
	internal static readonly ITemplate<Panel?> DayStripPanel = new FuncTemplate<Panel?>( BuildDayStrip );
	internal static readonly IDataTemplate CellTemplate = new FuncDataTemplate<object>( ( _, _ ) => BuildCell() );

	// ── 天数轴 ──
	static Control BuildChip()
	{
		var panel = new StackPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		panel.Children.Add( new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 11, Foreground = MutedText,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Weekday" ) } );
		panel.Children.Add( new Border
		{ Width = 30, Height = 30, CornerRadius = new Avalonia.CornerRadius( 15 ), Margin = new Avalonia.Thickness( 0, 2, 0, 0 ),
			[!Border.BackgroundProperty] = new Avalonia.Data.Binding( "ChipBrush" ),

		  Child = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 13,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "DateLabel" ),
		    [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "Foreground" ) }
		} );
		// The dot stays in the layout at any opacity, so chips with and without a marker keep the
		// same height.
		panel.Children.Add( new Avalonia.Controls.Shapes.Ellipse { Width = 5, Height = 5, Margin = new Avalonia.Thickness( 0, 3, 0, 0 ), Fill = MutedText,
			[!Avalonia.Controls.Shapes.Ellipse.OpacityProperty] = new Avalonia.Data.Binding( "DotOpacity" ) } );
		// The command binds to the window's DataContext, not the chip's, because each chip's
		// DataContext is its day item; that item is passed as the parameter through the empty
		// binding.
		return new Button { Classes = { "dayChip" }, CornerRadius = new Avalonia.CornerRadius( 10 ),
			[!Button.CommandProperty] = new Avalonia.Data.Binding( "DataContext.PickDayCommand" )
			{ RelativeSource = new Avalonia.Data.RelativeSource( Avalonia.Data.RelativeSourceMode.FindAncestor ) { AncestorType = typeof( Window ) } },
			[!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
			Content = panel };
	}

	static Panel BuildDayStrip()
	{
		// A single row makes the strip share the width equally among all day chips, however many
		// there are.
		return new Avalonia.Controls.Primitives.UniformGrid { Rows = 1 };
	}

	static Control BuildCell()
	{
		// ExpandedGap serves as both the side padding here and the subtitle font size below.
		var panel = new StackPanel { Margin = new Avalonia.Thickness( ExpandedGap, 8, ExpandedGap, 8 ) };
		panel.Children.Add( new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Title" ),
			[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "TextBrush" ) } );
		panel.Children.Add( new TextBlock { Margin = new Avalonia.Thickness( 0, 2, 0, 0 ), FontSize = ExpandedGap, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis,
			[!TextBlock.TextProperty] = new Avalonia.Data.Binding( "Subtitle" ),
			[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding( "TextBrush" ) } );
		// ClipToBounds keeps the flat button's hover fill inside the rounded corners of the card.
		return new Border { Margin = new Avalonia.Thickness( 3, 0, 3, 0 ), CornerRadius = new Avalonia.CornerRadius( 10 ), ClipToBounds = true,
			[!Border.BackgroundProperty] = new Avalonia.Data.Binding( "CellBrush" ),

		  Child = new Button { Classes = { "flat" },
			[!Button.CommandProperty] = new Avalonia.Data.Binding( "DataContext.OpenNodeCommand" )
			{ RelativeSource = new Avalonia.Data.RelativeSource( Avalonia.Data.RelativeSourceMode.FindAncestor ) { AncestorType = typeof( Window ) } },
			[!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
			Content = panel } };
	}
}
