/*
 * Drives an HCP1 import in up to four steps: it can generate a project and .meas, then extracts
 * hyperperiod files from an MDF recording, imports them against the project, and packs the
 * measurement into an .amf the user picks. The constructor copies the last run's settings into the
 * view model, and OnRunClicked validates the inputs, saves them back, and runs each heavy step
 * with Task.Run while status and log updates go to the view model on the UI thread. Each run
 * creates a new CancellationTokenSource, which the Cancel button or closing the window cancels.
 * ImportResult is set once extraction succeeds, and AmfPath only after packing finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TMAnalyzer.Core.Functions;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Core.Parser.Binary;
using TMAnalyzer.Importers.Hcp1.Project;

namespace TMAnalyzer.Importers.Hcp1.Avalonia;

public partial class Hcp1ImportWindow : Window
{
    /// <summary>
    /// Serves as the DataContext, so every input, status and progress value the window shows is
    /// read from and written to this object.
    /// </summary>
    private readonly Hcp1ImportViewModel _vm = new();
    /// <summary>
    /// Loaded once per window; SaveSettings writes into this same instance before each run.
    /// </summary>
    private readonly Hcp1ImportSettings _settings = Hcp1ImportSettings.Load();
    /// <summary>
    /// Null until the first run and replaced on every run, so the Closing handler and
    /// OnCancelClicked use ?. to cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Handed to ProjectFileService.LoadFromJson and AmfPackager.Pack.
    /// </summary>
    private readonly string _policiesPath;

    // what the host application consumes
    public ImportResult? ImportResult { get; private set; }

    /// <summary>
    /// The .amf the measurement was saved to, or null when nothing was saved.
    /// </summary>
    public string? AmfPath { get; private set; }

    // --- accessors for the host ---
    public string ProjectPath => _vm.ProjectPath;
    /// <summary>
    /// These read the view model live, so after a run that generated a project they return the
    /// generated paths, not the ones that were entered.
    /// </summary>
    public string MeasPath => _vm.MeasPath;
    public string OutputDirectory => _vm.OutputDirectory;

    // Parameterless ctor for the Avalonia XAML loader.
    public Hcp1ImportWindow() : this(Path.Combine(AppContext.BaseDirectory, "policies")) { }

    /// <summary>
    /// InitializeComponent must run before the PropertyChanged handler below uses StatusLabel and
    /// LogBox.
    /// </summary>
    public Hcp1ImportWindow(string policiesPath)
    {
        _policiesPath = policiesPath;
        InitializeComponent();
        DataContext = _vm;

        // pre-fill from the last run
        _vm.GenerateProject = _settings.GenerateProject;
        // Null settings become empty strings, so the text fields in the view model start blank
        // rather than null.
        _vm.ProjectPath = _settings.ProjectPath ?? "";
        _vm.MeasPath = _settings.MeasPath ?? "";
        _vm.OemIndex = _settings.OemIndex;
        _vm.PlatformIndex = _settings.PlatformIndex;
        _vm.AmaltheaUc1 = _settings.AmaltheaUc1 ?? "";
        _vm.AmaltheaUc2 = _settings.AmaltheaUc2 ?? "";
        _vm.StageAResults = _settings.StageAResults ?? "";
        // Only artifacts with a saved, non-blank path are overwritten. Clearing AutoFilled marks
        // the path as chosen by the user, so SaveSettings keeps it on the next run.
        foreach (var artifact in _vm.Artifacts)
        {
            if (_settings.Artifacts is { } paths
                && paths.TryGetValue(artifact.Key, out var saved)
                && !string.IsNullOrWhiteSpace(saved))
            {
                artifact.Path = saved;
                artifact.AutoFilled = false;
            }
        }
        _vm.ThresholdsFile = _settings.ThresholdsFile ?? "";
        _vm.ModeIndex = _settings.ModeIndex;
        _vm.SlicingIndex = _settings.SlicingIndex;

        // status label color follows StatusIsError
        _vm.PropertyChanged += (_, e) =>
        {
            // Keeps the "error" style class in step with StatusIsError. On a LogText change the
            // caret moves to the end of the log box.
            if (e.PropertyName == nameof(Hcp1ImportViewModel.StatusIsError))
                StatusLabel.Classes.Set("error", _vm.StatusIsError);
            else if (e.PropertyName == nameof(Hcp1ImportViewModel.LogText))
                LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
        };

        // Closing the window mid-run cancels the token that the background tasks observe.
        Closing += (_, _) => _cts?.Cancel();
    }

    private void OnUseExistingClicked(object? sender, RoutedEventArgs e) => _vm.GenerateProject = false;

    /// <summary>
    /// "All Files" is added after the given filters. Returns the first picked local path, or null
    /// when the dialog is dismissed.
    /// </summary>
    private async Task<string?> PickFile(string title, params FilePickerFileType[] filters)
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filters.Concat([AllFilter]).ToList()
        });
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    private async Task<string?> PickFolder(string title)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Picking a project also guesses its .meas from the same base name, e.g. C:\p\proj.json gives
    /// C:\p\proj.meas. The guess is used only when MeasPath is blank and that file exists.
    /// </summary>
    private async void OnBrowseProjectClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select the TMAnalyzer project", ProjectFilter) is { } path)
        {
            _vm.ProjectPath = path;
            var meas = Path.ChangeExtension(path, ".meas");
            if (string.IsNullOrWhiteSpace(_vm.MeasPath) && File.Exists(meas))
                _vm.MeasPath = meas;
        }
    }

    private async void OnBrowseMeasClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select the extractor configuration", MeasFilter) is { } path)
            _vm.MeasPath = path;
    }

    private async void OnBrowseAmalthea1Clicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select the uC1 Amalthea model", AmaltheaFilter) is { } path)
            _vm.AmaltheaUc1 = path;
    }

    private async void OnBrowseAmalthea2Clicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select the uC2 Amalthea model", AmaltheaFilter) is { } path)
            _vm.AmaltheaUc2 = path;
    }

    private async void OnBrowseStageAClicked(object? sender, RoutedEventArgs e)
    {
        // the preprocessed/results folder parse_files.bat wrote - it fills the rows below
        if (await PickFolder("Select the preprocessed/results folder written by parse_files.bat") is { } path)
            _vm.StageAResults = path;
    }

    private async void OnBrowseArtifactClicked(object? sender, RoutedEventArgs e)
    {
        // One handler serves every artifact row: the row comes from the clicked control's
        // DataContext, and any other sender is ignored.
        if ((sender as Control)?.DataContext is not Hcp1ArtifactRow row) return;
        // Folder rows open a folder picker and file rows a CSV picker. Either way AutoFilled is
        // cleared so the choice is persisted.
        if (row.IsFolder)
        {
            if (await PickFolder($"Select the {row.Artifact.Label}") is { } folder)
            {
                row.Path = folder;
                row.AutoFilled = false;
            }
        }
        else if (await PickFile($"Select {row.Artifact.Label} ({row.Key})",
                     new FilePickerFileType("CSV (*.csv)") { Patterns = ["*.csv"] }) is { } path)
        {
            row.Path = path;
            row.AutoFilled = false;
        }
    }

    private async void OnBrowseThresholdsClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select TAConfig.json", JsonFilter) is { } path)
            _vm.ThresholdsFile = path;
    }

    private async void OnBrowseProjectOutDirClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFolder("Select where the project and .meas are written") is { } path)
            _vm.ProjectOutputDirectory = path;
    }

    private async void OnBrowseMdfClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFile("Select the MDF recording", MdfFilter) is { } path)
            _vm.MdfPath = path;
    }

    private async void OnBrowseOutDirClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFolder("Select the output folder") is { } path)
            _vm.OutputDirectory = path;
    }

    // ------------------------------------------------------------------ run

    private async void OnRunClicked(object? sender, RoutedEventArgs e)
    {
        // Validation runs first, so settings are saved only for input that passed every check.
        if (!Validate()) return;
        SaveSettings();

        _vm.IsBusy = true;
        _vm.ProgressPercent = 0;
        _vm.LogText = "";
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Lets the catch block tell a failure during generation apart from one in a later step.
        var projectGenerated = false;

        try
        {
            if (_vm.GenerateProject)
            {
                _vm.SetStatus("Generating the project…");
                // The release name is trimmed. Blank optional inputs are passed as null so the
                // generator can treat them as absent.
                var inputs = new Hcp1ProjectInputs(
                    _vm.Release.Trim(), _vm.Oem, _vm.Platform,
                    _vm.AmaltheaUc1,
                    string.IsNullOrWhiteSpace(_vm.AmaltheaUc2) ? null : _vm.AmaltheaUc2,
                    string.IsNullOrWhiteSpace(_vm.StageAResults) ? null : _vm.StageAResults,
                    string.IsNullOrWhiteSpace(_vm.ThresholdsFile) ? null : _vm.ThresholdsFile,
                    _vm.ProjectOutputDirectory,
                    typeof(Hcp1ImportWindow).Assembly.GetName().Version?.ToString(),
                    _vm.ArtifactPaths());
                // Generation runs on the thread pool, so each log line is posted back to the UI
                // thread before it touches the view model.
                var generated = await Task.Run(() => Hcp1ProjectGenerator.Generate(inputs,
                    line => Dispatcher.UIThread.Post(() => _vm.AppendLog(line)), token), token);
                projectGenerated = true;
                foreach (var warning in generated.Warnings)
                    _vm.AppendLog($"[WARNING] {warning}");
                // The generated paths replace the entered ones so the later steps use them.
                // Settings were saved before this point, so the new paths are persisted only on
                // the next run.
                _vm.ProjectPath = generated.ProjectPath;
                _vm.MeasPath = generated.MeasPath;
                _vm.AppendLog($"project: {generated.ProjectPath}");
                _vm.AppendLog($"config:  {generated.MeasPath}");
            }

            _vm.SetStatus("Importing the recording…");
            // ModeIndex 1 maps to "st" and any other value to "ar". SlicingIndex 1 adds autoslice,
            // 2 passes the slices text as entered, and any other value adds no slicing option.
            var options = new Dictionary<string, string>
            {
                ["meas"] = _vm.MeasPath,
                ["mode"] = _vm.ModeIndex == 1 ? "st" : "ar"
            };
            if (_vm.SlicingIndex == 1)
                options["autoslice"] = "true";
            else if (_vm.SlicingIndex == 2)
                options["slices"] = _vm.Slices;

            var request = new ImportRequest
            {
                InputFiles = [_vm.MdfPath],
                WorkingDirectory = _vm.OutputDirectory,
                Options = options
            };

            // Progress<T> is created on the UI thread, so its callback runs there. Percent is
            // clamped, so 120 shows as 100, and {p.Percent,3:F0} right-aligns it in three
            // characters, so 5 logs as "  5%".
            var progress = new Progress<ImportProgressInfo>(p =>
            {
                _vm.ProgressPercent = Math.Clamp(p.Percent, 0, 100);
                _vm.SetStatus(p.Message);
                _vm.AppendLog($"{p.Percent,3:F0}%  {p.Message}");
            });

            // The output folder is created before the importer writes its files there.
            Directory.CreateDirectory(_vm.OutputDirectory);
            var result = await Task.Run(() => new Hcp1Importer().Import(request, progress, token), token);

            foreach (var warning in result.Warnings)
                _vm.AppendLog($"[WARNING] {warning}");
            _vm.AppendLog($"{result.BinFiles.Count} hyperperiod file(s) written");
            // Set before the later steps, so the host still gets the extraction result if loading,
            // importing or saving fails or is declined.
            ImportResult = result;

            // --- continue into the core pipeline: load project -> import hyperperiods -> AMF ---
            var binFiles = result.BinFiles.ToArray();
            var policiesPath = _policiesPath;

            _vm.ProgressPercent = 0;
            _vm.SetStatus("Loading the project…");
            // The project is loaded with the policies folder so its policies resolve against it.
            var project = await Task.Run(() =>
                ProjectFileService.LoadFromJson(_vm.ProjectPath, policiesPath), token);

            _vm.SetStatus($"Importing {binFiles.Length} hyperperiods…");
            _vm.AppendLog($"importing {binFiles.Length} hyperperiods against {Path.GetFileName(_vm.ProjectPath)}");
            var importProgress = new Progress<float>(p =>
            {
                _vm.ProgressPercent = Math.Clamp(p, 0, 100);
                _vm.SetStatus($"Importing hyperperiods… {p:F0}%");
            });
            // The reader type reported by the HCP1 importer is passed on, so the binaries are read
            // the way they were written.
            var measurement = await Task.Run(() => new Importer().ImportBinary(
                binFiles, project, importProgress, token, reader: result.ReaderType), token);

            var outDirFolder = await StorageProvider.TryGetFolderFromPathAsync(_vm.OutputDirectory);
            // The suggested name comes from the output folder's last segment after trailing
            // slashes are trimmed, e.g. D:\out\run7\ gives run7.amf.
            var saveTo = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save measurement as amf",
                SuggestedFileName = Path.GetFileName(_vm.OutputDirectory.TrimEnd('\\', '/')) + ".amf",
                SuggestedStartLocation = outDirFolder,
                DefaultExtension = "amf",
                FileTypeChoices = [new FilePickerFileType("Analyzer Measurement File (*.amf)") { Patterns = ["*.amf"] }],
                ShowOverwritePrompt = true
            });
            // Declining to save leaves the window open with AmfPath null. The finally block still
            // clears IsBusy.
            if (saveTo is null)
            {
                _vm.SetStatus($"Not saved. The extracted files remain in {_vm.OutputDirectory}.");
                return;
            }
            var amfPath = saveTo.Path.LocalPath;

            _vm.SetStatus("Saving the measurement…");
            _vm.AppendLog($"packing {amfPath}");
            // Copied on the UI thread before the background packing starts.
            var measPath = _vm.MeasPath;
            await Task.Run(() =>
            {
                // Any existing file at the chosen path is removed before packing. The overwrite
                // prompt above has already asked the user.
                File.Delete(amfPath);
                AmfPackager.Pack(binFiles, amfPath, measurement, policiesPath, [measPath], null);
            }, token);

            AmfPath = amfPath;
            _vm.ProgressPercent = 100;
            _vm.SetStatus("Done.");
            // Reached only after packing succeeds, and it reports success to the host.
            Close(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the Cancel button, the Closing handler, or a token check inside
            // any step ends up here.
            _vm.SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            // Reports generation as the failing step while generation is on and has not finished
            // in this run, whatever project path or import result an earlier run left.
            _vm.SetStatus(_vm.GenerateProject && !projectGenerated
                ? "Generating the project failed."
                : "Import failed.", isError: true);
            // Only the exception message is logged, not the stack trace.
            _vm.AppendLog(ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early return when saving is declined.
            _vm.IsBusy = false;
        }
    }

    /// <summary>
    /// Checks run in order and only the first failure is reported. Generation mode requires the uC1
    /// model, and the uC2 model, stage-A folder and thresholds file must exist only when given.
    /// Otherwise an existing project and .meas are required. The MDF, output folder and slices
    /// checks apply in both modes.
    /// </summary>
    private bool Validate()
    {
        // Sets an error status and returns false, so each check fits in one return.
        bool Fail(string message) { _vm.SetStatus(message, isError: true); return false; }
        if (_vm.GenerateProject)
        {
            if (!File.Exists(_vm.AmaltheaUc1)) return Fail("Select the uC1 Amalthea model.");
            if (!string.IsNullOrWhiteSpace(_vm.AmaltheaUc2) && !File.Exists(_vm.AmaltheaUc2))
                return Fail("The uC2 Amalthea model was not found.");
            if (!string.IsNullOrWhiteSpace(_vm.StageAResults) && !Directory.Exists(_vm.StageAResults))
                return Fail("The stage-A results folder was not found.");
            if (!string.IsNullOrWhiteSpace(_vm.ThresholdsFile) && !File.Exists(_vm.ThresholdsFile))
                return Fail("The thresholds file was not found.");
            // Reports only the first artifact row whose path is missing.
            if (_vm.Artifacts.FirstOrDefault(r => r.IsMissing) is { } missing)
                return Fail($"{missing.Artifact.Label} was not found: {missing.Path}");
            if (string.IsNullOrWhiteSpace(_vm.Release)) return Fail("Give the release a name.");
            if (string.IsNullOrWhiteSpace(_vm.ProjectOutputDirectory))
                return Fail("Select where the project is written.");
        }
        else
        {
            if (!File.Exists(_vm.ProjectPath)) return Fail("Select the TMAnalyzer project.");
            if (!File.Exists(_vm.MeasPath)) return Fail("Select the extractor configuration (.meas).");
        }
        if (!File.Exists(_vm.MdfPath)) return Fail("Select an MDF recording.");
        if (string.IsNullOrWhiteSpace(_vm.OutputDirectory)) return Fail("Select an output folder.");
        // Explicit slicing needs the stretches text. Its format is not checked here.
        if (_vm.SlicingIndex == 2 && string.IsNullOrWhiteSpace(_vm.Slices))
            return Fail("Give the stretches to analyse, e.g. [0,60];[60,120].");
        return true;
    }

    private void SaveSettings()
    {
        _settings.GenerateProject = _vm.GenerateProject;
        _settings.ProjectPath = _vm.ProjectPath;
        _settings.MeasPath = _vm.MeasPath;
        _settings.OemIndex = _vm.OemIndex;
        _settings.PlatformIndex = _vm.PlatformIndex;
        _settings.AmaltheaUc1 = _vm.AmaltheaUc1;
        _settings.AmaltheaUc2 = _vm.AmaltheaUc2;
        _settings.StageAResults = _vm.StageAResults;
        // Only paths the user chose and that are not blank are kept, keyed by the row Key, so
        // auto-filled paths are worked out again next time. Row keys must be unique for
        // ToDictionary to succeed.
        _settings.Artifacts = _vm.Artifacts.Where(r => !r.AutoFilled && !string.IsNullOrWhiteSpace(r.Path))
            .ToDictionary(r => r.Key, r => r.Path);
        _settings.ThresholdsFile = _vm.ThresholdsFile;
        _settings.ModeIndex = _vm.ModeIndex;
        _settings.SlicingIndex = _vm.SlicingIndex;
        // The MDF path, output folders, release and slices text are not persisted here.
        _settings.Save();
    }

    /// <summary>
    /// Cancels any run and closes the window with false. The Closing handler then cancels the same
    /// token again, which has no further effect.
    /// </summary>
    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        Close(false);
    }

    private static readonly FilePickerFileType MdfFilter = new("MDF recordings (*.mf4;*.mdf)")
        { Patterns = ["*.mf4", "*.mdf"] };
    private static readonly FilePickerFileType ProjectFilter = new("TMAnalyzer project (*.json)")
        { Patterns = ["*.json"] };
    private static readonly FilePickerFileType MeasFilter = new("Extractor configuration (*.meas)")
        { Patterns = ["*.meas"] };
    private static readonly FilePickerFileType AmaltheaFilter = new("Amalthea model (*.amxmi)")
        { Patterns = ["*.amxmi"] };
    private static readonly FilePickerFileType JsonFilter = new("JSON (*.json)")
        { Patterns = ["*.json"] };
    /// <summary>
    /// PickFile adds this filter after the specific ones.
    /// </summary>
    private static readonly FilePickerFileType AllFilter = new("All Files") { Patterns = ["*"] };
}
