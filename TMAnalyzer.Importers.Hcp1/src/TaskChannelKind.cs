namespace TMAnalyzer.Importers.Hcp1;

/// <summary>
/// One signal of a task, on the processor that ran it.
/// </summary>
public enum TaskChannelKind
{
    /// <summary>The activation time.</summary>
    Activation,

    /// <summary>The response time of the job's activation.</summary>
    Response,

    /// <summary>How many jobs the release activated.</summary>
    ActivationCounter,

    /// <summary>The start time.</summary>
    Start,
}
