namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>
/// A job's real execution extracted from the trace, once overlapping and
/// preempting intervals were cut apart.
/// </summary>
/// <remarks>
/// Three different ids appear here and they are easily mistaken for one another.
/// <para>
/// <see cref="ActivationCounter"/> identifies one activation of a task: the job.
/// </para>
/// <para>
/// The task id identifies the task and equals the dictionary key of the result.
/// </para>
/// <para>
/// <see cref="Activation"/> is derived from the <see cref="ActivationCounter"/> and is a timestamp.
/// </para>
/// </remarks>
/// <param name="ActivationCounter">The job, i.e. the particular activation of the task.</param>
/// <param name="Start">The activation timestamp as measured, not as derived from the counter.</param>
/// <param name="NetRuntime">
/// CPU time, net of the intervals of other tasks cut out of this one.
/// </param>
/// <param name="Activation">
/// The timestamp derived from the <see cref="ActivationCounter"/>; under delayed activation
/// it precedes <paramref name="Start"/>.
/// </param>
public readonly record struct NetExecution(
    long ActivationCounter,
    long Start,
    long NetRuntime,
    long Activation);
