namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>The intersection of task execution intervals.</summary>
/// <remarks>
/// A row holds the start, the end, the priority, the activation counter, the task id
/// and the original activation of one execution interval.
/// <list type="bullet">
///   <item>The activation counter identifies the job a stretch is accounted to.</item>
///   <item>Priority ranks are only compared among intervals of one core. They order a
///   core's scheduling and nothing else, and callers must guarantee that.</item>
/// </list>
/// </remarks>
public static class IntervalIntersector
{
    /// <summary>Column indices of a row, named instead of repeated as literals.</summary>
    public const int Activation = 0, Terminate = 1, Priority = 2, ActivationCounter = 3, TaskId = 4, OriginalActivation = 5;

    private const int MinimumColumns = 3;

    /// <summary>
    /// The runtime a higher-priority window destroyed completely, so that the
    /// activation may not be dropped from the results.
    /// </summary>
    private const long SqueezedOutLength = 200;

    /// <summary>
    /// How much larger than a task's own execution count a gap between its measured
    /// activations may be before the index is judged invalid.
    /// </summary>
    private const long GapBudgetFactor = 64;

    /// <summary>
    /// Returns the intervals resulting from
    /// intersecting the <paramref name="rows"/> of one core.
    /// </summary>
    public static List<long[]> Intersect(IReadOnlyList<long[]> rows)
    {
        // Only the first row's width is checked. Later rows are assumed to have the same shape.
        if (rows.Count == 0 || rows[0].Length < MinimumColumns)
            throw new ArgumentException($"Each row needs at least {MinimumColumns} columns.", nameof(rows));

        // Rows are ordered by start, then higher priority first, then earlier end. The duplicate
        // check below relies on this order, because equal rows end up next to each other.
        var toIntersect = rows
            .OrderBy(row => row[Activation])
            .ThenByDescending(row => row[Priority])
            .ThenBy(row => row[Terminate])
            .ToList();

        // Two byte-identical rows make the intersector loop forever: it keeps reslicing
        // a zero-length remainder which still contains both of them. That is not a
        // theoretical case here — it is the shape a twice-measured activation produces.
        for (var i = 1; i < toIntersect.Count; i++)
        {
            var a = toIntersect[i - 1];
            var b = toIntersect[i];
            if (a[Activation] == b[Activation] && a[Priority] == b[Priority] && a[Terminate] == b[Terminate])
            {
                throw new InvalidOperationException(
                    $"Two identical intervals on one core: activation {a[Activation]}, " +
                    $"terminate {a[Terminate]}, priority {a[Priority]}. " +
                    "The same activation was measured twice.");
            }
        }

        var intervals = new List<long[]>(); // to store intersected intervals

        var remove = new List<long[]>(); // stores intervals to delete after 'onion' loop closes

        foreach (var interval in toIntersect)
        {
            var delete = InsertInterval(interval, intervals);
            if (delete is not null)
                remove.Add(delete);
        }

        foreach (var r in remove)
        {
            // Squeezed-out placeholders are inserted only after all real intervals are placed, so
            // they never take part in the intersection themselves.
            var (insertPtr, _) = InsertIndices(r, intervals);

            intervals.Insert(insertPtr, r);
        }

        return intervals;
    }

    /// <summary>Inserts an interval into a list of already intersected ones.</summary>
    /// <returns>An interval to remove afterwards, or null.</returns>
    private static long[]? InsertInterval(long[] source, List<long[]> intervals)
    {
        // A clone is taken because the loop below moves its start forward, and the caller's row
        // must not change.
        var toIntersect = (long[])source.Clone();

        var (startPtr, endPtr) = InsertIndices(toIntersect, intervals);

        if (startPtr == endPtr) // no neighbours found - end of algorithm
        {
            intervals.Insert(startPtr, toIntersect);

            return null;
        }

        // The neighbours are removed and then re-inserted piece by piece at startPtr. Each handler
        // returns the advanced pointer, so the list stays ordered by time.
        var neighbour = intervals.GetRange(startPtr, endPtr - startPtr);

        intervals.RemoveRange(startPtr, endPtr - startPtr);

        var valid = false; // validates the interval

        foreach (var interval in neighbour)
        {
            if (interval[Priority] < toIntersect[Priority]) // interval has a lower priority than the new interval
            {
                startPtr = AgainstLowerPriorityNeighbour(toIntersect, intervals, interval, startPtr);
                valid = true;
            }
            else if (interval[Priority] > toIntersect[Priority]) // interval has a higher priority than the new interval
            {
                (startPtr, var wasValid) = AgainstHigherPriorityNeighbour(toIntersect, intervals, interval, startPtr);
                valid |= wasValid;
            }
            else
            {
                (startPtr, var wasValid) = AgainstEqualPriorityNeighbour(toIntersect, intervals, interval, startPtr);
                valid |= wasValid;
            }
        }


        // Any remainder that is still open after every neighbour is kept as its own stretch.
        if (toIntersect[Activation] < toIntersect[Terminate])
        {
            intervals.Insert(startPtr, toIntersect);
            return null;
        }

        // A window that higher-priority work consumed completely would otherwise vanish. It is
        // kept as a stub of SqueezedOutLength (for example start 5000 gives 5000 to 5200) so the
        // job still appears in the results.
        if (!valid)
        {
            var result = (long[])toIntersect.Clone();
            result[Terminate] = result[Activation] + SqueezedOutLength;
            return result;
        }

        return null;
    }

    // Locates the two intervals — closest to toIntersect — to intersect with.
    private static (int startPtr, int endPtr) InsertIndices(long[] toIntersect, List<long[]> intervals)
    {
        if (intervals.Count == 0)
            return (0, 0);

        var left = intervals.Count;

        // A start after the last interval's end overlaps nothing, so the interval can simply be
        // appended.
        if (toIntersect[Activation] > intervals[left - 1][Terminate])
            return (left, left);

        // Step 1: backward search for the nearest candidate, testing twice to allow
        // equal start times or interval overlaps. A stretch that ends where the new one begins
        // does not overlap it.
        while (left > 0 &&
               (toIntersect[Activation] <= intervals[left - 1][Activation] ||
                toIntersect[Activation] < intervals[left - 1][Terminate]))
        {
            left--;
        }

        // Step 2: forward search for the interval start.
        var right = left;

        while (right < intervals.Count && toIntersect[Terminate] > intervals[right][Activation])
        {
            right++;
        }

        return (startPtr: left, endPtr: right);
    }

    // X1 (lower priority)  <--------->
    // X2                         <------->
    private static int AgainstLowerPriorityNeighbour(long[] toIntersect, List<long[]> intervals, long[] interval,
        int startPtr)
    {
        if (interval[Activation] < toIntersect[Activation])
        {
            if (interval[Terminate] < toIntersect[Terminate])
            {
                var left = (long[])interval.Clone();
                // The lower-priority part before the new start is kept. The overlap goes to the
                // new, higher-priority interval, and toIntersect continues from where the
                // neighbour ends.
                left[Terminate] = toIntersect[Activation];
                intervals.Insert(startPtr++, left);

                var intersected = (long[])toIntersect.Clone();
                intersected[Terminate] = interval[Terminate];
                intervals.Insert(startPtr++, intersected);

                toIntersect[Activation] = interval[Terminate];
            }
            else if (interval[Terminate] > toIntersect[Terminate])
            {
                var left = (long[])interval.Clone();
                left[Terminate] = toIntersect[Activation];

                intervals.Insert(startPtr++, left);

                intervals.Insert(startPtr++, (long[])toIntersect.Clone());

                // Setting start equal to end marks toIntersect as fully consumed, so it will not
                // be inserted again.
                toIntersect[Activation] = toIntersect[Terminate];

                // The neighbour is mutated in place to become its tail after the new interval.
                // This works because it has already been removed from the list.
                interval[Activation] = toIntersect[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                interval[Terminate] = toIntersect[Activation];

                intervals.Insert(startPtr++, interval);

                intervals.Insert(startPtr++, (long[])toIntersect.Clone());

                toIntersect[Activation] = toIntersect[Terminate];
            }
        }
        else if (interval[Terminate] < toIntersect[Terminate])
        {
            //       <------>
            // <---->
            var intersected = (long[])toIntersect.Clone();
            intersected[Terminate] = interval[Terminate];

            intervals.Insert(startPtr++, intersected);

            toIntersect[Activation] = interval[Terminate];
        }
        else if (interval[Terminate] > toIntersect[Terminate])
        {
            // <------->
            //    <---->
            intervals.Insert(startPtr++, (long[])toIntersect.Clone());

            toIntersect[Activation] = toIntersect[Terminate];

            interval[Activation] = toIntersect[Terminate];

            intervals.Insert(startPtr++, interval);
        }
        else
        {
            // <------->
            // <------->
            intervals.Insert(startPtr++, (long[])toIntersect.Clone());

            toIntersect[Activation] = toIntersect[Terminate];
        }

        return startPtr;
    }

    // X1 (higher priority)  <--------->
    // X2                              <------->
    private static (int startPtr, bool valid) AgainstHigherPriorityNeighbour(long[] toIntersect, List<long[]> intervals,
        long[] interval, int startPtr)
    {
        var valid = false;

        if (interval[Activation] < toIntersect[Activation])
        {
            // <--------->   X1
            //	   <------->   X2
            if (interval[Terminate] < toIntersect[Terminate])
            {
                // The higher-priority neighbour keeps its whole window, and only the part of the
                // new interval after it survives.
                toIntersect[Activation] = interval[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                // <------------>   X1
                //	 <------>       X2
                intervals.Insert(startPtr++, interval);

                toIntersect[Activation] = toIntersect[Terminate];
            }
        }
        else if (interval[Activation] > toIntersect[Activation])
        {
            if (interval[Terminate] < toIntersect[Terminate])
            {
                //     <--------->   X1
                // <---->            X2
                var left = (long[])toIntersect.Clone();
                left[Terminate] = interval[Activation];

                intervals.Insert(startPtr++, left);

                toIntersect[Activation] = interval[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                //     <--------->   X1
                // <------------>    X2
                toIntersect[Terminate] = interval[Activation];

                intervals.Insert(startPtr++, (long[])toIntersect.Clone());

                toIntersect[Activation] = toIntersect[Terminate];

                intervals.Insert(startPtr++, interval);
            }

            // Only here is part of the new interval left before the neighbour, so this is the only
            // branch that counts as valid.
            valid = true;
        }
        else
        {
            // high priority starts where low priority started

            // <------>          X1
            // <--------->       X2
            if (interval[Terminate] < toIntersect[Terminate])
            {
                toIntersect[Activation] = interval[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                //   X1	<----->
                //   X2	<-------->

                intervals.Insert(startPtr++, interval);

                toIntersect[Activation] = toIntersect[Terminate];
            }
        }

        return (startPtr, valid);
    }

    private static (int startPtr, bool valid) AgainstEqualPriorityNeighbour(long[] toIntersect, List<long[]> intervals,
        long[] interval, int startPtr)
    {
        var valid = false;

        // both intervals start at the same time
        if (interval[Activation] == toIntersect[Activation])
        {
            // <------>          X1
            // <--------->       X2
            if (interval[Terminate] > toIntersect[Terminate])
            {
                intervals.Insert(startPtr++, (long[])toIntersect.Clone());
                valid = true;

                toIntersect[Activation] = toIntersect[Terminate];

                interval[Activation] = toIntersect[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else if (interval[Terminate] < toIntersect[Terminate])
            {
                // <--------->       X1
                // <------>          X2

                toIntersect[Activation] = interval[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                // Same start, end and priority cannot be ordered, and the pre-check in Intersect
                // should already have excluded this.
                throw new InvalidOperationException(
                    $"Two equal-priority intervals share activation {toIntersect[Activation]} " +
                    $"and terminate {toIntersect[Terminate]}.");
            }
        }
        else if (interval[Activation] < toIntersect[Activation])
        {
            if (interval[Terminate] < toIntersect[Terminate])
            {
                //     <------->     X1
                // <----->           X2
                toIntersect[Activation] = interval[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            else
            {
                //     <------->     X1
                // <------------>    X2
                intervals.Insert(startPtr++, interval);

                toIntersect[Activation] = toIntersect[Terminate];
            }
        }
        else
        {
            //     <------>      X1
            // <------------>    X2

            var left = (long[])toIntersect.Clone();
            // The earlier-starting new interval takes the common span up to the neighbour's end.
            // Ties between equal priorities go to whichever started first.
            if (interval[Terminate] < toIntersect[Terminate])
            {
                left[Terminate] = interval[Terminate];

                intervals.Insert(startPtr++, left);

                toIntersect[Activation] = interval[Terminate];
            }
            else if (interval[Terminate] == toIntersect[Terminate])
            {
                intervals.Insert(startPtr++, left);

                toIntersect[Activation] = toIntersect[Terminate];
            }
            else
            {
                intervals.Insert(startPtr++, left);

                toIntersect[Activation] = toIntersect[Terminate];

                interval[Activation] = toIntersect[Terminate];

                intervals.Insert(startPtr++, interval);
            }
            valid = true;
        }

        return (startPtr, valid);
    }

    /// <summary>
    /// Builds per-task net data from intersected intervals: combines runtime, keeps the
    /// earliest original activation.
    /// </summary>
    public static void ComputeNet(IReadOnlyList<long[]> stretches, Dictionary<long, SortedDictionary<long, long[]>> netData)
    {
        foreach (var stretch in stretches)
        {
            var taskId = stretch[TaskId];
            var activationCount = stretch[ActivationCounter];

            var start = stretch[Activation];
            // Stretches of one job add up. For example, 0 to 10 and 400 to 405 give a runtime of
            // 15, not 405.
            var runtime = stretch[Terminate] - stretch[Activation];
            var activation = stretch[OriginalActivation];

            if (!netData.TryGetValue(taskId, out var task))
                netData[taskId] = task = new SortedDictionary<long, long[]>();

            if (task.TryGetValue(activationCount, out var existing))
            {
                existing[2] += runtime;
                // The earliest original activation among a job's stretches is kept.
                existing[3] = Math.Min(existing[3], activation);
            }
            else
            {
                // Start is the start of the first stretch seen, which is the earliest one because
                // the stretches are in time order.
                task[activationCount] = [activationCount, start, runtime, activation];
            }
        }
    }

    /// <summary>
    /// Gets per-task indices missing from a net table and fills them in as 0-runtime
    /// entries. It could happen that an activation or a response time was computed
    /// wrong or could not be computed at all because of preemption.
    /// </summary>
    public static IReadOnlyList<long> FixMissingExecutions(Dictionary<long, SortedDictionary<long, long[]>> netData)
    {
        // The taskId is the dictionary key, not column 0 of a row.
        var notFixed = new List<long>();

        foreach (var (taskId, task) in netData)
        {
            if (task.Count == 0)
                continue;

            var min = long.MaxValue;
            var max = long.MinValue;

            foreach (var counter in task.Keys)
            {
                if (counter < min)
                    min = counter;
                if (counter > max)
                    max = counter;
            }

            // For example, 10 counters allow a span of up to 10*64+1024 = 1664. The constant 1024
            // keeps tasks with few jobs from being flagged too easily.
            if (max - min > task.Count * GapBudgetFactor + 1024)
            {
                notFixed.Add(taskId);
                continue;
            }

            // The loop runs from min up to but not including max. max is always present, so every
            // hole is filled with a zero runtime and zero start, which FixGapFilledActivations
            // resolves later.
            for (var i = min; i < max; i++)
                if (!task.ContainsKey(i))
                    task[i] = [i, 0, 0, 0];
        }

        return notFixed;
    }

    /// <summary>
    /// Computes net execution from rows in nested mode, where every window of a core
    /// is an interrupt window gated by (potentially several) higher-priority windows.
    /// </summary>
    /// <remarks>
    /// Higher-priority work may nest: interrupts are only disabled during parts of
    /// an interrupt handler, so a timer tick may fire while another tick handler is
    /// still running, and that nested tick gates the lower one again.
    /// <para>
    /// Interval intersection cuts the lower window at each nested start, which
    /// equals the execution it actually got and, at the same time, destroys the
    /// outer window — its runtime no longer counts the inner stretch, so the sum
    /// under-counts. It is also inexact: a higher-priority handler can slip in
    /// between the timer capture and the scheduler, whose window then extends
    /// beyond the tick's nominal end.
    /// </para>
    /// </remarks>
    public static void IntersectNested(IReadOnlyList<long[]> rows, Dictionary<long, SortedDictionary<long, long[]>> netData)
    {
        if (rows.Count == 0 || rows[0].Length < MinimumColumns)
            throw new ArgumentException($"Each row needs at least {MinimumColumns} columns.", nameof(rows));

        // Sorting by start, with lower priority first when starts are equal, puts the outer
        // window ahead of the higher-priority work it contains.
        var sorted = rows
            .OrderBy(row => row[Activation])
            .ThenBy(row => row[Priority])
            .ToList();

        // Two rows with the same start and priority mean two windows on one core at
        // one instant, and which one preempted the other is then unknowable.
        // Stopping is better than emitting an arbitrary decision.
        for (var i = 1; i < sorted.Count; i++)
        {
            var previous = sorted[i - 1];
            var current = sorted[i];
            if (previous[Activation] == current[Activation] && previous[Priority] == current[Priority])
            {
                throw new InvalidOperationException(
                    $"Two windows on one core start at {previous[Activation]} with priority {previous[Priority]}. " +
                    "Which of them preempted the other is not decidable.");
            }
        }

        var stack = new List<NestedInterval>();

        foreach (var row in sorted)
        {
            var interval = new NestedInterval(row);

            // Every window which ended before this one started, or where it starts, is complete now.
            while (stack.Count > 0 && stack[^1].Terminate <= interval.Start)
            {
                Emit(stack[^1], netData);
                stack.RemoveAt(stack.Count - 1);
            }

            // The nearest earlier, unfinished window is the one first preempted.
            if (stack.Count > 0)
                stack[^1].Nested.Add(interval);

            stack.Add(interval);
        }

        // Remaining windows are emitted from the bottom of the stack up. Emit overwrites per
        // counter, so a repeated counter keeps the last one.
        foreach (var interval in stack)
            Emit(interval, netData);
    }

    private static void Emit(NestedInterval interval, Dictionary<long, SortedDictionary<long, long[]>> netData)
    {
        if (!netData.TryGetValue(interval.TaskIdValue, out var task))
            netData[interval.TaskIdValue] = task = new SortedDictionary<long, long[]>();

        task[interval.ActivationCounterValue] =
        [
            interval.ActivationCounterValue,
            interval.Start,
            interval.NetRuntime,
            interval.ActivationValue,
        ];
    }

    /// <summary>
    /// One window in nested mode. Its net runtime is its own window minus the
    /// windows of the higher-priority windows which start inside it.
    /// </summary>
    private sealed class NestedInterval
    {
        public NestedInterval(long[] row)
        {
            Start = row[Activation];
            Terminate = row[IntervalIntersector.Terminate];
            ActivationCounterValue = row[ActivationCounter];
            TaskIdValue = row[TaskId];
            ActivationValue = row[OriginalActivation];
        }

        public long Start { get; }
        public long Terminate { get; }
        public long ActivationCounterValue { get; }
        public long TaskIdValue { get; }
        public long ActivationValue { get; }

        /// <summary>
        /// Windows of higher-priority work nested directly inside this one.
        /// </summary>
        public List<NestedInterval> Nested { get; } = [];

        public long NetRuntime
        {
            get
            {
                // For example, a window 0 to 100 with direct children 10 to 30 and 50 to 60 nets
                // 100-20-10 = 70. A child that runs past the parent's end can push this negative.
                var runtime = Terminate - Start;
                foreach (var inner in Nested)
                    runtime -= inner.Terminate - inner.Start;
                return runtime;
            }
        }
    }
}
