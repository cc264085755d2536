namespace TMAnalyzer.Importers.Hcp1;

/// <summary>
/// Which recorded signal of a real-time job is read.
/// </summary>
public enum Hcp1DataMode
{
    /// <summary>mode 1: the activation time.</summary>
    ActivationResponse = 1,

    /// <summary>mode 2: the start time.</summary>
    StartTerminate = 2,
}
