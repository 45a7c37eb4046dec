/*
 * Builds in code the control tree for one comparison field row: a five-column grid that holds
 * left, middle and right value cards. BuildComparisonFieldRow places the cards in columns 0, 2 and
 * 4. BuildValueCard binds each card's visibility, background, label and value by property name to
 * the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
    private const string SingleValueBg = "#EDF4EA";
    private const string ValueHeaderFg = "#64796B";

    /// <summary>
    /// Every row builds all three cards, and the bound ShowSides and HasMiddle flags of a
    /// ComparisonFieldRow decide which ones appear, so one template serves both paired and
    /// single-value entries.
    /// </summary>
    private static Control BuildComparisonFieldRow()
    {
        // The three star columns share the width equally, and the fixed 12-unit columns 1 and 3
        // stay empty as gaps between the cards.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
            Margin = new Thickness(0, 0, 0, 5),
        };

        grid.Children.Add(BuildValueCard(0, "ShowSides", "LeftBackground", null, "Left"));
        // The middle card has no background binding, so it gets the fixed SingleValueBg colour
        // instead.
        grid.Children.Add(BuildValueCard(2, "HasMiddle", null, SingleValueBg, "Middle"));
        grid.Children.Add(BuildValueCard(4, "ShowSides", "RightBackground", null, "Right"));

        return grid;
    }

    private static Border BuildValueCard(int column, string visibleBinding, string? backgroundBinding, string? background, string valueBinding)
    {
        var card = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(5),
        };
        Grid.SetColumn(card, column);
        card.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
        // A background binding wins over a fixed colour, and if both are null the card has no
        // background.
        if (backgroundBinding != null)
            card.Bind(Border.BackgroundProperty, new Binding(backgroundBinding));
        else if (background != null)
            card.Background = new ImmutableSolidColorBrush(Color.Parse(background));

        var stack = new StackPanel { Spacing = 3 };

        var header = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(Color.Parse(ValueHeaderFg)),
        };
        // Each card repeats the field's label above its value.
        header.Bind(TextBlock.TextProperty, new Binding("Label"));
        stack.Children.Add(header);

        // Only the value is selectable for copying, and wrapping keeps long values inside their
        // column.
        var value = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        };
        // The binding path is a plain string, so the compiler does not check it against the row's
        // property names.
        value.Bind(TextBlock.TextProperty, new Binding(valueBinding));
        stack.Children.Add(value);

        card.Child = stack;
        return card;
    }
}
