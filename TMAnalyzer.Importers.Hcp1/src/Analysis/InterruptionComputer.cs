using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>
/// Cuts out of each task's window those stretches which belong to another task.
/// </summary>
/// <remarks>
/// Classic response-based analysis treats the response time as execution demand.
/// On a tick kernel that is wrong: a job which is cut out by higher-priority work at
/// 10 ms and runs again at 400 ms reports a response time of 400 ms, while it actually
/// consumed 15 ms. This class measures what is left of the window once the execution
/// of every other task is removed, which is the interference the task really suffered.
/// </remarks>
public static class InterruptionComputer
{
    private const int Columns = 7;
    private const int ResponseTime = 6;

    /// <summary>Computes the net execution per task and job.</summary>
    /// <param name="tasks">The prepared trace.</param>
    /// <param name="placements">
    /// The core and the priority of each task, taken from the csv. It must cover every task.
    /// </param>
    public static Dictionary<int, List<NetExecution>> Compute(
        IReadOnlyDictionary<int, PreparedTask> tasks,
        IReadOnlyDictionary<int, TaskPlacement> placements,
        Hcp1DataMode mode = Hcp1DataMode.ActivationResponse)
        => Compute(tasks, placements, mode, out _);

    /// <inheritdoc cref="Compute(IReadOnlyDictionary{int, PreparedTask}, IReadOnlyDictionary{int, TaskPlacement}, Hcp1DataMode)"/>
    /// <param name="unusableCounters">
    /// The task ids the nesting left a gap of more than 64 times larger than themselves
    /// in — their counters are unusable for those tasks. A warning to report, not a
    /// failure.
    /// </param>
    public static Dictionary<int, List<NetExecution>> Compute(
        IReadOnlyDictionary<int, PreparedTask> tasks,
        IReadOnlyDictionary<int, TaskPlacement> placements,
        Hcp1DataMode mode,
        out IReadOnlyList<int> unusableCounters)
    {
        // One core must be examined at a time: the windows of the tasks running on a
        // core may span the same timestamps, and intersecting across cores would cut
        // out work which never competed with the task for CPU time.
        var byCore = ToIntersectionRows(tasks, placements);

        // Maps task id to (counter to row), where a row is counter, start, net runtime,
        // activation. Every core writes into this one map, so a task on two cores would have its
        // entries overwritten.
        var net = new Dictionary<long, SortedDictionary<long, long[]>>();
        // Cores are taken in ascending id order so that output order and exceptions do not depend
        // on dictionary order.
        foreach (var core in byCore.Keys.OrderBy(id => id))
        {
            var rows = byCore[core];
            if (rows.Count == 0)
                continue;

            if (mode == Hcp1DataMode.StartTerminate)
                // The windows are the periods of running tasks, so a higher-priority
                // window is wholly inside a lower-priority one unless the periods
                // overlap. Intersecting them as intervals cuts every period in two
                // instead.
                IntervalIntersector.IntersectNested(rows, net);
            else
            {
                var stretches = IntervalIntersector.Intersect(rows);
                IntervalIntersector.ComputeNet(stretches, net);
            }
        }

        // Gap filling must run after all cores are merged, since it judges each task's full
        // counter range at once.
        unusableCounters = IntervalIntersector.FixMissingExecutions(net).Select(id => (int)id).ToList();

        // The counter-to-activation lookup here replaces the zero starts that gap filling just
        // wrote, so the two steps cannot be swapped.
        return FixGapFilledActivations(net, tasks);
    }

    internal static Dictionary<int, List<long[]>> ToIntersectionRows(
        IReadOnlyDictionary<int, PreparedTask> tasks,
        IReadOnlyDictionary<int, TaskPlacement> placements)
    {
        var cores = new Dictionary<int, SortedDictionary<int, List<long[]>>>();

        foreach (var (taskId, task) in tasks)
        {
            // A task without a placement cannot be assigned a core or ranked, so it stops the
            // whole computation instead of being skipped.
            if (!placements.TryGetValue(taskId, out var placement))
                throw new KeyNotFoundException(
                    $"No core or priority for task {taskId}.");

            if (!cores.TryGetValue(placement.Core, out var byTask))
                cores[placement.Core] = byTask = new SortedDictionary<int, List<long[]>>();

            // The job is the index only when the counter failed its plausibility test.
            var counterPlausible =
                !task.ActivationCounter.Any(counter => counter < 0);

            var rows = new List<long[]>(task.Activation.Length);

            for (var i = 0; i < task.Activation.Length; i++)
            {
                var activation = task.Activation[i];
                var response = task.Response[i];
                // For example, activation 1000 with response 250 gives a window end of 1250.
                var terminate = activation + response;
                var start = task.Start is null ? activation : task.Start[i];

                // Zero-length windows are dropped, because two of them at one instant would trip
                // the duplicate check of the intersector.
                if (start == terminate)
                    continue;

                // The column order must match the constants in IntervalIntersector: start,
                // terminate, priority, counter, task id, activation and response.
                rows.Add([start, terminate, placement.Priority,
                    counterPlausible ? task.ActivationCounter[i] : i,
                    taskId, activation, response]);
            }

            byTask[taskId] = rows;
        }

        // SortedDictionary keeps each core's rows grouped by ascending task id, which makes the
        // input order deterministic before sorting.
        return cores.ToDictionary(
            core => core.Key,
            core => core.Value.SelectMany(task => task.Value).ToList());
    }

    /// <summary>
    /// Builds the results and replaces the zero start the gap filling writes for an
    /// activation it could not observe directly with the activation the counter
    /// resolves to.
    /// </summary>
    private static Dictionary<int, List<NetExecution>> FixGapFilledActivations(
        Dictionary<long, SortedDictionary<long, long[]>> net,
        IReadOnlyDictionary<int, PreparedTask> tasks)
    {
        var result = new Dictionary<int, List<NetExecution>>(net.Count);

        foreach (var (taskId64, records) in net)
        {
            var taskId = (int)taskId64;
            var activationOf = ActivationByCounter(tasks, taskId);

            var executions = new List<NetExecution>(records.Count);
            foreach (var row in records.Values)
            {
                var start = row[1];
                var activation = row[3];

                // Only starts of exactly zero are treated as gap-filled. A counter with no
                // measured activation keeps its zero start and zero activation.
                if (start == 0 && activationOf is not null &&
                    activationOf.TryGetValue(row[0], out var measured))
                {
                    start = measured;
                    // The Activation field here receives the counter-derived timestamp and not the
                    // counter, while row[0] remains the counter.
                    activation = measured;
                }

                executions.Add(new NetExecution(
                    ActivationCounter: row[0], Start: start, NetRuntime: row[2],
                    Activation: activation));
            }

            result[taskId] = executions;
        }

        return result;
    }

    private static Dictionary<long, long>? ActivationByCounter(
        IReadOnlyDictionary<int, PreparedTask> tasks, int taskId)
    {
        if (!tasks.TryGetValue(taskId, out var task))
            return null;

        var activationOf = new Dictionary<long, long>(task.ActivationCounter.Length);
        // Keyed as ToIntersectionRows keys the rows: by the index when the counter is implausible.
        var counterPlausible = !task.ActivationCounter.Any(counter => counter < 0);
        // TryAdd keeps the first activation when a counter repeats.
        for (var i = 0; i < task.ActivationCounter.Length; i++)
            activationOf.TryAdd(counterPlausible ? task.ActivationCounter[i] : i, task.Activation[i]);
        return activationOf;
    }
}
