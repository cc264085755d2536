namespace TMAnalyzer.Importers.Hcp1
{
    /// <summary>
    /// The PDU reference data.
    /// </summary>
    /// <param name="TimeStamps">Time stamp of each entry</param>
    /// <param name="Activations">Activation of each entry</param>
    /// <param name="ActivationCounters">Activation counter of each entry</param>
    public sealed record PduReferenceSeries(
        double[] TimeStamps,
        long[] Activations,
        long[] ActivationCounters)
    {
    }
}
