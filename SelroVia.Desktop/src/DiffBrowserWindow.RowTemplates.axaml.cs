/*
 * Builds in code the two item templates the browser window uses: one for conflict entries and one
 * for side-by-side diff lines. Each template's factory ignores its arguments and calls a builder
 * that returns a fresh control tree. That tree's bindings then take their values from whatever
 * item becomes its data context. The templates hold no state, so they can be shared as static
 * fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
    /// <summary>
    /// Bindings resolve by name against each item, so items need Number, Kind, RowName, Decision and
    /// StateBackground, as DiffItem has them.
    /// </summary>
    private static readonly FuncDataTemplate<object> ConflictItemTemplate = new((_, _) => BuildConflictItem());

    /// <summary>
    /// Items need Left, Right, LeftBackground and RightBackground, as DiffRow has them.
    /// </summary>
    private static readonly FuncDataTemplate<object> DiffLineTemplate = new((_, _) => BuildDiffLine());

    private static Control BuildConflictItem()
    {
        // The number, kind and decision get fixed widths of 34, 78 and 102 pixels, and the star
        // column gives the row name all the width that is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,78,*,102")
        };

        // No column is set here, so the number text sits in column 0.
        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Number"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        });

        var kind = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Kind"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(kind, 1);
        grid.Children.Add(kind);

        // A long name wraps and is then cut with an ellipsis once it passes 110 pixels of height;
        // the tooltip on the outer border shows the full name.
        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RowName"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            MaxHeight = 110,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 2);
        grid.Children.Add(title);

        var decision = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Decision"),
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF126A62),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(decision, 3);
        grid.Children.Add(decision);

        // The 1-pixel border on the bottom edge only draws a divider between stacked rows, and the
        // bound background lets each item colour its own row.
        return new Border
        {
            [!Border.BackgroundProperty] = new Binding("StateBackground"),
            Padding = new Thickness(6, 12, 6, 12),
            BorderBrush = new ImmutableSolidColorBrush(0xFFD6E1D6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            [!ToolTip.TipProperty] = new Binding("RowName"),
            Child = grid
        };
    }

    private static Control BuildDiffLine()
    {
        // Three equal star columns are separated by two 12-pixel gaps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*")
        };

        // With a MinHeight of 28, a side with empty text still shows its background at row height.
        // SelectableTextBlock lets users copy text from either side.
        grid.Children.Add(new Border
        {
            [!Border.BackgroundProperty] = new Binding("LeftBackground"),
            Padding = new Thickness(12, 4, 12, 4),
            MinHeight = 28,
            Child = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Left"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            }
        });

        var rightSide = new Border
        {
            [!Border.BackgroundProperty] = new Binding("RightBackground"),
            Padding = new Thickness(12, 4, 12, 4),
            MinHeight = 28,
            Child = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Right"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            }
        };
        // The right pane goes in column 4, the last of the five.
        Grid.SetColumn(rightSide, 4);
        grid.Children.Add(rightSide);

        return grid;
    }
}
