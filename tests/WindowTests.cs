/*
 * These tests open the HCP1 importer window through Hcp1ImporterUi.RunAsync on a headless Avalonia
 * application and operate it by simulated mouse clicks and typed text. WaitFor keeps the UI
 * dispatcher running while a test awaits a window or state. One test goes end to end, writing a
 * simulated recording and saving the AMF through the managed file chooser. The other checks field
 * validation, the failure and cancel paths, and that valid fields are restored when the window is
 * opened again.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TMAnalyzer.Core.Functions;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp1.Avalonia;
using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>The importer window, opened as the host opens it; its settings file lives under a temporary home.</summary>
public sealed class WindowTests : TempDirectoryTest
{
    // The configuration folder must exist, or the settings fall back to a path relative to the working directory.
    public WindowTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName);

    /// <summary>
    /// A minimal host that gives the importer an owner window for its dialog and a policies path
    /// inside the temporary folder.
    /// </summary>
    private sealed class Host(Window owner, string policies) : IImporterHost
    {
        public object? OwnerWindow => owner;
        public string PoliciesPath => policies;
    }

    /// <summary>
    /// Polls find every 20 ms, for up to 60 seconds, until it returns a non-null value. It runs the
    /// UI jobs before each check so that pending window and binding work can happen. It throws
    /// TimeoutException if nothing turns up.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> find) where T : class
    {
        for (var started = DateTime.UtcNow; DateTime.UtcNow - started < TimeSpan.FromSeconds(60);)
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException();
    }

    private static void Click(Window window, Control control)
    {
        // Aims at the control's centre, translated into window coordinates, because the headless
        // mouse events are addressed to the window.
        Point centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
    }

    /// <summary>
    /// Finds the first button whose content is exactly the given text, and throws if none exists.
    /// </summary>
    private static Button Button(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>Opens the importer window from the host's call; returns the call and the window.</summary>
    private (Task<string?> Run, Hcp1ImportWindow Window, Hcp1ImportViewModel Model) Open()
    {
        var owner = new Window();
        // The owner is shown first, so that the importer's window can be opened as a window it
        // owns.
        owner.Show();
        Task<string?> run = new Hcp1ImporterUi().RunAsync(new Host(owner, Path.Combine(_dir, "policies")), CancellationToken.None);
        // Runs the pending UI jobs so the import window is open before OwnedWindows is read.
        // Single() fails if none or several are open.
        Dispatcher.UIThread.RunJobs();
        var window = owner.OwnedWindows.OfType<Hcp1ImportWindow>().Single();
        return (run, window, (Hcp1ImportViewModel)window.DataContext!);
    }

    [AvaloniaFact]
    public async Task RunsFromAnExistingProjectToASavedAmf()
    {
        (string mdf, string meas) = TestRecording.TwoProcessors().Write(Path.Combine(_dir, "recording"));
        // The project lists tasks 1 to 4, the same ids that the simulated recording uses.
        var project = new CurrentProject("hcp1", 100_000_000, "", 1, 0);
        project.SystemSetting.Tasks.AddRange(Enumerable.Range(1, 4).Select(id => new OsTask { Id = id, Name = $"task {id}" }));
        string projectPath = Path.Combine(_dir, "hcp1.json");
        ProjectFileService.SaveAsJsonFile(projectPath, project);

        var (run, window, model) = Open();
        model.ProjectPath = projectPath;
        model.MeasPath = meas;
        model.MdfPath = mdf;
        string output = Path.Combine(_dir, "recording", "recording_timealyzer");
        // The output folder defaults to the recording's folder plus the MDF's base name with
        // "_timealyzer" appended.
        Assert.Equal(output, model.OutputDirectory);
        Click(window, Button(window, "Run"));

        // Running ends in a save dialog owned by the import window; with managed system dialogs it
        // is an ordinary Avalonia window that can be searched.
        Window chooser = await WaitFor(() => window.OwnedWindows.FirstOrDefault());
        TextBox name = chooser.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "File name");
        name.Focus();
        name.SelectAll();
        string amf = Path.Combine(_dir, "run.amf");
        chooser.KeyTextInput(amf);
        Click(chooser, Button(chooser, "OK"));

        // WaitFor hands back the finished run task, and the second await takes its result, the
        // path the AMF was saved to.
        Assert.Equal(amf, await await WaitFor(() => run.IsCompleted ? run : null));
        using ZipArchive zip = ZipFile.OpenRead(amf);
        string[] bins = Directory.GetFiles(Path.Combine(output, "out"), "data_*.bin").Select(Path.GetFileName).Order().ToArray()!;
        // The archive must hold every hyperperiod data file written to the out folder, plus the
        // measurement description and a copy of the .meas file.
        Assert.Equal([.. bins, "measurement.json", "recording.meas"], zip.Entries.Select(e => e.Name).Order());
        Assert.Contains($"{bins.Length} hyperperiod file(s) written", model.LogText);
        Assert.Equal("Done.", model.StatusText);
    }

    [AvaloniaFact]
    public async Task ValidatesTheFieldsAndRemembersThemBetweenRuns()
    {
        var (run, window, model) = Open();
        Click(window, Button(window, "Run"));
        // With nothing filled in, validation stops at the first missing field and does not start a
        // run.
        Assert.Equal("Select the TMAnalyzer project.", model.StatusText);
        Assert.Contains("error", window.FindControl<TextBlock>("StatusLabel")!.Classes);

        string project = Path.Combine(_dir, "p.json"), meas = Path.Combine(_dir, "p.meas"), mdf = Path.Combine(_dir, "broken.mf4");
        foreach (string file in new[] { project, meas, mdf })
            File.WriteAllText(file, "{}");
        (model.ProjectPath, model.MeasPath, model.MdfPath, model.ModeIndex, model.SlicingIndex) = (project, meas, mdf, 1, 2);
        Click(window, Button(window, "Run"));
        Assert.Equal("Give the stretches to analyse, e.g. [0,60];[60,120].", model.StatusText);

        // valid fields are remembered before the run, even when the run then fails
        model.Slices = "[0,1]";
        Click(window, Button(window, "Run"));
        await WaitFor(() => model.StatusText == "Import failed." ? model : null);
        // The MDF file contains only "{}", so the import itself fails.
        Assert.Contains("is not an MDF file", model.LogText);
        Click(window, Button(window, "Cancel"));
        // Cancelling completes the host's call with null.
        Assert.Null(await await WaitFor(() => run.IsCompleted ? run : null));

        (_, window, model) = Open();
        // The project, .meas file, mode and slicing are restored when the window is opened again.
        Assert.Equal((project, meas, 1, 2), (model.ProjectPath, model.MeasPath, model.ModeIndex, model.SlicingIndex));
        Assert.False(model.GenerateProject);

        // a generation that fails is named as the failing step, though a project path was restored
        string model1 = Path.Combine(_dir, "R1_uC1.amxmi");
        File.WriteAllText(model1, "{}");
        (model.GenerateProject, model.AmaltheaUc1, model.MdfPath, model.Slices) = (true, model1, mdf, "[0,1]");
        Click(window, Button(window, "Run"));
        await WaitFor(() => model.StatusText.EndsWith(" failed.") ? model : null);
        Assert.Equal("Generating the project failed.", model.StatusText);
    }
}
