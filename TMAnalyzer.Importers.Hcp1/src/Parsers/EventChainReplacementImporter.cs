using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Importers.Hcp1.Parsers;

/// <summary>
/// Reads the stage-A entity mapping (<c>Entity_Mapping.csv</c>), <c>;</c>-separated without a
/// header row: <c>Entity;Replacement</c>, one row per entity of the event chains and the runnable
/// that stands in for it. Every line is read, and the entity is the first field, as
/// <c>LahEventChainBuilder.ReadReplacements</c> reads it.
/// </summary>
public sealed class EventChainReplacementImporter
{
    public required CurrentProject Project { get; init; }

    public List<EventChainReplacement> ImportFromFiles(string[] paths) =>
        paths.SelectMany(path => File.ReadLines(path))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Split(';'))
            .Select(fields => new EventChainReplacement { Entity = fields[0].Trim(), Replacement = fields.ElementAtOrDefault(1)?.Trim() ?? "" })
            .ToList();
}
