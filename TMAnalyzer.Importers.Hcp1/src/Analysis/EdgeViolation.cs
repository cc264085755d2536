/*
 * Holds one validator finding: hyperperiod index (-1 for jitter findings), task, and message.
 */
namespace TMAnalyzer.Importers.Hcp1.Analysis;

public sealed record EdgeViolation(int Hyperperiod, int TaskId, string Message);
