using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Describes a task skipped during task set preparation, together with the reason why.
/// </summary>
/// <param name="TaskId">The HCP task number.</param>
/// <param name="Name">The task name, as declared in the application configuration file.</param>
/// <param name="Uc">The processor (uC) the task is mapped to.</param>
/// <param name="Reason">The reason why the task was discarded.</param>
public sealed record DiscardedTask(int TaskId, string Name, int Uc, string Reason);

/// <summary>
/// The result of preparing a whole task set.
/// </summary>
/// <param name="Tasks">The successfully prepared tasks, by HCP task number.</param>
/// <param name="Discarded">The tasks that were skipped, in task number order.</param>
public sealed record TaskSetPreparation(
    IReadOnlyDictionary<int, PreparedTask> Tasks,
    IReadOnlyList<DiscardedTask> Discarded);

/// <summary>
/// Prepares the full HCP1 task set: every raw series is first cropped to a common start,
/// and only then run through <see cref="TaskPreparer" /> to reconstruct the activation times.
/// </summary>
public static class TaskSetPreparer
{
    /// <summary>
    /// Crops all tasks to a common observation window based on the start of the first execution.
    /// </summary>
    /// <remarks>
    /// The common start is the latest of all tasks' first recorded samples. Every series is
    /// cropped so that it begins at its first sample at or after that common start.
    /// The input series are never modified.
    /// </remarks>
    /// <param name="tasks">The raw series, by task number.</param>
    /// <returns>The cropped series, by task number.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when a task has no sample at or after the common start time.
    /// </exception>
    public static Dictionary<int, RawTaskSeries> CropFirstExecutions(
        IReadOnlyDictionary<int, RawTaskSeries> tasks)
    {
        // Starting at zero means the common start is never negative, and tasks with no samples do
        // not pull it back; an empty series makes FindIndex return -1 below, so any task without
        // samples throws.
        double commonStart = 0;
        foreach (RawTaskSeries series in tasks.Values)
        {
            if (series.TimeStamps.Length > 0)
            {
                // Only the first sample counts, so the common start is the latest first sample;
                // e.g. first samples 1.0, 2.5 and 2.0 give a common start of 2.5.
                commonStart = Math.Max(commonStart, series.TimeStamps[0]);
            }
        }

        var cropped = new Dictionary<int, RawTaskSeries>(tasks.Count);
        foreach ((int taskId, RawTaskSeries series) in tasks)
        {
            // The first index at or after the common start; for series starting at 1.0, 2.0, 3.0
            // and a common start of 2.5, this is 2.
            int offset = Array.FindIndex(series.TimeStamps, t => t >= commonStart);
            if (offset < 0)
            {
                throw new InvalidOperationException(
                    $"Task {taskId} has no sample at or after the common start {commonStart}; " +
                    $"it stopped recording before another task began.");
            }

            // An offset of zero reuses the input series, so the result can share arrays with the
            // caller's dictionary; every other case slices copies.
            cropped[taskId] = offset == 0
                ? series
                : new RawTaskSeries(
                    series.TimeStamps[offset..],
                    series.Activation[offset..],
                    Drop(series.Response, offset)!,
                    series.ActivationCounter[offset..],
                    Drop(series.Start, offset),
                    Drop(series.Terminate, offset));
        }

        return cropped;
    }

    /// <summary>
    /// Crops an optional raw-series array the same way as the mandatory ones, preserving null.
    /// </summary>
    private static long[]? Drop(long[]? values, int offset)
        => values is { Length: > 0 } ? values[offset..] : values;

    /// <summary>
    /// Crops all tasks (see <see cref="CropFirstExecutions" />, <paramref name="tasks" /> keeps the
    /// start/terminate series of the '.out' format) and then reconstructs each task's activation
    /// times (see <see cref="TaskPreparer.PrepareWithStartAndTerminate" />).
    /// </summary>
    /// <param name="tasks">The raw series, by task number.</param>
    /// <param name="configs">The task configurations (from the application configuration file), by task number.</param>
    /// <param name="shiftValues">The shift value of each processor, in clock ticks, by processor number.</param>
    /// <param name="frequency">The time-stamp counter frequency in Hz, as given by the MDF-4 file.</param>
    /// <returns>The prepared and discarded tasks.</returns>
    /// <exception cref="System.Collections.Generic.KeyNotFoundException">
    /// Thrown when a task has no configuration, or its processor has no shift value.
    /// </exception>
    public static TaskSetPreparation PrepareWithStartAndTerminate(
        IReadOnlyDictionary<int, RawTaskSeries> tasks,
        IReadOnlyDictionary<int, TaskPreparationConfig> configs,
        IReadOnlyDictionary<int, long> shiftValues,
        long frequency)
    {
        // Cropping runs before any configuration lookup, so a task that stops recording early
        // throws before a missing configuration is reported.
        Dictionary<int, RawTaskSeries> cropped = CropFirstExecutions(tasks);

        var prepared = new Dictionary<int, PreparedTask>(cropped.Count);
        var discarded = new List<DiscardedTask>();

        // Iterated in task number order, not dictionary order, so the results are reproducible.
        foreach (int taskId in cropped.Keys.OrderBy(id => id))
        {
            RawTaskSeries series = cropped[taskId];

            if (!configs.TryGetValue(taskId, out TaskPreparationConfig? config))
            {
                throw new KeyNotFoundException($"No configuration for task {taskId}.");
            }

            if (!shiftValues.TryGetValue(config.Uc, out long shift))
            {
                throw new KeyNotFoundException($"No shift value for processor {config.Uc}.");
            }

            // Checked only after the configuration and shift lookups, so those errors take
            // precedence for the same task.
            if (series.Start is null || series.Terminate is null)
            {
                // A caller mixing native-.mdf (null) and .out (provided) series would otherwise
                // surface as a NullReferenceException far from the cause.
                throw new InvalidOperationException(
                    $"Task {taskId} has no start/terminate series; it was read in the other mode.");
            }

            PreparedTask task = TaskPreparer.PrepareWithStartAndTerminate(
                series.TimeStamps,
                series.Activation,
                series.Start,
                series.Terminate,
                series.ActivationCounter,
                config.PseudoPeriodic,
                config.PeriodMs,
                shift,
                frequency,
                config.Threshold);

            // Strictly periodic tasks are expected to have no activation gap left after
            // reconstruction, so any task that still has one is discarded. Pseudo-periodic
            // tasks are exempt: their period intentionally varies from one activation to the
            // next, so a gap between two activations is not an error for them.
            if (!config.PseudoPeriodic && task.Periods.Any(p => p > config.Threshold))
            {
                // A discarded task is left out of the prepared dictionary entirely, not stored
                // alongside its reason.
                discarded.Add(new DiscardedTask(
                    taskId,
                    config.Name,
                    config.Uc,
                    $"activation gaps above {config.Threshold} periods remain after reconstruction"));
                // Skips storing the task; the prepared and discarded sets never share a task
                // number.
                continue;
            }

            prepared[taskId] = task;
        }

        return new TaskSetPreparation(prepared, discarded);
    }

    /// <summary>
    /// Crops all tasks (see <see cref="CropFirstExecutions" />, <paramref name="tasks" /> uses the
    /// native-.mdf format with responses, no start/terminate series) and then reconstructs each
    /// task's activation times (see <see cref="TaskPreparer.PrepareWithActivationAndResponse" />).
    /// </summary>
    /// <param name="tasks">The raw series, by task number.</param>
    /// <param name="configs">The task configurations (from the application configuration file), by task number.</param>
    /// <param name="shiftValues">The shift value of each processor, in clock ticks, by processor number.</param>
    /// <param name="frequency">The time-stamp counter frequency in Hz, as given by the MDF-4 file.</param>
    /// <returns>The prepared and discarded tasks.</returns>
    /// <exception cref="System.Collections.Generic.KeyNotFoundException">
    /// Thrown when a task has no configuration, or its processor has no shift value.
    /// </exception>
    public static TaskSetPreparation PrepareWithActivationAndResponse(
        IReadOnlyDictionary<int, RawTaskSeries> tasks,
        IReadOnlyDictionary<int, TaskPreparationConfig> configs,
        IReadOnlyDictionary<int, long> shiftValues,
        long frequency)
    {
        // The same cropping as the start/terminate mode, so both modes see identical windows for
        // the same input.
        Dictionary<int, RawTaskSeries> cropped = CropFirstExecutions(tasks);

        var prepared = new Dictionary<int, PreparedTask>(cropped.Count);
        var discarded = new List<DiscardedTask>();

        // Iterated in task number order, not dictionary order, so the results are reproducible.
        foreach (int taskId in cropped.Keys.OrderBy(id => id))
        {
            RawTaskSeries series = cropped[taskId];

            if (!configs.TryGetValue(taskId, out TaskPreparationConfig? config))
            {
                throw new KeyNotFoundException($"No configuration for task {taskId}.");
            }

            if (!shiftValues.TryGetValue(config.Uc, out long shift))
            {
                throw new KeyNotFoundException($"No shift value for processor {config.Uc}.");
            }

            // Response is not checked for null here, unlike Start and Terminate in the other mode.
            PreparedTask task = TaskPreparer.PrepareWithActivationAndResponse(
                series.TimeStamps,
                series.Activation,
                series.Response!,
                series.ActivationCounter,
                config.PseudoPeriodic,
                config.PeriodMs,
                shift,
                frequency,
                config.Threshold);

            // Strictly periodic tasks are expected to have no activation gap left after
            // reconstruction, so any task that still has one is discarded. Pseudo-periodic
            // tasks are exempt: their period intentionally varies from one activation to the
            // next, so a gap between two activations is not an error for them.
            if (!config.PseudoPeriodic && task.Periods.Any(p => p > config.Threshold))
            {
                discarded.Add(new DiscardedTask(
                    taskId,
                    config.Name,
                    config.Uc,
                    $"activation gaps above {config.Threshold} periods remain after reconstruction"));
                continue;
            }

            prepared[taskId] = task;
        }

        return new TaskSetPreparation(prepared, discarded);
    }
}
