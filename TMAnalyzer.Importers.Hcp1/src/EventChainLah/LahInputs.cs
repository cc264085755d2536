namespace TMAnalyzer.Importers.Hcp1.EventChainLah;

/// <summary>
/// The files one platform's event chains are generated from. The entity
/// mapping is optional; the first field of each of its lines is an entity name.
/// </summary>
public sealed record LahInputs(
	string LahFile,
	string BusPduSigFile,
	string EntityMappingFile,
	LahColumns? Columns = null);
