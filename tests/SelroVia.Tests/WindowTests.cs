/*
 * Headless UI tests that build the app's windows directly and check their starting controls and
 * text. They also click a button through the dispatcher and save a window's size and position to a
 * layout file on disk, then load them back. Each window is shown before querying so its visual
 * tree exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelroVia.Desktop;

namespace SelroVia.Tests;

/// <summary>The windows as a user opens them, on Avalonia's headless platform.</summary>
public class WindowTests
{
    [AvaloniaFact]
    public void TheMainWindowOpensReadyToChooseTwoBackups()
    {
        var window = new MainWindow(null);
        window.Show();
        // Only effectively visible text blocks are collected, so hidden labels cannot satisfy the
        // Contains checks below.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(x => x.IsEffectivelyVisible).Select(x => x.Text).ToList();
        Assert.Equal("SelroVia · Library Merger", window.Title);
        Assert.Contains("Linkes Backup auswählen", texts);
        Assert.Contains("Rechtes Backup auswählen", texts);
        Assert.Contains("Wähle zwei Backups aus, die du zusammenführen möchtest.", texts);
        var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
        // Both file-picker buttons must exist and be enabled as soon as the window opens.
        Assert.Equal(2, buttons.Count(x => x.Content as string == "Datei auswählen …" && x.IsEffectivelyEnabled));
        Assert.False(buttons.Single(x => x.Content as string == "Abbrechen").IsVisible);
        Assert.All(window.GetVisualDescendants().OfType<ComboBox>(), x => Assert.Equal("Jeden Konflikt prüfen", x.SelectedItem?.ToString()));
        // Together with the Assert.All above, this pins exactly five combo boxes, all starting on
        // the same choice.
        Assert.Equal(5, window.GetVisualDescendants().OfType<ComboBox>().Count());
        Assert.False(window.AutomaticMergeOverview.IsVisible);
    }

    [AvaloniaFact]
    public void TheCreditsShowTheLicenceAndSayWhenTheLinkFails()
    {
        // The link opener is a stub that always reports failure, which drives the error path.
        var window = new CreditsWindow(null, _ => Task.FromResult(false));
        window.Show();
        Assert.StartsWith("MIT License", window.FindControl<SelectableTextBlock>("UpstreamLicense")!.Text);
        Assert.Contains("Copyright (c) 2020 Jane Example", CreditsInfo.LicenseText);
        window.FindControl<Button>("OpenUpstreamButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs queued dispatcher work so the click handler finishes before the status text is
        // read.
        Dispatcher.UIThread.RunJobs();
        var status = window.FindControl<TextBlock>("LinkStatus")!;
        Assert.True(status.IsVisible);
        Assert.StartsWith("Der Link konnte nicht geöffnet werden.", status.Text);
    }

    [AvaloniaFact]
    public void AWindowComesBackWhereItWasClosed()
    {
        var file = Path.Combine(TestBackup.Folder(), "window-layout.json");
        var first = new Window { Width = 1000, Height = 800 };
        new WindowLayoutService(new WindowLayoutStore(file)).Attach(first, "main");
        first.Show();
        first.Position = new PixelPoint(40, 30);
        first.Width = 900;
        first.Height = 700;
        // Flushes pending UI work so the new size and position are applied before the window
        // closes.
        Dispatcher.UIThread.RunJobs();
        first.Close();

        var second = new Window { Width = 1000, Height = 800 };
        // A fresh service and store over the same file, so the restored values can only come from
        // disk.
        new WindowLayoutService(new WindowLayoutStore(file)).Attach(second, "main");
        Assert.Equal((900d, 700d), (second.Width, second.Height));
        Assert.Equal(new PixelPoint(40, 30), second.Position);
        // Manual startup placement keeps the restored position from being replaced by a default
        // placement.
        Assert.Equal(WindowStartupLocation.Manual, second.WindowStartupLocation);
    }
}
