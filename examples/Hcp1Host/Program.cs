// The host's part only: an application with a main window that opens the HCP1 importer window
// through Hcp1ImporterUi.RunAsync, as the timing-analysis application does, and shows what it saved.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Dialogs;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp1.Avalonia;

// Starts an Avalonia desktop application whose main window serves as the importer host: its button
// awaits Hcp1ImporterUi.RunAsync with the window itself as IImporterHost, then shows the returned
// .amf path, or a note when the result is null.
AppBuilder.Configure<HostApp>().UsePlatformDetect().UseManagedSystemDialogs().StartWithClassicDesktopLifetime(args);

internal sealed class HostApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime none is
        // set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new HostWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

internal sealed class HostWindow : Window, IImporterHost
{
    private readonly TextBlock _result = new() { Text = "Nothing imported yet." };

    public HostWindow()
    {
        Title = "Timing analysis - HCP1 import";
        Width = 520;
        Height = 160;
        var open = new Button { Content = "Import HCP1 measurement…" };
        open.Click += async (_, _) =>
        {
            // The import runs with CancellationToken.None, so the host never cancels it.
            string? amf = await new Hcp1ImporterUi().RunAsync(this, CancellationToken.None);
            _result.Text = amf == null ? "Nothing was saved." : "Saved: " + amf;
        };
        Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, VerticalAlignment = VerticalAlignment.Center, Children = { open, _result } };
    }

    public object? OwnerWindow => this;

    /// <summary>
    /// Resolved once, relative to the executable's folder rather than the working directory.
    /// </summary>
    public string PoliciesPath { get; } = Path.Combine(AppContext.BaseDirectory, "policies");
}
