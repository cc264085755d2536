namespace TMAnalyzer.Importers.Hcp1.Mdf;

/// <summary>
/// One signal: its name, where it came from, and parallel timestamps and samples.
/// </summary>
public sealed class MdfSignal
{
	/// <summary>signal name</summary>
	public required string Name { get; init; }

	/// <summary>where the signal came from, for diagnostics</summary>
	public string? SourcePath { get; init; }

	/// <summary>
	/// Parallel to Samples: Timestamps[i] belongs to Samples[i].
	/// </summary>
	public required double[] Timestamps { get; init; }
	public required double[] Samples { get; init; }

	/// <summary>
	/// Counts samples only; Timestamps may differ in length.
	/// </summary>
	public int Length => Samples.Length;

	public override string ToString() => $"{Name} [{SourcePath}] n={Length}";
}
