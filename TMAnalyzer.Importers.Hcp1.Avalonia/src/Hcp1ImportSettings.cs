using System.Text.Json;

namespace TMAnalyzer.Importers.Hcp1.Avalonia;

/// <summary>
/// Persisted between launches: the choices made in the importer window.
/// </summary>
public sealed class Hcp1ImportSettings
{
    public bool GenerateProject { get; set; }

    public string? ProjectPath { get; set; }

    public string? MeasPath { get; set; }

    public int OemIndex { get; set; }

    public int PlatformIndex { get; set; }

    public string? AmaltheaUc1 { get; set; }

    public string? AmaltheaUc2 { get; set; }

    public string? StageAResults { get; set; }

    /// <summary>Artifact name -> path.</summary>
    public Dictionary<string, string>? Artifacts { get; set; }

    public string? ThresholdsFile { get; set; }

    public int ModeIndex { get; set; }

    public int SlicingIndex { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "timealyzer", "hcp1_import.json");

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file yields a fresh instance with every
    /// property at its default.
    /// </summary>
    public static Hcp1ImportSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file holding the JSON literal null deserializes to null, so that also falls
                // back to defaults.
                return JsonSerializer.Deserialize<Hcp1ImportSettings>(json) ?? new Hcp1ImportSettings();
            }
        }
        catch (Exception)
        {
            // Corrupt or unreadable settings just mean starting from defaults.
        }
        return new Hcp1ImportSettings();
    }

    public void Save()
    {
        try
        {
            // The per-user folder may not exist on first run; CreateDirectory does nothing if it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // Best effort: losing these settings is not worth failing an import over.
        }
    }
}
