using TMAnalyzer.Importers.Hcp1.EventChainLah;

namespace TMAnalyzer.Importers.Hcp1.Project;

/// <summary>
/// The inputs of an HCP1 project: release, OEM, platform, the model files, the
/// Stage-A results directory, the thresholds file and the output directory.
/// Artifacts resolve on demand from the StageAResults directory tree, with
/// explicitly named artifacts always taking precedence.
/// </summary>
public sealed record Hcp1ProjectInputs(
    string Release,
    string Oem,
    string Platform,
    string AmaltheaUc1,
    string AmaltheaUc2,
    string StageAResults,
    string ThresholdsFile,
    string OutputDirectory,
    string? ApplicationVersion = null,
    IReadOnlyDictionary<string, string>? Artifacts = null,
    LahColumns? LahColumns = null)
{
    /// <summary>The Stage-A label naming every artifact: Release_OEM_Platform.</summary>
    public string BaseName => $"{Release}_{Oem}_{Platform}";

    /// <summary>An explicitly named artifact, when given and usable (file or folder exists).</summary>
    public string? Explicit(string key) =>
        Artifacts is { } artifacts && artifacts.TryGetValue(key, out var path)
                                   && !string.IsNullOrWhiteSpace(path)
                                   && (File.Exists(path) || Directory.Exists(path))
            ? path
            : null;

    /// <summary>
    /// A Stage-A file (peak / nominal / activation pattern CSV, inter-arrival file)
    /// by its exact name; an explicitly named artifact wins.
    /// </summary>
    public string? StageAFile(string name)
    {
        // An explicit entry is used only when its path exists; otherwise the Stage-A directory is
        // searched.
        if (Explicit(name) is { } explicitFile)
            return explicitFile;
        // With no results directory configured there is nowhere to look, so the file is absent.
        if (string.IsNullOrEmpty(StageAResults))
            return null;
        var path = Path.Combine(StageAResults, name);
        // A name that doesn't exist yields null rather than a path that would fail later.
        return File.Exists(path) ? path : null;
    }

    /// <summary>The event-chain folder for this platform; an explicitly named artifact wins.</summary>
    public string? EventChainFolder()
    {
        // The explicit key is the fixed name "eventchains", not derived from the platform.
        if (Explicit("eventchains") is { } explicitFolder)
            return explicitFolder;
        if (string.IsNullOrEmpty(StageAResults))
            return null;
        // The folder name depends on the platform, so projects for other platforms sharing one
        // results tree don't collide.
        var folder = Path.Combine(StageAResults, StageAArtifact.EventChainFolderName(Platform));
        return Directory.Exists(folder) ? folder : null;
    }
}
