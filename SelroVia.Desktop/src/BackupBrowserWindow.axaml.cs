/*
 * Shows a backup browser view model in a window, starting its load once the window is loaded and
 * cancelling it when the window closes.
 */
using Avalonia.Controls;
using SelroVia.Desktop.ViewModels;

namespace SelroVia.Desktop;

public partial class BackupBrowserWindow : Window
{
    public BackupBrowserWindow()
    {
        InitializeComponent();
    }

    public BackupBrowserWindow(BackupBrowserViewModel model, WindowLayoutService? windowLayouts = null) : this()
    {
        DataContext = model;
        // The async lambda is not awaited by the event, so any exception from LoadAsync is raised
        // on the UI thread's context rather than returned.
        Loaded += async (_, _) => await model.LoadAsync();
        Closed += (_, _) => model.Cancel();
        windowLayouts?.Attach(this, "backup-browser");
    }

    private void CloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
