using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(TMAnalyzer.Importers.Hcp1.Tests.TestApp))]

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>The headless application of the window tests: a theme, and Avalonia's own file choosers.</summary>
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseManagedSystemDialogs();
}
