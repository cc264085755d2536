using System.Collections.Generic;

namespace TMAnalyzer.Importers.Hcp1
{
    /// <param name="PeriodMs">Task period in ms</param>
    /// <param name="PseudoPeriodic">
    /// True when the task is not split by its period; its rows are assigned to hyperperiods by activation time instead.
    /// </param>
    /// <param name="Parents">
    /// One entry per trigger of the task: index 0 is the parent task id / PDU id, index 2 the activation delay
    /// counted in activations of the parent. These are used to locate a hyperperiod's start:
    /// see <see cref="HyperperiodSplitter.FirstActivationTick"/>.
    /// </param>
    public sealed record HyperperiodTaskInfo(
        double PeriodMs,
        bool PseudoPeriodic,
        IReadOnlyList<long[]> Parents)
    {
    }
}
