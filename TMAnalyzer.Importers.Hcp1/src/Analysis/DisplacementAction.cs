namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>
/// What to do when the analysed job is not the reference task's job but a «displaced» job of
/// another task.
/// </summary>
public enum DisplacementAction
{
    /// <summary>
    /// Warn and Abort are the only actions defined for a displaced job.
    /// </summary>
    Warn,
    Abort,
}
