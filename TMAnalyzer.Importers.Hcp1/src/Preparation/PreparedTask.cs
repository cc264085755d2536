namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Output of the per-task preparation pipeline (duplicate filter + task loss fix
/// + activation decrement).
/// <paramref name="Start"/> is only emitted by the start/terminate pipeline — it holds
/// the Start values with overflow correction applied.
/// </summary>
public readonly record struct PreparedTask(
    double[] TimeStamps,
    long[] Activation,
    long[] Response,
    long[] ActivationCounter,
    double[] Periods,
    long[]? Start = null);
