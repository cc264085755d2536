namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>The outcome of a 1-dimensional mean shift.</summary>
/// <param name="Centers">The cluster centers.</param>
/// <param name="Labels">One cluster index per input value.</param>
public sealed record MeanShiftResult(double[] Centers, int[] Labels);
