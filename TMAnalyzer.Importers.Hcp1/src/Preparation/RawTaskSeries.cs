namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Parallel per-record arrays of a single task series.
/// <paramref name="Start"/> and <paramref name="Terminate"/> are optional and
/// default to null.
/// </summary>
public sealed record RawTaskSeries(
    double[] TimeStamps,
    long[] Activation,
    long[] Response,
    long[] ActivationCounter,
    long[]? Start = null,
    long[]? Terminate = null);
