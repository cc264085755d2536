using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp1.Analysis;
/// <summary>Edge and jitter validators over hyperperiods.</summary>
public static class HyperperiodEdgeValidator {
    private const int Start = 1;
    private const int Activation = 3;

    /// Each hyperperiod must not see a task that's still
    /// running further than <paramref name="allowedDistance"/> ticks past
    /// the hyperperiod's end.
    public static IReadOnlyList<EdgeViolation> ByDistance(
        IReadOnlyList<Hyperperiod> hyperperiods,
        long hyperperiodLengthTicks,
        long allowedDistance,
        bool onStart = false) {
        // Slot 1 holds the start time and slot 3 the activation time of an instance.
        var slot = onStart ? Start : Activation;
        var result = new List<EdgeViolation>();
        for (var i = 0; i < hyperperiods.Count; i++) {
            foreach (var (taskId, instances) in hyperperiods[i].Tasks.OrderBy(kv => kv.Key)) {
                if (instances.Length == 0)
                    continue;
                var lastInstance = instances[^1];
                // Instance times are taken as relative to the hyperperiod start, so subtracting
                // the length gives the overshoot; with length 1000 and slot value 1030, distance
                // is 30.
                var distance = lastInstance[slot] - hyperperiodLengthTicks;
                if (distance > allowedDistance)
                    result.Add(new EdgeViolation(i, taskId,
                        $"task {taskId} still running {distance} ticks after the end of hyperperiod {i}"));
            }
        }
        return result;
    }

    /// IQR-based jitter outlier detection on the per-task activation distances
    /// normalized by the task's reported period.
    ///
    /// Pseudo-periodic tasks (sporadic, asynchronous, idle-time) jitter by
    /// design, so callers pass <paramref name="pseudoPeriodic"/> and those are
    /// skipped.
    ///
    /// The first instance of a hyperperiod is measured against the last
    /// activation of the previous hyperperiod, shifted by
    /// <paramref name="ticksPerHyperperiod"/> and the hyperperiod's difference.
    public static IReadOnlyList<EdgeViolation> ByJitter(
        IReadOnlyList<Hyperperiod> hyperperiods,
        IReadOnlyDictionary<int, double> periodTicksByTask,
        IReadOnlySet<int> pseudoPeriodic,
        long ticksPerHyperperiod,
        double threshold) {
        // Per task across hyperperiods, so the last instance of one hyperperiod can
        // pair with the first of the next.
        var values = new Dictionary<int, List<double>>();
        var previousActivations = new Dictionary<int, long>();
        foreach (var hyperperiod in hyperperiods)
            foreach (var (taskId, instances) in hyperperiod.Tasks.OrderBy(kv => kv.Key)) {
                if (pseudoPeriodic.Contains(taskId)
                    || instances.Length == 0
                    || !periodTicksByTask.TryGetValue(taskId, out var period)
                    || period <= 0)
                    continue;
                if (!values.TryGetValue(taskId, out var series))
                    values[taskId] = series = new List<double>();
                var previous = previousActivations.TryGetValue(taskId, out var previousActivation)
                    ? previousActivation - ticksPerHyperperiod - hyperperiod.DiffHyperperiod
                    : instances[0][Activation];
                for (var i = 0; i < instances.Length; i++) {
                    var instance = instances[i];
                    // Dividing by the period makes a perfectly periodic task yield 1.0 for every
                    // distance.
                    var value = (instance[Activation]
                        - (i == 0 ? previous : instances[i - 1][Activation])) / period;
                    // That zero from the very first instance of a task is left out so it does not
                    // pull the quartiles.
                    if (i != 0 || previousActivations.ContainsKey(taskId) || series.Count != 0)
                        series.Add(value);
                }
                // Recorded only when the task had instances, so an empty hyperperiod carries the
                // older activation forward unchanged.
                previousActivations[taskId] = instances[^1][Activation];
            }

        var result = new List<EdgeViolation>();
        foreach (var (taskId, series) in values.OrderBy(kv => kv.Key)) {
            if (series.Count == 0)
                continue;
            var q1 = Quantile(series, 0.25);
            var q3 = Quantile(series, 0.75);
            var iqr = q3 - q1;
            // Tukey fences: with q1 0.9, q3 1.1 and threshold 1.5, values outside 0.6 to 1.4 are
            // flagged.
            var lowest = q1 - iqr * threshold;
            var highest = q3 + iqr * threshold;
            if (series.Any(v => v < lowest || v > highest))
                result.Add(new EdgeViolation(-1, taskId,
                    $"task {taskId} has a high activation jitter"));
        }
        return result;
    }

    internal static double Quantile(IReadOnlyList<double> values, double q) {
        var sorted = values.OrderBy(v => v).ToArray();
        // A single value is every quantile, so the IQR is zero and only different values can be
        // flagged.
        if (sorted.Length == 1) 
            return sorted[0];
        // Linear interpolation between closest ranks; for four values and q 0.25, rank is 0.75,
        // giving a quarter of the way from the first to the second value.
        var rank = q * (sorted.Length - 1);
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        return lower == upper
            ? sorted[lower]
            : sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }
}
