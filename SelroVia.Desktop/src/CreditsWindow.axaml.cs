/*
 * Shows a credits window whose XAML binds to its own text properties, and opens the repository
 * link through a replaceable launch delegate. If opening the link fails, an inline status message
 * appears instead.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelroVia.Desktop;

public partial class CreditsWindow : Window
{
    private readonly Func<Uri, Task<bool>> launch;

    /// <summary>
    /// Runs without saved window layout and with the default launcher.
    /// </summary>
    public CreditsWindow() : this(null, null)
    {
    }

    public CreditsWindow(WindowLayoutService? windowLayouts, Func<Uri, Task<bool>>? openLink = null)
    {
        InitializeComponent();
        // Binding to this lets the XAML read the credit text properties directly.
        DataContext = this;
        launch = openLink ?? (uri => Launcher.LaunchUriAsync(uri));
        windowLayouts?.Attach(this, "credits");
    }

    public string CopyrightText => "Copyright (c) 2020 Jonas Beispiel (jbeispiel)";

    public string RepositoryUrl => "https://code.example/jbeispiel/go-library-merger";

    public string LicenseText => CreditsInfo.LicenseText;

    private async void OpenUpstream(object? sender, RoutedEventArgs e)
    {
        var status = this.FindControl<TextBlock>("LinkStatus")!;
        // Hiding the message first clears a message left over from an earlier failed click.
        status.IsVisible = false;

        try
        {
            // A false result and an exception both fall through to the message below.
            var opened = await launch(new Uri(RepositoryUrl));
            if (opened) return;
        }
        catch (Exception)
        {
        }

        status.Text = "Der Link konnte nicht geöffnet werden. Du kannst die Adresse oben kopieren.";
        status.IsVisible = true;
    }

    private void CloseCredits(object? sender, RoutedEventArgs e) => Close();
}
