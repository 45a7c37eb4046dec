/*
 * Shows a diff browser view model in a window, keeps its conflicts list scrolled to the model's
 * selection, and closes with a resolution result when the user confirms.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelroVia.Core;
using SelroVia.Desktop.ViewModels;
using System.ComponentModel;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
    public DiffBrowserWindow(DiffBrowserViewModel model, WindowLayoutService? windowLayouts = null) : this()
    {
        DataContext = model;
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing on close stops the model from calling into a closed window.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        windowLayouts?.Attach(this, "diff-browser");
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DiffBrowserViewModel.Selected) && sender is DiffBrowserViewModel model
            && model.Selected is { } selected)
        {
            // Posting runs the scroll on a later dispatcher pass instead of inside the change
            // notification. A missing ConflictsTable makes it do nothing.
            Dispatcher.UIThread.Post(() => this.FindControl<ListBox>("ConflictsTable")?.ScrollIntoView(selected));
        }
    }

    private void ConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DiffBrowserViewModel model && model.CanConfirm)
        {
            // A read-only browser returns an empty ConflictResolution. Otherwise Resolution is
            // treated as non-null once CanConfirm holds.
            Close(model.IsReadOnly ? new ConflictResolution() : model.Resolution!);
        }
    }
}
