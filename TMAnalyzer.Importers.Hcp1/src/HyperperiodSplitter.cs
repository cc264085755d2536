using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp1
{
    public static class HyperperiodSplitter
    {
        // Indices into the per-activation rows of the HCP1 task data
        private const int ActivationCounter = 0;
        private const int Start = 1;
        private const int Runtime = 2;
        private const int Activation = 3;

        /// <summary>
        /// The start of the first hyperperiod proper, in whichever scale the task data is in.
        ///
        /// Starting from an activation of the synchronous task, the trigger chains are followed back through
        /// the parents of each task, taking the parent activation that lies the configured delay before the
        /// child's activation. The earliest activation of a task without parents is the result.
        ///
        /// If a periodic task has no activation before that point, the search is repeated one activation of
        /// the synchronous task later.
        /// </summary>
        /// <param name="tasks">All task data, keyed by task id</param>
        /// <param name="taskInfo">The <see cref="HyperperiodTaskInfo"/> of the tasks</param>
        /// <param name="syncTaskId">The id of the synchronous task used for the split</param>
        /// <param name="skipRows">
        /// How many activations of the synchronous task to skip before the one the search starts from.
        /// </param>
        public static long? FirstActivationTick(
            IReadOnlyDictionary<int, long[][]> tasks,
            IReadOnlyDictionary<int, HyperperiodTaskInfo> taskInfo,
            int syncTaskId,
            int skipRows = 0)
        {
            // Row 0 of the synchronous task is never used as the search origin; with skipRows 0
            // the walk starts at its second activation, and null is returned when that row does
            // not exist.
            if (!tasks.TryGetValue(syncTaskId, out var syncRows) || Start + skipRows >= syncRows.Length)
                return null;

            // Walk back through the trigger chains from the synchronous task to the tasks without parents.
            var result = new List<long>();
            var stack = new Stack<(long Activation, int Id)>();
            stack.Push((syncRows[Start + skipRows][Activation], syncTaskId));

            while (stack.Count > 0)
            {
                var (activation, id) = stack.Pop();
                // A task on the chain without task info aborts the search, so every id reached
                // through Parents must be in taskInfo.
                if (!taskInfo.TryGetValue(id, out var ti))
                    return null;

                if (ti.Parents.Count == 0)
                    result.Add(activation); // Root of the chain

                foreach (var trigger in ti.Parents)
                {
                    int parentId = (int)trigger[0];
                    long delay = trigger[2];

                    if (!tasks.TryGetValue(parentId, out var pData))
                        return null;

                    var earlier = new List<long>();
                    foreach (var row in pData)
                        if (row[Activation] < activation)
                            earlier.Add(row[Activation]);

                    // Parent activations are in ascending order, so the last earlier one has delay
                    // 0. Example: 5 earlier activations with delay 2 give index 5 - 2 - 1 = 2, the
                    // third-newest.
                    int index = earlier.Count - (int)delay - 1;
                    // If the parent has fewer earlier activations than the delay needs, no chain
                    // can be traced and the whole search gives up.
                    if (index < 0)
                        return null;

                    stack.Push((earlier[index], parentId));
                }
            }

            if (result.Count == 0)
                return null;

            long first = result.Min();

            // If a periodic task with activations has none before the one just found, it hasn't been
            // running long enough yet. Try again one activation of the synchronous task later. A task
            // without any activation is left out of the split, so it does not hold the search up.
            foreach (var (parentId, rows) in tasks)
                if (taskInfo.TryGetValue(parentId, out var ti) && !ti.PseudoPeriodic &&
                    rows.Length > 0 && rows.All(r => r[Activation] >= first))
                    return FirstActivationTick(tasks, taskInfo, syncTaskId, skipRows + 1);

            return first;
        }

        public static List<Hyperperiod>? Split(
            IReadOnlyDictionary<int, long[][]> tasks,
            IReadOnlyDictionary<int, HyperperiodTaskInfo> taskInfo,
            IReadOnlyDictionary<long, long> cycles,
            IReadOnlyDictionary<long, long> flexRayOffsets,
            IReadOnlyDictionary<int, SortedDictionary<long, long>> checkpoints,
            int syncTaskId,
            int pduReferenceId,
            double hyperperiodLengthMs,
            double frequencyHz)
        {
            // Reference point for finding the first hyperperiod; see FirstActivationTick.
            if (FirstActivationTick(tasks, taskInfo, syncTaskId) is not { } first)
                return null;

            var windows = new List<Dictionary<int, long[][]>>();
            var pseudoPeriodicTasks = new List<int>();
            int? hyperperiodCount = null;

            // Periodic tasks are cut into chunks of one hyperperiod's worth of activations, starting at their
            // first activation at or after the reference point. Pseudo-periodic tasks get their rows later,
            // by activation time.
            foreach (var (id, rows) in tasks.OrderBy(kv => kv.Key))
            {
                if (!taskInfo.TryGetValue(id, out var info))
                    continue;

                if (info.PseudoPeriodic)
                {
                    pseudoPeriodicTasks.Add(id);
                    continue;
                }

                // The division truncates, so a 1000 ms hyperperiod with a 3 ms period gives 333
                // rows per window; a period longer than the hyperperiod gives 0 and the task is
                // left out.
                int periodsPerHyperperiod = (int)(hyperperiodLengthMs / info.PeriodMs);
                if (periodsPerHyperperiod <= 0)
                    continue;

                int start = Array.FindIndex(rows, r => r[Activation] >= first);
                if (start < 0)
                    continue;

                // Trailing rows that don't fill a whole window are dropped.
                int count = (rows.Length - start) / periodsPerHyperperiod;
                // The window count is the smallest count over all periodic tasks, so every kept
                // window holds a full chunk of each periodic task that had rows after the
                // reference point.
                hyperperiodCount = hyperperiodCount is int known ? Math.Min(known, count) : count;

                for (int k = 0; k < count; k++)
                {
                    if (windows.Count <= k)
                        windows.Add(new Dictionary<int, long[][]>());

                    // The range slice copies the row references but not the rows, so Rebase later
                    // changes the arrays in the caller's task data too.
                    windows[k][id] = rows[(start + k * periodsPerHyperperiod)..(start + (k + 1) * periodsPerHyperperiod)];
                }
            }

            // Covers both no periodic task and a count of zero; the result is then an empty list,
            // not null.
            if (hyperperiodCount is not > 0)
                return new List<Hyperperiod>();

            var hyperperiods = windows.Take(hyperperiodCount.Value).ToList();

            // Start of each hyperperiod: the earliest non-zero first activation in its window.
            List<long> starts = hyperperiods.Select(MinimumActivationTick).ToList();

            // The last window only marks the end of the one before it
            var result = new List<Hyperperiod>(Math.Max(0, hyperperiods.Count - 1));
            // Pseudo-periodic rows of window i run up to the next window's start, so the last
            // window is only used as the end boundary and gives no hyperperiod.
            for (int i = 0; i < hyperperiods.Count - 1; i++)
            {
                var window = hyperperiods[i];

                // Skip windows without reference PDU data
                if (!window.TryGetValue(pduReferenceId, out var pduRows))
                    continue;

                long[] counters = pduRows.Select(r => r[ActivationCounter]).ToArray();

                // Add the rows of pseudo-periodic tasks activated between this hyperperiod's start and the next one's.
                foreach (var id in pseudoPeriodicTasks)
                {
                    if (!tasks.TryGetValue(id, out var ppRows))
                        continue;

                    // Windows whose start came out as 0 (no non-zero first activation) take
                    // pseudo-periodic rows from the beginning.
                    int from = Array.FindIndex(ppRows, r => r[Activation] >= starts[i]);
                    if (from < 0)
                        continue;

                    int until = Array.FindIndex(ppRows, from, r => r[Activation] >= starts[i + 1]);
                    // A pseudo-periodic task with no activation at or after the next start keeps
                    // all remaining rows.
                    window[id] = until < 0 ? ppRows[from..] : ppRows[from..until];
                }

                // -1 marks an activation counter with no cycle entry; FlexRay offsets use the same
                // marker.
                long[] cycleRefs = counters
                    .Select(c => cycles.TryGetValue(c, out var cycle) ? cycle : -1L).ToArray();

                // Checkpoint value per reference PDU activation, 0 where none was recorded
                var cp = checkpoints
                    .ToDictionary(kv => kv.Key, kv => counters.Select(c => kv.Value.TryGetValue(c, out var v) ? v : 0L).ToArray());

                long[] flexRayRefs = counters
                    .Select(c => flexRayOffsets.TryGetValue(c, out var o) ? o : -1L).ToArray();

                // Must follow the counter and checkpoint lookups, since it changes the shared rows
                // in place. Checkpoint values are not clamped, so a 0 filler for a missing
                // checkpoint ends up as -start.
                Rebase(window, cp, starts[i]);

                // Deviation of this hyperperiod's start from the previous start plus one nominal hyperperiod
                long expectedGapTicks = (long)(hyperperiodLengthMs * frequencyHz / 1000.0);
                long diff = i == 0
                    ? 0
                    : starts[i] - (starts[i - 1] + expectedGapTicks);

                result.Add(new Hyperperiod(window, cycleRefs, cp, flexRayRefs, diff));
            }

            return result;
        }

        internal static long MinimumActivationTick(Dictionary<int, long[][]> window)
        {
            long? min = null;
            foreach (var rows in window.Values)
            {
                if (rows.Length == 0)
                    continue;

                long first = rows[0][Activation];
                // A first activation of 0 is treated as no value and does not count toward the
                // minimum.
                if (first == 0)
                    continue;

                if (min is null || min > first)
                    min = first;
            }

            // A window without any usable first activation gets start 0.
            return min ?? 0;
        }

        /// <summary>
        /// Converts all absolute times in a hyperperiod into offsets relative to the start of the hyperperiod.
        /// </summary>
        internal static void Rebase(Dictionary<int, long[][]> window, Dictionary<int, long[]> checkpoints, long start)
        {
            foreach (var rows in window.Values)
                foreach (var row in rows)
                {
                    row[Activation] -= start;
                    row[Start] -= start;

                    // Negative values are clamped to 0
                    for (int column = 0; column < row.Length; column++)
                        if (row[column] < 0)
                            row[column] = 0;
                }

            foreach (var cp in checkpoints.Values)
                for (int i = 0; i < cp.Length; i++)
                    cp[i] -= start;
        }
    }
}
