/*
 * Builds the diff browser window entirely in code: a header, a body split into a conflict list and
 * a three-column comparison pane, and a footer with navigation and confirm buttons. All changing
 * content comes from bindings against the DataContext. Picking a row in the conflict list sets
 * Selected, and that feeds the side cards and note editors through "Selected.…" paths. Flags such
 * as ShowTextDiff, ShowNoteEditors and CanChoose switch overlapping panels on and off. The styles
 * added first restyle the choice buttons and conflict rows by their classes, and the named fields
 * are registered in a name scope only after the whole tree has been built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SelroVia.Desktop.ViewModels;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
    /// <summary>
    /// These fields are assigned only inside the Create* calls made by InitializeComponent. The
    /// null! initialisers silence nullable warnings until then, so nothing may read the fields
    /// before the tree is built.
    /// </summary>
    private ListBox ConflictsTable = null!;
    private Grid ComparisonHeaders = null!;
    private ScrollViewer ComparisonScroll = null!;
    private Grid ContentColumns = null!;
    private TextBox LeftNoteEditor = null!;
    private TextBox RightNoteEditor = null!;
    private TextBox MergedNoteEditor = null!;
    private ItemsControl PropertiesComparison = null!;
    private Grid ChoiceColumns = null!;
    private Button LeftChoice = null!;
    private Button BothChoice = null!;
    private Button RightChoice = null!;

    /// <summary>
    /// The XAML-style InitializeComponent name is kept, but it constructs the whole visual tree and
    /// name scope in code.
    /// </summary>
    public DiffBrowserWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Turns a packed 0xAARRGGBB value into an immutable solid brush. The leading byte is alpha, so
    /// a value such as 0x00FFFFFF paints nothing at all.
    /// </summary>
    private static IBrush Argb(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Sets the window size and limits, adds styles, builds the three root rows, and then registers
    /// the named controls. CenterOwner centres the window on its owner when it is opened with one.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "SelroVia · Diff-Browser";
        Width = 1440;
        Height = 880;
        MinWidth = 1100;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Content = root;
        root.Children.Add(CreateHeader());
        root.Children.Add(CreateBody());
        root.Children.Add(CreateFooter());

        var nameScope = new NameScope();
        nameScope.Register("ConflictsTable", ConflictsTable);
        nameScope.Register("ComparisonHeaders", ComparisonHeaders);
        nameScope.Register("ComparisonScroll", ComparisonScroll);
        nameScope.Register("ContentColumns", ContentColumns);
        nameScope.Register("LeftNoteEditor", LeftNoteEditor);
        nameScope.Register("RightNoteEditor", RightNoteEditor);
        nameScope.Register("MergedNoteEditor", MergedNoteEditor);
        nameScope.Register("PropertiesComparison", PropertiesComparison);
        nameScope.Register("ChoiceColumns", ChoiceColumns);
        nameScope.Register("LeftChoice", LeftChoice);
        nameScope.Register("BothChoice", BothChoice);
        nameScope.Register("RightChoice", RightChoice);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles are applied in the order they are added, so for the same property a later matching
    /// style overrides an earlier one. The selected variants come after the plain ones for that
    /// reason.
    /// </summary>
    private void AddStyles()
    {
        // Base look for every button carrying the "choice" class, which CreateChoiceButton adds to
        // all three decision buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("choice"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Argb(0xFFFFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Argb(0xFF1B504B)),
                new Setter(TemplatedControl.BorderBrushProperty, Argb(0xFFCCD8D3)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
            }
        });
        // Applies while the "selected" class is bound on, which CreateChoiceButton drives from the
        // IsLeftSelected, IsBothSelected or IsRightSelected flag. The button then fills with the
        // teal colour and its text turns white and semi-bold.
        Styles.Add(new Style(x => x.OfType<Button>().Class("choice").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Argb(0xFF126A62)),
                new Setter(TemplatedControl.ForegroundProperty, Argb(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, Argb(0xFF126A62)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // The hover colour is set on the ContentPresenter inside the button template rather than
        // on the Button itself. That presenter is the element whose background is repainted while
        // the pointer is over the button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("choice").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Argb(0xFFEEF3EF)),
            }
        });
        // Comes after the plain hover style so that a selected button under the pointer keeps a
        // darker teal with white text. Without it, the light hover colour would be painted over
        // the selected look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("choice").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Argb(0xFF0C554F)),
                new Setter(ContentPresenter.ForegroundProperty, Argb(0xFFFFFFFF)),
            }
        });
        // Targets every ListBoxItem below a ListBox with the "conflicts" class. Zero padding and
        // stretched content let each row's template fill the full width of the list.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conflicts").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });
        // Every row gets a 2-pixel border whose brush is fully transparent (alpha 00). Because the
        // thickness never changes, selecting a row only recolours the border and the row contents
        // do not shift.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conflicts").Descendant().OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Argb(0x00FFFFFF)),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2)),
                new Setter(ContentPresenter.BorderBrushProperty, Argb(0x00FFFFFF)),
            }
        });
        // For the selected row, the default selection fill is replaced with a transparent
        // background, and the reserved 2-pixel border turns teal instead.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conflicts").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Argb(0x00FFFFFF)),
                new Setter(ContentPresenter.BorderBrushProperty, Argb(0xFF126A62)),
            }
        });
    }

    private Control CreateHeader()
    {
        // Star width gives the title stack all space left over after the checkbox's natural width
        // in the Auto column.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titles = new StackPanel { Spacing = 5 };
        var title = new TextBlock
        {
            FontSize = 25,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFFFFFFFF)
        };
        // "Heading" resolves against the DataContext, not the window's own Title property set above.
        title.Bind(TextBlock.TextProperty, new Binding("Heading"));
        titles.Children.Add(title);

        var subtitle = new TextBlock
        {
            Foreground = Argb(0xFFC6DCD0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // Wraps, so a long Summary grows the header's height rather than being clipped.
        subtitle.Bind(TextBlock.TextProperty, new Binding("Summary"));
        titles.Children.Add(subtitle);
        headerGrid.Children.Add(titles);

        var onlyChanges = new CheckBox
        {
            Content = "Nur Änderungen zeigen",
            Foreground = Argb(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(onlyChanges, 1);
        // The CheckBox's IsChecked binds two-way by default, so toggling it writes OnlyChanges
        // back to the DataContext.
        onlyChanges.Bind(ToggleButton.IsCheckedProperty, new Binding("OnlyChanges"));
        headerGrid.Children.Add(onlyChanges);

        return new Border
        {
            Padding = new Thickness(26, 20),
            Background = Argb(0xFF173C38),
            Child = headerGrid
        };
    }

    private Control CreateBody()
    {
        // The conflict list is fixed at 410 pixels and the comparison takes the rest. At the
        // 1100-pixel minimum window width, the comparison is left with 690 pixels before its
        // margins.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("410,*") };
        Grid.SetRow(body, 1);
        body.Children.Add(CreateConflictList());
        body.Children.Add(CreateComparison());
        return body;
    }

    private Control CreateConflictList()
    {
        // Rows Auto,Auto,* keep the search box and column headers at their natural height and give
        // the list all remaining height.
        var listGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        var search = new TextBox
        {
            Watermark = "Titel, Inhalt oder Bibelstelle suchen",
            Margin = new Thickness(0, 0, 0, 12),
            FontSize = 12
        };
        // TextBox.Text binds two-way by default, so each edit is written back to Search.
        search.Bind(TextBox.TextProperty, new Binding("Search"));
        listGrid.Children.Add(search);

        // Four fixed or star columns (34, 78, the remainder and 102 pixels) with an 8-pixel inset
        // on each side.
        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,78,*,102"),
            Margin = new Thickness(8, 0, 8, 8)
        };
        Grid.SetRow(columnHeaders, 1);
        string[] headerTexts = { "#", "Typ", "Eintrag / Bezug", "Entscheidung" };
        // The loop index is also the grid column, so the four header texts land in columns 0 to 3
        // in order. Adding a header text needs a matching column definition.
        for (var i = 0; i < headerTexts.Length; i++)
        {
            var header = new TextBlock
            {
                Text = headerTexts[i],
                FontSize = 10,
                Foreground = Argb(0xFF637C6B)
            };
            Grid.SetColumn(header, i);
            columnHeaders.Children.Add(header);
        }
        listGrid.Children.Add(columnHeaders);

        // Transparent background and no border let the list blend into the surrounding panel
        // colour. Rows are drawn by the template that CreateConflictItemTemplate returns.
        ConflictsTable = new ListBox
        {
            Name = "ConflictsTable",
            Background = Argb(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            ItemTemplate = CreateConflictItemTemplate()
        };
        Grid.SetRow(ConflictsTable, 2);
        // The "conflicts" class is what the row styles in AddStyles select on. Without it those
        // styles would not apply to this list.
        ConflictsTable.Classes.Add("conflicts");
        ConflictsTable.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredItems"));
        // Selected is the root of every "Selected.…" path in the comparison pane, so
        // changing the selection repopulates the cards, editors and texts.
        ConflictsTable.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));
        listGrid.Children.Add(ConflictsTable);

        return new Border
        {
            Background = Argb(0xFFEDF2EC),
            BorderBrush = Argb(0xFFD6E1D6),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(14),
            Child = listGrid
        };
    }

    private Control CreateComparison()
    {
        // Rows Auto,*,Auto hold the column headers, the scrollable sections and the decision
        // panel. When the decision panel is hidden, its Auto row collapses to zero height.
        var comparison = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(22, 20)
        };
        Grid.SetColumn(comparison, 1);

        // The pattern "*,12,*,12,*" is three equal columns with two 12-pixel gutters in columns 1
        // and 3. For example, 900 pixels of width gives each content column (900 − 24) / 3 = 292
        // pixels. The same pattern is reused for the cards, content, properties and choice
        // buttons, so their columns line up.
        ComparisonHeaders = new Grid
        {
            Name = "ComparisonHeaders",
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        ComparisonHeaders.Children.Add(new TextBlock
        {
            Text = "LINKS",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFF527368),
            LetterSpacing = 1,
            Margin = new Thickness(12, 0)
        });
        var middleHeader = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFF126A62),
            LetterSpacing = 0.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0)
        };
        Grid.SetColumn(middleHeader, 2);
        // Unlike the fixed LINKS and RECHTS texts, the centre heading is bound and wraps, so it
        // can change with the DataContext.
        middleHeader.Bind(TextBlock.TextProperty, new Binding("CenterHeading"));
        ComparisonHeaders.Children.Add(middleHeader);
        var rightHeader = new TextBlock
        {
            Text = "RECHTS",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFF527368),
            LetterSpacing = 1,
            Margin = new Thickness(12, 0)
        };
        Grid.SetColumn(rightHeader, 4);
        ComparisonHeaders.Children.Add(rightHeader);
        comparison.Children.Add(ComparisonHeaders);

        var sections = new StackPanel { Spacing = 18 };
        sections.Children.Add(CreateSideCards());
        sections.Children.Add(CreateContentSection());
        sections.Children.Add(CreatePropertiesSection());

        // Disabling horizontal scrolling limits the sections to the viewport width. Wrapping text
        // blocks therefore wrap instead of widening the pane.
        ComparisonScroll = new ScrollViewer
        {
            Name = "ComparisonScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = sections
        };
        Grid.SetRow(ComparisonScroll, 1);
        comparison.Children.Add(ComparisonScroll);

        comparison.Children.Add(CreateDecisionPanel());
        return comparison;
    }

    private Control CreateSideCards()
    {
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*") };

        // The left card reads from Selected.Left in column 0, the right card from
        // Selected.Right in column 4, and the summary card sits in column 2 between them.
        cards.Children.Add(CreateSideCard("Selected.Left", 0));

        var middleCard = new Border
        {
            Padding = new Thickness(12),
            Background = Argb(0xFFEDF4EA),
            BorderBrush = Argb(0xFFC5DCC6)
        };
        Grid.SetColumn(middleCard, 2);
        middleCard.Classes.Add("card");
        var middlePanel = new StackPanel { Spacing = 8 };
        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Argb(0xFF466142)
        };
        // CenterSummary is read from the window's DataContext, not from Selected, unlike the two
        // side cards next to it.
        summary.Bind(TextBlock.TextProperty, new Binding("CenterSummary"));
        middlePanel.Children.Add(summary);
        var mergeHint = new TextBlock
        {
            FontSize = 11,
            Foreground = Argb(0xFF637967),
            TextWrapping = TextWrapping.Wrap
        };
        // The hint stays hidden while HasProposal is false, even when ProposalActionHint holds
        // text.
        mergeHint.Bind(IsVisibleProperty, new Binding("HasProposal"));
        mergeHint.Bind(TextBlock.TextProperty, new Binding("ProposalActionHint"));
        middlePanel.Children.Add(mergeHint);
        middleCard.Child = middlePanel;
        cards.Children.Add(middleCard);

        cards.Children.Add(CreateSideCard("Selected.Right", 4));
        return cards;
    }

    /// <summary>
    /// sidePath is used as a binding prefix, so the side object must expose Color, Title, Context,
    /// Modified and Tags, as ReadableEntry does.
    /// </summary>
    private static Control CreateSideCard(string sidePath, int column)
    {
        // The "card" class is added below, so any card styling comes from a style that selects
        // that class.
        var card = new Border { Padding = new Thickness(12) };
        Grid.SetColumn(card, column);
        card.Classes.Add("card");

        var panel = new StackPanel { Spacing = 6 };

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // A 12 by 12 border with a corner radius of 6, half its size, is drawn as a circle. Its
        // fill is bound to the side's Color.
        var marker = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        marker.Bind(Border.BackgroundProperty, new Binding(sidePath + ".Color"));
        titleRow.Children.Add(marker);
        var title = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding(sidePath + ".Title"));
        titleRow.Children.Add(title);
        panel.Children.Add(titleRow);

        var subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = Argb(0xFF617568),
            TextWrapping = TextWrapping.Wrap
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding(sidePath + ".Context"));
        panel.Children.Add(subtitle);

        var modified = new TextBlock
        {
            FontSize = 11,
            Foreground = Argb(0xFF617568)
        };
        modified.Bind(TextBlock.TextProperty, new Binding(sidePath + ".Modified"));
        panel.Children.Add(modified);

        var tags = new TextBlock
        {
            FontSize = 11,
            Foreground = Argb(0xFF126A62),
            TextWrapping = TextWrapping.Wrap
        };
        tags.Bind(TextBlock.TextProperty, new Binding(sidePath + ".Tags"));
        panel.Children.Add(tags);

        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Stacks the section caption, the note-editing toggle, the containment hint, the editor hint
    /// and the overlapping content grid from top to bottom.
    /// </summary>
    private Control CreateContentSection()
    {
        var section = new StackPanel { Spacing = 8 };

        section.Children.Add(new TextBlock
        {
            Text = "INHALT · ÄNDERUNGEN SIND FARBIG HINTERLEGT",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1,
            Foreground = Argb(0xFF637C6B)
        });

        var editNotes = new CheckBox
        {
            Content = "Notiztexte bearbeiten",
            FontSize = 12
        };
        // The checkbox is hidden while CanEditNotes is false, and when shown it writes its state
        // two-way into EditNotes.
        editNotes.Bind(IsVisibleProperty, new Binding("CanEditNotes"));
        editNotes.Bind(ToggleButton.IsCheckedProperty, new Binding("EditNotes"));
        section.Children.Add(editNotes);

        var noteInfoText = new TextBlock
        {
            FontSize = 12,
            Foreground = Argb(0xFF235442),
            TextWrapping = TextWrapping.Wrap
        };
        noteInfoText.Bind(TextBlock.TextProperty, new Binding("NoteContainmentHint"));
        var noteInfo = new Border
        {
            Background = Argb(0xFFE4EDE1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 9),
            Child = noteInfoText
        };
        // The hint's border, background included, is hidden entirely while HasNoteContainmentHint
        // is false, not just its text.
        noteInfo.Bind(IsVisibleProperty, new Binding("HasNoteContainmentHint"));
        section.Children.Add(noteInfo);

        var editorHint = new TextBlock
        {
            Text = "Übernommen wird der Text der gewählten Option. Bearbeitete Texte werden als Klartext gespeichert.",
            FontSize = 11,
            Foreground = Argb(0xFF637C6B),
            TextWrapping = TextWrapping.Wrap
        };
        // This hint, both side editor panels and the merged editor all share the ShowNoteEditors
        // flag, so they appear and disappear together.
        editorHint.Bind(IsVisibleProperty, new Binding("ShowNoteEditors"));
        section.Children.Add(editorHint);

        // Several children share cells in this grid. diffRows spans all five columns, while the
        // editors, merged panel, proposal rows and preview overlap in column 2. The visibility
        // bindings (ShowTextDiff, ShowNoteEditors, ShowMergedNote, ShowProposalContent, ShowCommonContent)
        // decide which of them are visible.
        ContentColumns = new Grid
        {
            Name = "ContentColumns",
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*")
        };

        // Spanning all five columns lets each diff row lay out its own left, centre and right
        // parts across the full width.
        var diffRows = new ItemsControl { ItemTemplate = CreateDiffRowTemplate() };
        Grid.SetColumnSpan(diffRows, 5);
        diffRows.Bind(IsVisibleProperty, new Binding("ShowTextDiff"));
        diffRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("TextRows"));
        ContentColumns.Children.Add(diffRows);

        // The side editors accept up to 1,000,000 characters each and sit in columns 0 and 4.
        LeftNoteEditor = CreateNoteEditor("LeftNoteEditor", "Selected.LeftEditor.Text", 1000000);
        ContentColumns.Children.Add(CreateEditorPanel("Selected.LeftEditor.IsEdited", "Text bearbeitet", LeftNoteEditor, 0));

        RightNoteEditor = CreateNoteEditor("RightNoteEditor", "Selected.RightEditor.Text", 1000000);
        ContentColumns.Children.Add(CreateEditorPanel("Selected.RightEditor.IsEdited", "Text bearbeitet", RightNoteEditor, 4));

        // Visibility is nested here: the whole panel follows ShowMergedNote, while its editor
        // follows ShowNoteEditors and its read-only text follows ShowTextDiff.
        var mergedPanel = new StackPanel { Spacing = 6 };
        Grid.SetColumn(mergedPanel, 2);
        mergedPanel.Bind(IsVisibleProperty, new Binding("ShowMergedNote"));
        mergedPanel.Children.Add(CreateEditedLabel("Selected.MergedEditor.IsEdited", "Zusammengeführten Text bearbeitet"));

        // The merged editor allows 2,000,000 characters, twice each side's limit, so both full
        // side texts fit in it together.
        MergedNoteEditor = CreateNoteEditor("MergedNoteEditor", "Selected.MergedEditor.Text", 2000000);
        MergedNoteEditor.Background = Argb(0xFFF1F6ED);
        MergedNoteEditor.Bind(IsVisibleProperty, new Binding("ShowNoteEditors"));
        mergedPanel.Children.Add(MergedNoteEditor);

        var mergedText = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(12, 4)
        };
        // The read-only merged text appears in diff view and the editor in edit view, both bound
        // to the same MergedEditor.Text.
        mergedText.Bind(IsVisibleProperty, new Binding("ShowTextDiff"));
        mergedText.Bind(TextBlock.TextProperty, new Binding("Selected.MergedEditor.Text"));
        mergedPanel.Children.Add(mergedText);

        var recompute = new Button
        {
            Content = "Vorschlag neu berechnen",
            FontSize = 11,
            Padding = new Thickness(10, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Through the command, the button's enabled state follows RebuildNoteCommand's CanExecute,
        // as with any command-bound button.
        recompute.Bind(Button.CommandProperty, new Binding("RebuildNoteCommand"));
        recompute.Classes.Add("secondary");
        mergedPanel.Children.Add(recompute);
        ContentColumns.Children.Add(mergedPanel);

        // Shares column 2 with the merged panel and the preview, so ShowProposalContent decides
        // whether the proposal rows take that space.
        var proposalRows = new ItemsControl { ItemTemplate = CreateProposalRowTemplate() };
        Grid.SetColumn(proposalRows, 2);
        proposalRows.Bind(IsVisibleProperty, new Binding("ShowProposalContent"));
        proposalRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProposalRows"));
        ContentColumns.Children.Add(proposalRows);

        var previewText = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        // The preview shows CommonText in column 2 and is visible only while ShowCommonContent is
        // true.
        previewText.Bind(TextBlock.TextProperty, new Binding("CommonText"));
        var preview = new Border
        {
            Background = Argb(0xFFEDF4EA),
            Padding = new Thickness(12, 4),
            CornerRadius = new CornerRadius(5),
            Child = previewText
        };
        Grid.SetColumn(preview, 2);
        preview.Bind(IsVisibleProperty, new Binding("ShowCommonContent"));
        ContentColumns.Children.Add(preview);

        section.Children.Add(ContentColumns);
        return section;
    }

    /// <summary>
    /// Bound to a bool path, the label is shown only while that value is true. It serves both the
    /// side editor panels and the merged panel.
    /// </summary>
    private static TextBlock CreateEditedLabel(string isEditedPath, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            Foreground = Argb(0xFF126A62),
            FontSize = 11
        };
        label.Bind(IsVisibleProperty, new Binding(isEditedPath));
        return label;
    }

    /// <summary>
    /// Builds a multi-line, wrapping editor that grows from 260 to 500 pixels tall and then scrolls
    /// vertically. The explicit two-way binding writes every edit back to the bound text path.
    /// </summary>
    private static TextBox CreateNoteEditor(string name, string textPath, int maxLength)
    {
        var editor = new TextBox
        {
            Name = name,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            MinHeight = 260,
            MaxHeight = 500,
            MaxLength = maxLength,
            Padding = new Thickness(12),
            VerticalContentAlignment = VerticalAlignment.Top
        };
        editor.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Auto);
        return editor;
    }

    /// <summary>
    /// The "edited" label sits above the editor and shows only while the IsEdited path is true. The
    /// whole panel is hidden unless ShowNoteEditors is true.
    /// </summary>
    private static Control CreateEditorPanel(string isEditedPath, string label, TextBox editor, int column)
    {
        // The panel is placed in the requested grid column, so the same builder serves the left
        // editor in column 0 and the right editor in column 4.
        var panel = new StackPanel { Spacing = 6 };
        Grid.SetColumn(panel, column);
        panel.Bind(IsVisibleProperty, new Binding("ShowNoteEditors"));
        panel.Children.Add(CreateEditedLabel(isEditedPath, label));
        panel.Children.Add(editor);
        return panel;
    }

    private Control CreatePropertiesSection()
    {
        var section = new StackPanel { Spacing = 10 };

        section.Children.Add(new TextBlock
        {
            Text = "EIGENSCHAFTEN UND BEZUG VERGLEICHEN",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFF637C6B),
            LetterSpacing = 1
        });

        // Headers share the "*,12,*,12,*" layout, so Links, the common column and Rechts sit above
        // the matching parts of each field row.
        var headers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*") };
        headers.Children.Add(new TextBlock
        {
            Text = "Links",
            Margin = new Thickness(12, 0),
            FontSize = 11,
            Foreground = Argb(0xFF637C6B)
        });
        var common = new TextBlock
        {
            Text = "Gemeinsam / Lösungsvorschlag",
            Margin = new Thickness(12, 0),
            FontSize = 11,
            Foreground = Argb(0xFF126A62),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(common, 2);
        headers.Children.Add(common);
        var right = new TextBlock
        {
            Text = "Rechts",
            Margin = new Thickness(12, 0),
            FontSize = 11,
            Foreground = Argb(0xFF637C6B)
        };
        Grid.SetColumn(right, 4);
        headers.Children.Add(right);
        section.Children.Add(headers);

        PropertiesComparison = new ItemsControl
        {
            Name = "PropertiesComparison",
            ItemTemplate = CreateComparisonFieldTemplate()
        };
        // Each item in FieldRows is drawn by the template that CreateComparisonFieldTemplate
        // returns.
        PropertiesComparison.Bind(ItemsControl.ItemsSourceProperty, new Binding("FieldRows"));
        section.Children.Add(PropertiesComparison);

        return section;
    }

    /// <summary>
    /// The panel is placed in row 2 of the comparison grid and is hidden while CanChoose is false.
    /// </summary>
    private Control CreateDecisionPanel()
    {
        // The top margin of 16 separates the panel from the scrollable sections above it.
        var decision = new Border
        {
            Background = Argb(0xFFE4EDE1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(decision, 2);
        decision.Bind(IsVisibleProperty, new Binding("CanChoose"));

        var panel = new StackPanel { Spacing = 8 };

        var prompt = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Argb(0xFF466142),
            Margin = new Thickness(12, 10, 12, 0)
        };
        // KeepBothHint supplies the prompt text above the three choice buttons.
        prompt.Bind(TextBlock.TextProperty, new Binding("KeepBothHint"));
        panel.Children.Add(prompt);

        ChoiceColumns = new Grid
        {
            Name = "ChoiceColumns",
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*")
        };

        // The left and right buttons have fixed captions, while the middle button's caption is
        // bound to BothChoiceLabel.
        LeftChoice = CreateChoiceButton("LeftChoice", "ChooseLeftCommand", "IsLeftSelected", 0);
        LeftChoice.Content = "Links behalten";
        ChoiceColumns.Children.Add(LeftChoice);

        BothChoice = CreateChoiceButton("BothChoice", "ChooseBothCommand", "IsBothSelected", 2);
        BothChoice.Bind(ContentControl.ContentProperty, new Binding("BothChoiceLabel"));
        ChoiceColumns.Children.Add(BothChoice);

        RightChoice = CreateChoiceButton("RightChoice", "ChooseRightCommand", "IsRightSelected", 4);
        RightChoice.Content = "Rechts behalten";
        ChoiceColumns.Children.Add(RightChoice);

        panel.Children.Add(ChoiceColumns);

        var status = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Argb(0xFF126A62),
            Margin = new Thickness(12, 0, 12, 10)
        };
        // SelectionDecision is shown below the buttons as the current choice status.
        status.Bind(TextBlock.TextProperty, new Binding("SelectionDecision"));
        panel.Children.Add(status);

        decision.Child = panel;
        return decision;
    }

    /// <summary>
    /// Each button fills its grid column and runs the command found at commandPath. "choice" is
    /// added once, but "selected" is switched on and off by the bool at selectedPath, which brings
    /// in the selected styles from AddStyles.
    /// </summary>
    private static Button CreateChoiceButton(string name, string commandPath, string selectedPath, int column)
    {
        var button = new Button
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(button, column);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Classes.Add("choice");
        button.BindClass("selected", new Binding(selectedPath), null);
        return button;
    }

    private Control CreateFooter()
    {
        var footer = new Border
        {
            Background = Argb(0xFFFFFFFF),
            Padding = new Thickness(24, 14),
            BorderBrush = Argb(0xFFD6E1D6),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        Grid.SetRow(footer, 2);

        // The text column takes the free width, and the two buttons keep their natural widths at
        // the right edge.
        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        footerGrid.Children.Add(new TextBlock
        {
            Text = "Lesbare Vorschau · Interne Datenbank-IDs werden ausgeblendet",
            FontSize = 11,
            Foreground = Argb(0xFF728574),
            VerticalAlignment = VerticalAlignment.Center
        });

        // Like the decision panel, this button is shown only while CanChoose is true.
        var next = new Button
        {
            Content = "Nächster offener Eintrag",
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(next, 1);
        next.Bind(Button.CommandProperty, new Binding("NextCommand"));
        next.Bind(IsVisibleProperty, new Binding("CanChoose"));
        next.Classes.Add("secondary");
        footerGrid.Children.Add(next);

        // The caption and enabled state both come from bindings. The click is handled by the
        // window's ConfirmClick handler rather than by a command.
        var confirm = new Button();
        Grid.SetColumn(confirm, 2);
        confirm.Bind(ContentControl.ContentProperty, new Binding("ConfirmLabel"));
        // The button stays disabled while CanConfirm is false, so ConfirmClick can only run once
        // confirming is allowed.
        confirm.Bind(IsEnabledProperty, new Binding("CanConfirm"));
        confirm.Classes.Add("primary");
        confirm.Click += ConfirmClick;
        footerGrid.Children.Add(confirm);

        footer.Child = footerGrid;
        return footer;
    }
}
