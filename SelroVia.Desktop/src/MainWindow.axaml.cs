/*
 * Serves as the code-behind of the main window. It creates a MainViewModel and passes it four
 * callbacks: pick a backup, pick an output file, review conflicts and browse a backup. The view
 * model can then open dialogs without using UI types itself. The window-layout service is
 * optional, and every use of it is null-guarded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelroVia.Core;
using SelroVia.Desktop.ViewModels;
using System.Threading;

namespace SelroVia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// One filter is shared by the open picker and the save picker, so both offer only files
    /// matching *.jwlibrary.
    /// </summary>
    private static readonly FilePickerFileType BackupType = new("JW Library Backup")
    {
        Patterns = ["*.jwlibrary"]
    };

    private readonly MainViewModel model;
    private readonly WindowLayoutService? windowLayouts;

    /// <summary>
    /// Passes null, so the layout-service calls below are skipped.
    /// </summary>
    public MainWindow() : this(null)
    {
    }

    public MainWindow(WindowLayoutService? windowLayouts)
    {
        InitializeComponent();
        this.windowLayouts = windowLayouts;
        model = new MainViewModel(
            PickBackupAsync,
            PickOutputAsync,
            ReviewAsync,
            BrowseBackupAsync);
        DataContext = model;
        // Calls the model's Cancel when the window is closing.
        Closing += (_, _) => model.Cancel();
        windowLayouts?.Attach(this, "main");
    }

    private async void ShowCredits(object? sender, RoutedEventArgs e)
        => await new CreditsWindow(windowLayouts, null).ShowDialog(this);

    private Task BrowseBackupAsync(BackupInfo backup)
    {
        // Resolves the bridge executable under a Backend folder in the application's base
        // directory and builds a new client each time a backup is browsed.
        var client = new BridgeClient(
            Path.Combine(AppContext.BaseDirectory, "Backend", "library-merger-bridge.exe"));
        var browser = new BackupBrowserWindow(
            new BackupBrowserViewModel(backup, client), windowLayouts);
        return browser.ShowDialog(this);
    }

    /// <summary>
    /// Conflicts and differences are shown in the diff browser.
    /// </summary>
    private Task<ConflictResolution?> ReviewAsync(
        BridgeEvent message,
        bool readOnly,
        CancellationToken token)
        => PromptConflictsAsync(message, readOnly, token);

    private async Task<string?> PickBackupAsync(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [BackupType]
        });
        // Returns null if the picker was dismissed or the chosen file has no local path.
        return files.Count == 0
            ? null : files[0].TryGetLocalPath();
    }

    private async Task<string?> PickOutputAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zusammengeführtes Backup als neue Datei speichern",
            SuggestedFileName = $"Zusammengefuehrt-{DateTime.Now:yyyyMMdd-HHmmss}.jwlibrary",
            DefaultExtension = "jwlibrary",
            FileTypeChoices = [BackupType]
        });
        // Returns null when the save dialog is cancelled.
        return file?.TryGetLocalPath();
    }
}
