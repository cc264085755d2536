/*
 * Holds the bindable state of the HCP1 import window. This covers one row per Stage A artifact,
 * selector indexes turned into OEM and platform names, input paths, slicing options and the busy,
 * progress, status and log fields. Changing the platform, the first AMALTHEA file or the Stage A
 * results folder calls FillArtifactsFromFolder. That method finds artifacts in the results folder,
 * adds the lah file found beside the first AMALTHEA file, and writes them into every row the user
 * has not set by hand. Picking the first AMALTHEA file or an MDF file also fills the release name
 * and the output folders while those are still blank.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TMAnalyzer.Importers.Hcp1.EventChainLah;
using TMAnalyzer.Importers.Hcp1.Project;

namespace TMAnalyzer.Importers.Hcp1.Avalonia;

/// <summary>One row of artifacts list.</summary>
public partial class Hcp1ArtifactRow : ObservableObject
{
    public Hcp1ArtifactRow(StageAArtifact artifact) => Artifact = artifact;

    public StageAArtifact Artifact { get; }

    public string Key => Artifact.Key;

    /// <summary>Caption of the row - "<name>:".</summary>
    public string Label => Artifact.Label + ":";

    public bool IsFolder => Artifact.IsFolder;

    /// <summary>True while the row carries an auto-import default.</summary>
    public bool AutoFilled { get; set; }

    /// <summary>
    /// Setting Path also raises change notices for State and IsMissing, so their bound captions
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State))]
    [NotifyPropertyChangedFor(nameof(IsMissing))]
    private string _path = "";

    /// <summary>
    /// Reads the disk on every call, so the result follows the file system at the moment a binding
    /// asks; a blank path never counts as existing.
    /// </summary>
    public bool Exists => !string.IsNullOrWhiteSpace(Path) &&
                          (IsFolder ? Directory.Exists(Path) : File.Exists(Path));

    /// <summary>Supplied but not on disk — the case the user must see.</summary>
    public bool IsMissing => !string.IsNullOrWhiteSpace(Path) && !Exists;

    /// <summary>
    /// A blank path gives "not used", an existing one "found", and a path to an absent file "not
    /// found".
    /// </summary>
    public string State => string.IsNullOrWhiteSpace(Path)
        ? "not used"
        : Exists ? "found" : "not found";
}

/// <summary>
/// ViewModel of the HCP1 import window: OEM / platform / release selection,
/// AMALTHEA inputs, project artifacts, measurement and slicing options.
/// </summary>
public partial class Hcp1ImportViewModel : ObservableObject
{
    public ObservableCollection<Hcp1ArtifactRow> Artifacts { get; } = new();

    /// <summary>
    /// One row is created per entry of StageAArtifact.All, in that order.
    /// </summary>
    public Hcp1ImportViewModel()
    {
        foreach (var artifact in StageAArtifact.All)
            Artifacts.Add(new Hcp1ArtifactRow(artifact));
    }

    /// <summary>'Project artifacts' radio: import existing ones.</summary>
    public bool UseExisting => !GenerateProject;

    /// <summary>'Generate project artifacts' radio - run Stage A.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseExisting))]
    private bool _generateProject;

    /// <summary>Position in the OEM selector.</summary>
    [ObservableProperty] private int _oemIndex;

    /// <summary>Position in the platform selector.</summary>
    [ObservableProperty] private int _platformIndex;

    /// <summary>
    /// Any index other than 1, including 0 and -1, selects the second name; Platform follows the
    /// same rule.
    /// </summary>
    public string Oem => OemIndex == 1 ? "Bravarex" : "Valvivia";

    public string Platform => PlatformIndex == 1 ? "PPC" : "PPE";

    [ObservableProperty]
    private string _projectPath = "";

    [ObservableProperty]
    private string _measPath = "";

    [ObservableProperty]
    private string _release = "";

    /// <summary>
    /// Artifact lookup depends on the platform, so switching it refills the rows.
    /// </summary>
    partial void OnPlatformIndexChanged(int value) => FillArtifactsFromFolder();

    [ObservableProperty] private string _amaltheaUc1 = "";
    [ObservableProperty] private string _amaltheaUc2 = "";
    [ObservableProperty] private string _stageAResults = "";

    partial void OnAmaltheaUc1Changed(string value)
    {
        // The refill runs before the existence check, so clearing or mistyping the path also
        // refreshes the rows.
        FillArtifactsFromFolder();
        if (!File.Exists(value))
            return;

        if (string.IsNullOrWhiteSpace(Release))
        {
            var name = Path.GetFileNameWithoutExtension(value);
            // For example "R12_uC1" cuts at index 3 and gives "R12"; when "_uC" is missing or sits
            // at index 0, the whole name is kept.
            var cut = name.LastIndexOf("_uC", StringComparison.OrdinalIgnoreCase);
            Release = cut > 0 ? name.Substring(0, cut) : name;
        }

        // Only a blank folder is filled, so a folder the user already chose stays.
        if (string.IsNullOrWhiteSpace(ProjectOutputDirectory))
            ProjectOutputDirectory = Path.Combine(Path.GetDirectoryName(value)!, "Timealyzerkonfiguration");
    }

    partial void OnStageAResultsChanged(string value) => FillArtifactsFromFolder();

    [ObservableProperty] private string _thresholdsFile = "";

    [ObservableProperty] private string _projectOutputDirectory = "";

    /// <summary>Artifact paths by key; unused rows map to null.</summary>
    public Dictionary<string, string?> ArtifactPaths() =>
        Artifacts.ToDictionary(
            r => r.Key,
            r => string.IsNullOrWhiteSpace(r.Path) ? null : r.Path);

    /// <summary>
    /// Fill every auto-filled artifact row from the Stage A results folder,
    /// using the selected platform.
    /// </summary>
    private void FillArtifactsFromFolder()
    {
        var found = StageAArtifact.Locate(StageAResults, Platform);
        // When the first AMALTHEA file does not exist, the lah search gets null in place of a
        // folder.
        found["lah"] =
            LahParser.FindInFolder(
                File.Exists(AmaltheaUc1) ? Path.GetDirectoryName(AmaltheaUc1) : null,
                Platform);
        
        foreach (var row in Artifacts)
        {
            // Only rows holding a path the user entered are skipped; blank and auto-filled rows
            // are rewritten.
            if (!row.AutoFilled && !string.IsNullOrWhiteSpace(row.Path))
                continue; // the user's choice stays
            // A key missing from found, or mapped to null, leaves the row blank ("not used").
            row.Path = found.TryGetValue(row.Key, out var v) ? v ?? "" : "";
            row.AutoFilled = true;
        }
    }

    [ObservableProperty]
    private string _mdfPath = "";

    partial void OnMdfPathChanged(string value)
    {
        // For example "d/run.mf4" gives "d/run_timealyzer", set only while no output folder is
        // chosen.
        if (File.Exists(value) && string.IsNullOrWhiteSpace(OutputDirectory))
            OutputDirectory = Path.Combine(Path.GetDirectoryName(value)!,
                Path.GetFileNameWithoutExtension(value) + "_timealyzer");
    }

    [ObservableProperty]
    private int _modeIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SlicesEditable))]
    private int _slicingIndex;

    [ObservableProperty]
    private string _slices = "";

    [ObservableProperty]
    private string _outputDirectory = "";

    /// <summary>True when the Slices box may be typed into.</summary>
    public bool SlicesEditable => SlicingIndex == 2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private string _logText = "";

    public bool IsNotBusy => !IsBusy;

    public void SetStatus(string text, bool isError = false)
    {
        StatusText = text;
        StatusIsError = isError;
    }

    /// <summary>
    /// Each appended line ends with the platform newline.
    /// </summary>
    public void AppendLog(string line) => LogText += line + Environment.NewLine;
}
