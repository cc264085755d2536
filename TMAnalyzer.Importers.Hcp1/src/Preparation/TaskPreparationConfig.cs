namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Static per-task configuration.
/// </summary>
public sealed record TaskPreparationConfig(
    string Name,
    bool PseudoPeriodic,
    double PeriodMs,
    int Uc,
    double Threshold);
