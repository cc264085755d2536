namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>
/// A task considered as a signal to synchronise a processor on.
/// </summary>
/// <param name="StartTimeSignal">
/// Its start time channel, read only in <see cref="ProcessorSync"/>'s
/// <see cref="Hcp1DataMode.StartTerminate"/> mode.
/// </param>
public sealed record SyncCandidateTask(int Processor, double PeriodMs, bool Measured, bool HasParents, string ActivationSignal, string? StartTimeSignal = null);
