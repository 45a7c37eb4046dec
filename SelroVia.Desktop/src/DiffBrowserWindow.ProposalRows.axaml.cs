using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SelroVia.Desktop.ViewModels;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
    /// <summary>
    /// Hands out the one shared instance. The template builds a new control for every item, so this
    /// instance can serve any number of lists.
    /// </summary>
    private static IDataTemplate CreateConflictItemTemplate() => ConflictItemTemplate;

    private static IDataTemplate CreateDiffRowTemplate() => DiffLineTemplate;

    private static IDataTemplate CreateComparisonFieldTemplate() => new FuncDataTemplate<ComparisonFieldRow>((_, _) => BuildComparisonFieldRow());

    /// <summary>
    /// Builds a new template on each call. Both lambda arguments are ignored, so a row's content
    /// comes only from bindings to its DataContext.
    /// </summary>
    private static IDataTemplate CreateProposalRowTemplate() => new FuncDataTemplate<ProposalRow>((_, _) => BuildProposalRow());

    /// <summary>
    /// One proposed entry: its source and status, heading, context, colour, tags, extra note and
    /// text, or the shared editor while the row can be edited.
    /// </summary>
    private static Control BuildProposalRow()
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(ProposalText("SourceLabel", 10, FontWeight.SemiBold, 0xFF126A62));
        panel.Children.Add(ProposalText("Status", 10, FontWeight.Normal, 0xFF637C6B));
        panel.Children.Add(ProposalText("Heading", 13, FontWeight.SemiBold, 0xFF1B2B26, "ShowHeading"));
        panel.Children.Add(ProposalText("Context", 12, FontWeight.Normal, 0xFF617568, "HasContext"));
        panel.Children.Add(ProposalText("ColorLabel", 11, FontWeight.Normal, 0xFF617568));
        panel.Children.Add(ProposalText("Tags", 11, FontWeight.Normal, 0xFF126A62, "HasTags"));
        panel.Children.Add(ProposalText("Extra", 11, FontWeight.SemiBold, 0xFF126A62, "HasExtra"));
        panel.Children.Add(ProposalText("Text", 13, FontWeight.Normal, 0xFF1B2B26, "ShowText"));
        var editor = CreateNoteEditor("ProposalEditor", "Editor.Text", 2000000);
        editor.Bind(IsVisibleProperty, new Binding("CanEdit"));
        panel.Children.Add(editor);
        return new Border
        {
            Background = Argb(0xFFEDF4EA),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = panel
        };
    }

    private static SelectableTextBlock ProposalText(string path, double size, FontWeight weight, uint color, string? visiblePath = null)
    {
        var text = new SelectableTextBlock { FontSize = size, FontWeight = weight, Foreground = Argb(color), TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // With no visibility path, the text stays visible even when its value is null or empty,
        // and it still takes the panel's 4-pixel spacing.
        if (visiblePath != null) text.Bind(IsVisibleProperty, new Binding(visiblePath));
        return text;
    }
}
