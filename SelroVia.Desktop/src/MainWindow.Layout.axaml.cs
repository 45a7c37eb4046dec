/*
 * Builds the main window's whole visual tree in code: a header, a scrolling content column and a
 * footer, stacked in a three-row grid. InitializeComponent loads the XAML part first, then
 * replaces Content with the tree built here. While the Build methods run, they register the named
 * controls in a NameScope that is created by hand. That scope is then attached to the window and
 * completed, so FindControl and the two properties can reach those controls. Nearly every changing
 * value reaches the screen through a binding path resolved against the inherited data context, so
 * the view model must expose each path named here. Rows of the automatic-merge table come from the
 * first entry of the window's DataTemplates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using SelroVia.Desktop.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace SelroVia.Desktop;

/// <summary>Main desktop window: compare, resolve, save.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Looks the card up by name through the window's name scope on every access; it returns the
    /// Border that BuildAutomaticMergeOverview registered, so the lookup depends on
    /// InitializeComponent having attached that scope.
    /// </summary>
    public Border AutomaticMergeOverview => this.FindControl<Border>("AutomaticMergeOverview");

    /// <summary>
    /// Returns the Expander itself, registered in BuildConflictRules, not the card Border that
    /// wraps it.
    /// </summary>
    public Expander ConflictRules => this.FindControl<Expander>("ConflictRules");

    /// <summary>
    /// The XAML load runs first, so the later Content assignment replaces whatever content XAML
    /// set, while the DataTemplates it loaded stay in place for BuildAutomaticMergeRow. Names are
    /// registered during the Build calls, before Complete, because Avalonia's NameScope rejects
    /// registrations once it is completed; any new named control must be registered inside a Build
    /// method.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var nameScope = new NameScope();

        Title = "SelroVia · Library Merger";
        Width = 1080;
        Height = 900;
        MinWidth = 900;
        MinHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(BuildHeader(nameScope));
        root.Children.Add(BuildContent(nameScope));
        root.Children.Add(BuildFooter());
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Wraps a packed ARGB value in an immutable brush. Every value passed in this file has 0xFF in
    /// the top byte, so all these brushes are fully opaque.
    /// </summary>
    private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);

    private Control BuildHeader(NameScope nameScope)
    {
        // The title column is the only star column, so it absorbs the spare width and pushes the
        // badge and the credits button to the right edge; the logo, badge and button keep their
        // natural sizes.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        // The logo tile sits in column 0 by default. Stretch.Uniform scales the path geometry to
        // fit the 28×28 box without distorting its proportions.
        headerGrid.Children.Add(new Border
        {
            Background = SolidBrush(0xFF2A514A),
            CornerRadius = new CornerRadius(10),
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 15, 0),
            Child = new Path
            {
                Data = Geometry.Parse("M 3,4 L 10,4 L 15,10 L 22,10 M 18,6 L 22,10 L 18,14 M 3,20 L 10,20 L 15,14 L 22,14"),
                Stroke = SolidBrush(0xFFC8E6CB),
                StrokeThickness = 2,
                Width = 28,
                Height = 28,
                Stretch = Stretch.Uniform
            }
        });

        var titlePanel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(new TextBlock
        {
            Text = "SelroVia",
            FontSize = 23,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidBrush(0xFFFFFFFF)
        });
        titlePanel.Children.Add(new TextBlock
        {
            Text = "Deine Notizen. Gemeinsam an einem Ort.",
            FontSize = 12,
            Foreground = SolidBrush(0xFFBCD0C7)
        });
        headerGrid.Children.Add(titlePanel);

        headerGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 2,
            Background = SolidBrush(0xFF284E47),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(13, 7),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "LOKAL AUF DEINEM PC",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = 1.1,
                Foreground = SolidBrush(0xFFD0E5D6)
            }
        });

        // The button is registered under the same string as its Name, so lookups through the
        // window's scope find it.
        var copyrightButton = new Button
        {
            Name = "CopyrightButton",
            [Grid.ColumnProperty] = 3,
            Content = "© Copyright",
            Classes = { "header-credit" },
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("CopyrightButton", copyrightButton);
        // ShowCredits runs when Click is raised directly on the button or bubbles through it. No
        // handledEventsToo argument is passed, so a Click already marked handled does not reach
        // it.
        copyrightButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(ShowCredits), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(copyrightButton, "Danksagung, MIT-Lizenz und Originalprojekt auf GitHub");
        headerGrid.Children.Add(copyrightButton);

        // This outer border supplies the header background and padding. It sets no Grid.Row, so it
        // lands in row 0 of the root grid.
        return new Border
        {
            Background = SolidBrush(0xFF173C38),
            Padding = new Thickness(32, 23),
            Child = headerGrid
        };
    }

    private Control BuildContent(NameScope nameScope)
    {
        var content = new StackPanel
        {
            Margin = new Thickness(32, 26, 32, 28),
            Spacing = 20
        };

        // The order of these adds is the top-to-bottom order on screen.
        content.Children.Add(BuildIntro());
        content.Children.Add(BuildSteps());
        content.Children.Add(BuildBackupCards(nameScope));
        content.Children.Add(BuildAutomaticMergeOverview(nameScope));
        content.Children.Add(BuildConflictRules(nameScope));

        var originalsPanel = new StackPanel { Spacing = 5 };
        originalsPanel.Children.Add(new TextBlock
        {
            Text = "Deine Originale bleiben erhalten.",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = SolidBrush(0xFF35553E)
        });
        originalsPanel.Children.Add(new TextBlock
        {
            Text = "Das Ergebnis wird als neue .jwlibrary-Datei gespeichert. Importiere es anschließend in JW Library.",
            FontSize = 12,
            Foreground = SolidBrush(0xFF57745B),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new Border
        {
            Background = SolidBrush(0xFFE7EEE5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(17, 14),
            Child = originalsPanel
        });

        // The whole saved-output block shows only while HasOutput is true. The read-only TextBox
        // displays Output in a field the user can select and copy from, unlike a plain TextBlock.
        var savedPanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasOutput"),
            Spacing = 7
        };
        savedPanel.Children.Add(new TextBlock
        {
            Text = "GESPEICHERTES BACKUP",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidBrush(0xFF126A62)
        });
        savedPanel.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Output"),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(savedPanel);

        content.Children.Add(new TextBlock
        {
            Text = "Unabhängiges Projekt · Basierend auf go-library-merger von SolvaRo · Keine Verbindung zu Watch Tower.",
            FontSize = 10,
            Foreground = SolidBrush(0xFF829185),
            TextWrapping = TextWrapping.Wrap
        });

        // With horizontal scrolling disabled, the content is measured at the viewport width, which
        // lets the wrapping text blocks wrap instead of widening the stack. The vertical bar
        // appears only when the stack is taller than row 1.
        return new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
    }

    private static Control BuildIntro()
    {
        // The text column takes the spare width; the version badge keeps its natural size on the
        // right.
        var introGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var introText = new StackPanel { Spacing = 7 };
        introText.Children.Add(new TextBlock
        {
            Text = "Zwei Backups. Eine Bibliothek.",
            FontSize = 29,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.7
        });
        introText.Children.Add(new TextBlock
        {
            Text = "Führe deine JW Library® Backups zusammen und entscheide selbst bei Konflikten.",
            FontSize = 14,
            Foreground = SolidBrush(0xFF5B7068),
            TextWrapping = TextWrapping.Wrap
        });
        introGrid.Children.Add(introText);

        // Top alignment plus a 4-px top margin keeps the badge beside the headline even when the
        // subtitle wraps onto more lines.
        introGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 1,
            Background = SolidBrush(0xFFE4EDE6),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 4, 0, 0),
            Child = new TextBlock
            {
                Text = "WINDOWS · v0.8.2",
                FontSize = 10,
                Foreground = SolidBrush(0xFF4F6A5D),
                FontWeight = FontWeight.SemiBold
            }
        });

        return introGrid;
    }

    private static Control BuildSteps()
    {
        // The steps go into star columns 0, 2 and 4, which split the leftover width equally. The
        // arrows go into the Auto columns 1 and 3.
        var stepsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*"),
            Margin = new Thickness(0, 2, 0, 0)
        };

        // Only the first step receives isCurrent true, and nothing in this file changes it later,
        // so step 1 is always the highlighted one.
        stepsGrid.Children.Add(CreateStep("1", "Backups auswählen", true, 0));
        stepsGrid.Children.Add(CreateStepArrow(1));
        stepsGrid.Children.Add(CreateStep("2", "Konflikte entscheiden", false, 2));
        stepsGrid.Children.Add(CreateStepArrow(3));
        stepsGrid.Children.Add(CreateStep("3", "Ergebnis speichern", false, 4));

        return stepsGrid;
    }

    private static Control CreateStep(string number, string label, bool isCurrent, int column)
    {
        var step = new StackPanel
        {
            [Grid.ColumnProperty] = column,
            Orientation = Orientation.Horizontal,
            Spacing = 9
        };

        // A CornerRadius of 14 is more than half of the 26-px side (13), so the number badge
        // renders as a full circle. isCurrent picks both the background and the number colour.
        step.Children.Add(new Border
        {
            Background = SolidBrush(isCurrent ? 0xFF126A62 : 0xFFE1E9E2),
            CornerRadius = new CornerRadius(14),
            Width = 26,
            Height = 26,
            Child = new TextBlock
            {
                Text = number,
                Foreground = SolidBrush(isCurrent ? 0xFFFFFFFF : 0xFF456455),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            }
        });

        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        // Only the current step's label is bold, which adds a second cue besides the badge colour.
        if (isCurrent)
        {
            labelText.FontWeight = FontWeight.SemiBold;
        }
        step.Children.Add(labelText);

        return step;
    }

    /// <summary>
    /// The arrow's 16-px margin on each side keeps it apart from the neighbouring steps, whose star
    /// columns shrink as the window narrows.
    /// </summary>
    private static Control CreateStepArrow(int column) => new TextBlock
    {
        [Grid.ColumnProperty] = column,
        Text = "→",
        Margin = new Thickness(16, 0),
        Foreground = SolidBrush(0xFF9AAEA1),
        VerticalAlignment = VerticalAlignment.Center
    };

    private static Control BuildBackupCards(NameScope nameScope)
    {
        // The two cards go into equal star columns 0 and 2, with a fixed 20-px gutter column
        // between them.
        var cardsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };

        // These strings are binding paths and a control name, not values. If the left and right
        // strings were swapped, each backup's data would appear under the other heading.
        cardsGrid.Children.Add(CreateBackupCard(
            0, "LINKES BACKUP", "A",
            "LeftName", "LeftPath", "LeftMetadata", "LeftStats",
            "ChooseLeftCommand", "BrowseLeftCommand", "BrowseLeftBackup", nameScope));

        cardsGrid.Children.Add(CreateBackupCard(
            2, "RECHTES BACKUP", "B",
            "RightName", "RightPath", "RightMetadata", "RightStats",
            "ChooseRightCommand", "BrowseRightCommand", "BrowseRightBackup", nameScope));

        return cardsGrid;
    }

    /// <summary>
    /// Each parameter ending in Path is a binding path resolved against the inherited data context.
    /// browseButtonName must be unique within nameScope, because registering a name already held by
    /// another control throws.
    /// </summary>
    private static Control CreateBackupCard(
        int column,
        string heading,
        string letter,
        string fileNamePath,
        string filePath,
        string metadataPath,
        string statsPath,
        string chooseCommandPath,
        string browseCommandPath,
        string browseButtonName,
        NameScope nameScope)
    {
        var card = new StackPanel { Spacing = 12 };

        var headingGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headingGrid.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1.3,
            Foreground = SolidBrush(0xFF527368)
        });
        headingGrid.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = letter,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = SolidBrush(0xFF9EB6A4)
        });
        card.Children.Add(headingGrid);

        // A long file name is trimmed with an ellipsis, and its tooltip binds to the full path so
        // the hidden part can still be read.
        card.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(fileNamePath),
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding(filePath)
        });

        // MinHeight 35 keeps room for this line when the metadata is empty or short, so the
        // controls below do not jump upward.
        card.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(metadataPath),
            FontSize = 12,
            Foreground = SolidBrush(0xFF65776D),
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 35
        });

        // The path box binds both its text and its tooltip to filePath, so the tooltip reveals the
        // full path when the box trims it.
        card.Children.Add(new Border
        {
            Background = SolidBrush(0xFFF4F7F3),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(filePath),
                FontSize = 11,
                Foreground = SolidBrush(0xFF728376),
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!ToolTip.TipProperty] = new Binding(filePath)
            }
        });

        card.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(statsPath),
            FontSize = 11,
            Foreground = SolidBrush(0xFF126A62),
            TextWrapping = TextWrapping.Wrap
        });

        // As with every command-bound button here, the button's enabled state follows the bound
        // command's CanExecute.
        card.Children.Add(new Button
        {
            Content = "Datei auswählen …",
            [!Button.CommandProperty] = new Binding(chooseCommandPath),
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        });

        // The button is registered under browseButtonName, which differs between the two cards
        // ("BrowseLeftBackup" and "BrowseRightBackup"), so both registrations succeed.
        var browseButton = new Button
        {
            Name = browseButtonName,
            Content = "Backup durchsehen …",
            [!Button.CommandProperty] = new Binding(browseCommandPath),
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        nameScope.Register(browseButtonName, browseButton);
        card.Children.Add(browseButton);

        return new Border
        {
            [Grid.ColumnProperty] = column,
            Classes = { "card" },
            Child = card
        };
    }

    /// <summary>
    /// The card is hidden until HasAutomaticStats is true.
    /// </summary>
    private Control BuildAutomaticMergeOverview(NameScope nameScope)
    {
        var overview = new StackPanel { Spacing = 10 };

        overview.Children.Add(new TextBlock
        {
            Text = "Ohne Konflikt ins neue Backup",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });

        overview.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AutomaticSummary"),
            Foreground = SolidBrush(0xFF126A62),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        overview.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AutomaticSourceSummary"),
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap
        });

        // With "2*,*,*,*,*" the type column gets 2/6 of the width and each count column 1/6; at
        // 600 px that is 200 px and 100 px each. Template rows line up under these headers only if
        // they use the same proportions.
        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,*,*,*"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        columnHeaders.Children.Add(new TextBlock
        {
            Text = "Datentyp",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        });
        columnHeaders.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = "Aus links",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        columnHeaders.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Text = "In beiden",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        columnHeaders.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 3,
            Text = "Aus rechts",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        columnHeaders.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 4,
            Text = "Ergebnis",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        overview.Children.Add(columnHeaders);

        // Each item in AutomaticRows is expected to be an AutomaticMergeRow, because the
        // template is typed to it.
        overview.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AutomaticRows"),
            ItemTemplate = new FuncDataTemplate<AutomaticMergeRow>((row, _) => BuildAutomaticMergeRow(row))
        });

        // By this caption's wording, the "In beiden" count is already part of both side counts.
        // For example, 5 from the left, 3 in both and 4 from the right would make a result of 5 +
        // 4 − 3 = 6.
        overview.Children.Add(new TextBlock
        {
            Text = "„In beiden“ ist in „Aus links“ und „Aus rechts“ enthalten und zählt im Ergebnis einmal. Gezählt werden nur konfliktfreie Datensätze; weitere kommen nach deiner Entscheidung hinzu.",
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap
        });

        // The card stays hidden while HasAutomaticStats is false. It is registered so that the
        // AutomaticMergeOverview property can find it.
        var overviewCard = new Border
        {
            Name = "AutomaticMergeOverview",
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasAutomaticStats"),
            Child = overview
        };
        nameScope.Register("AutomaticMergeOverview", overviewCard);

        return overviewCard;
    }

    /// <summary>
    /// A row of the automatic-merge card, laid out by the AutomaticMergeRow template of
    /// MainWindow.axaml.
    /// </summary>
    private Control BuildAutomaticMergeRow(AutomaticMergeRow row) => DataTemplates[0].Build(row)!;

    private static Control BuildConflictRules(NameScope nameScope)
    {
        var header = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 3)
        };
        header.Children.Add(new TextBlock
        {
            Text = "Regeln für Konflikte",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Standard: Jeden Konflikt gemeinsam prüfen",
            Classes = { "caption" }
        });
        // ConflictSummary and ConflictBreakdown sit in the expander header, so they stay visible
        // even when the rules are collapsed.
        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ConflictSummary"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidBrush(0xFF126A62),
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ConflictBreakdown"),
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap
        });

        var body = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 12, 0, 10)
        };
        // This bar has no value and animates continuously; it shows only while IsAnalyzing is
        // true.
        body.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            [!Visual.IsVisibleProperty] = new Binding("IsAnalyzing"),
            Height = 3,
            Foreground = SolidBrush(0xFF126A62)
        });
        body.Children.Add(new TextBlock
        {
            Text = "Wähle je Kategorie: jeden Konflikt prüfen, links, rechts oder beide behalten. Ist »Beide behalten« nicht möglich, wird der Konflikt zur Prüfung geöffnet. Für Notizen ist auch die neueste Version verfügbar.",
            FontSize = 12,
            Foreground = SolidBrush(0xFF647670),
            TextWrapping = TextWrapping.Wrap
        });

        // Rows 0, 2, 4 and 6 hold content, alternating a label row with a combo-box row. Rows 1
        // and 5 are 8-px gaps under the labels, and row 3 is an 18-px gap between the two blocks.
        // Columns 0, 2 and 4 hold content, with 16-px gutters between them. The second block fills
        // only columns 0 and 2.
        var rulesGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,8,Auto,18,Auto,8,Auto")
        };
        rulesGrid.Children.Add(CreateRuleLabel("Notizen", 0, 0));
        rulesGrid.Children.Add(CreateRuleLabel("Markierungen", 0, 2));
        rulesGrid.Children.Add(CreateRuleLabel("Lesezeichen", 0, 4));
        // Notes bind to their own list, NotePolicies, because notes offer an extra choice
        // the other categories don't. The others share SidePolicies.
        rulesGrid.Children.Add(CreateRuleComboBox("NotePolicies", "NotesPolicy", 2, 0));
        rulesGrid.Children.Add(CreateRuleComboBox("SidePolicies", "MarkingsPolicy", 2, 2));
        rulesGrid.Children.Add(CreateRuleComboBox("SidePolicies", "BookmarksPolicy", 2, 4));
        rulesGrid.Children.Add(CreateRuleLabel("Eingabefelder", 4, 0));
        rulesGrid.Children.Add(CreateRuleLabel("Playlists", 4, 2));
        rulesGrid.Children.Add(CreateRuleComboBox("SidePolicies", "InputFieldsPolicy", 6, 0));
        rulesGrid.Children.Add(CreateRuleComboBox("SidePolicies", "PlaylistsPolicy", 6, 2));
        body.Children.Add(rulesGrid);

        // The header, the rules and the progress bar are disabled together whenever IsIdle is
        // false, so the policies cannot change mid-operation. The expander starts expanded.
        var expander = new Expander
        {
            Name = "ConflictRules",
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            [!InputElement.IsEnabledProperty] = new Binding("IsIdle"),
            Header = header,
            Content = body
        };
        // Registered so that the ConflictRules property can return this expander rather than its
        // card border.
        nameScope.Register("ConflictRules", expander);

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20, 10),
            Child = expander
        };
    }

    private static Control CreateRuleLabel(string text, int row, int column) => new TextBlock
    {
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = column,
        Text = text,
        FontSize = 12
    };

    /// <summary>
    /// Items come from choicesPath. SelectedItem binds two-way by default, so picking an entry
    /// writes it back to selectedPath. A value held in selectedPath shows as selected only if it
    /// equals an item in the list.
    /// </summary>
    private static Control CreateRuleComboBox(string choicesPath, string selectedPath, int row, int column) => new ComboBox
    {
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = column,
        [!ItemsControl.ItemsSourceProperty] = new Binding(choicesPath),
        [!SelectingItemsControl.SelectedItemProperty] = new Binding(selectedPath)
    };

    private static Control BuildFooter()
    {
        var footer = new StackPanel { Spacing = 12 };

        // Minimum stays at its default of 0 and Maximum is 100, so Progress acts as a percentage:
        // a value of 50 fills half the bar, and the range keeps out-of-range values at the ends.
        footer.Children.Add(new ProgressBar
        {
            [!RangeBase.ValueProperty] = new Binding("Progress"),
            Maximum = 100,
            Height = 4,
            Foreground = SolidBrush(0xFF126A62),
            Background = SolidBrush(0xFFE9EEE9)
        });

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var statusPanel = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0)
        };
        // Status wraps, and SolvedText appears beneath it as a caption. The 20-px right margin
        // keeps long status text away from the buttons.
        statusPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Status"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        statusPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SolvedText"),
            Classes = { "caption" }
        });
        statusGrid.Children.Add(statusPanel);

        // The actions panel is in the Auto column, so the buttons keep their natural width, and
        // the status text wraps within whatever width remains.
        var actions = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Cancel is shown by IsBusy, while Compare and Merge are shown by IsIdle. Both states
        // can hold at once, and both can be false, which leaves no button visible.
        actions.Children.Add(new Button
        {
            Content = "Abbrechen",
            [!Button.CommandProperty] = new Binding("CancelCommand"),
            [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
            Classes = { "secondary" }
        });
        actions.Children.Add(new Button
        {
            Content = "Vergleichen",
            [!Button.CommandProperty] = new Binding("CompareCommand"),
            [!Visual.IsVisibleProperty] = new Binding("IsIdle"),
            Classes = { "secondary" }
        });
        actions.Children.Add(new Button
        {
            Content = "Zusammenführen & speichern",
            [!Button.CommandProperty] = new Binding("MergeCommand"),
            [!Visual.IsVisibleProperty] = new Binding("IsIdle"),
            Classes = { "primary" }
        });
        statusGrid.Children.Add(actions);

        footer.Children.Add(statusGrid);

        // The footer sits in root row 2, outside the ScrollViewer, so the progress bar and buttons
        // stay visible while the content scrolls. The 1-px top border separates it from the
        // content.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Background = SolidBrush(0xFFFFFFFF),
            BorderBrush = SolidBrush(0xFFDCE4DE),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(32, 17),
            Child = footer
        };
    }
}
