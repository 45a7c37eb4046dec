/*
 * Shows bridge conflicts in a modal diff browser; an editable set that can already be confirmed
 * returns its resolution without a dialog, and token cancellation closes the dialog on the UI
 * thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using SelroVia.Core;
using SelroVia.Desktop.ViewModels;
using System.Text.Json;

namespace SelroVia.Desktop;

public partial class MainWindow : Window
{
	private async Task<ConflictResolution?> PromptConflictsAsync(BridgeEvent message, bool readOnly, CancellationToken token)
	{
		var viewModel = new DiffBrowserViewModel(message.Conflicts ?? Array.Empty<BridgeEvent>(), readOnly);
		if (!readOnly && viewModel.CanConfirm)
		{
			return viewModel.Resolution;
		}

		var browser = new DiffBrowserWindow(viewModel, windowLayouts);
		using var registration = token.Register(() =>
			Dispatcher.UIThread.Post(() => browser.Close()));
		token.ThrowIfCancellationRequested();
		var result = await browser.ShowDialog<ConflictResolution?>(this);
		token.ThrowIfCancellationRequested();
		// In editable mode a dismissed dialog means cancellation, while read-only mode falls back
		// to an empty resolution.
		if (result == null && !readOnly)
		{
			throw new OperationCanceledException("Konfliktprüfung abgebrochen.");
		}

		return result ?? new ConflictResolution();
	}
}
