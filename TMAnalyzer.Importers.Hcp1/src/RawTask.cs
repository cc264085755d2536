using TMAnalyzer.Importers.Hcp1.Config;
using TMAnalyzer.Importers.Hcp1.Mdf;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1;

/// <summary>A task that was dispatched but could not be reconstructed from the recording.</summary>
public sealed record SkippedTask(int TaskId, string Name, string Reason);

/// <summary>The outcome of reconstructing tasks from a recording.</summary>
public sealed record RawExtraction(IReadOnlyDictionary<int, RawTaskSeries> Tasks, IReadOnlyList<SkippedTask> Skipped);

/// <summary>
/// Rebuilds each task's activation/response series from the traced signals.
/// </summary>
public static class RawTaskExtractor
{
    /// <summary>
    /// Which measured tasks the recording holds, by signal name and device. A channel can be shared
    /// by tasks of several devices, so each channel maps its devices to the task and the kind of
    /// series it carries.
    /// </summary>
    public static Dictionary<string, Dictionary<string, (int TaskId, TaskChannelKind Kind)>> BuildChannelMap(MeasConfig config, Hcp1DataMode mode = Hcp1DataMode.ActivationResponse)
    {
        var map = new Dictionary<string, Dictionary<string, (int, TaskChannelKind)>>(StringComparer.Ordinal);
        void Add(string channel, int taskId, TaskChannelKind kind, string device)
        {
            // Empty channel names are skipped, so a task with no configured start time adds
            // nothing in start/terminate mode.
            if (string.IsNullOrEmpty(channel))
                return;
            if (!map.TryGetValue(channel, out var byDevice))
                map[channel] = byDevice = new Dictionary<string, (int, TaskChannelKind)>(StringComparer.Ordinal);
            // If two tasks on the same device name one channel, the later task in TasksById
            // replaces the earlier one.
            byDevice[device] = (taskId, kind);
        }
        // Only measured tasks with a positive period are looked up in the recording.
        foreach (var task in config.TasksById.Where(t => t.Measured && t.Period > 0))
        {
            Add(task.Activation, task.Id, TaskChannelKind.Activation, task.Device);
            Add(task.ActivationCounter, task.Id, TaskChannelKind.ActivationCounter, task.Device);
            Add(task.ResponseTime, task.Id, TaskChannelKind.Response, task.Device);
            // In the start/terminate mode the start time is read as well.
            if (mode == Hcp1DataMode.StartTerminate)
                Add(task.StartTime ?? "", task.Id, TaskChannelKind.Start, task.Device);
        }
        return map;
    }

    public static RawExtraction Extract(MdfReader reader, MeasConfig config, Hcp1DataMode mode = Hcp1DataMode.ActivationResponse, TimeWindow? window = null)
    {
        var map = BuildChannelMap(config, mode);
        return Assemble(reader.Select(map.Keys, window), map, config, mode);
    }

    /// <summary>
    /// Groups the series the reader returned by task, taking the stamps of the first signal of each
    /// task. Channels that arrive logged on different time streams are set aside rather than
    /// padded — only that task is skipped.
    /// </summary>
    internal static RawExtraction Assemble(IEnumerable<MdfSignal> signals,
                                           IReadOnlyDictionary<string, Dictionary<string, (int TaskId, TaskChannelKind Kind)>> map,
                                           MeasConfig config,
                                           Hcp1DataMode mode = Hcp1DataMode.ActivationResponse)
    {
        var stamps = new Dictionary<int, double[]>();
        var collected = new Dictionary<int, Dictionary<TaskChannelKind, double[]>>();
        var mismatched = new Dictionary<int, string>();
        foreach (var signal in signals)
        {
            // A signal is used only when both its name and its source path match a binding;
            // signals with no source path are ignored.
            if (!map.TryGetValue(signal.Name, out var byDevice) || signal.SourcePath is null
                || !byDevice.TryGetValue(signal.SourcePath, out var binding))
                continue;
            var (taskId, kind) = binding;

            // The first channel of a task sets its raster, and every later channel must match it
            // exactly in length and in each stamp.
            if (stamps.TryGetValue(taskId, out var known) && !SameRaster(known, signal.Timestamps))
            {
                mismatched[taskId] = "its channels were sampled on different rasters";
                // The mismatched channel is not stored, but the channels already collected stay
                // until the task is reported as skipped below.
                continue;
            }
            stamps[taskId] = signal.Timestamps;
            if (!collected.TryGetValue(taskId, out var kinds))
                collected[taskId] = kinds = new Dictionary<TaskChannelKind, double[]>();
            kinds[kind] = signal.Samples;
        }

        var tasks = new Dictionary<int, RawTaskSeries>();
        var skipped = new List<SkippedTask>();
        // Tasks are handled in ascending id order, so the skipped list comes out in a fixed order.
        foreach (var (taskId, kinds) in collected.OrderBy(kv => kv.Key))
        {
            // A task with no config entry is given the name "task <id>" in skip reasons.
            var name = config.Tasks.Values.FirstOrDefault(t => t.Id == taskId)?.Name ?? $"task {taskId}";
            if (mismatched.TryGetValue(taskId, out var reason))
            {
                skipped.Add(new SkippedTask(taskId, name, reason));
                continue;
            }
            // Each channel of the task shares these stamps, because any channel on a different
            // raster was set aside above.
            var s = stamps[taskId];
            RawTaskSeries series;
            if (mode == Hcp1DataMode.StartTerminate)
            {
                if (!kinds.TryGetValue(TaskChannelKind.Response, out var terminate)) { skipped.Add(new SkippedTask(taskId, name, "no terminate channel in the recording")); continue; }
                // Activation is optional in this mode; the start time stands in for it.
                if (!kinds.TryGetValue(TaskChannelKind.Start, out var start)) { skipped.Add(new SkippedTask(taskId, name, "no start-time channel in the recording")); continue; }
                // Without an activation channel, the start samples serve as the activation series
                // as well.
                var physicalActivation = kinds.TryGetValue(TaskChannelKind.Activation, out var act) ? act : start;
                series = KeepFinite(s, physicalActivation, start, terminate, CounterOr(kinds, s));
            }
            else
            {
                if (!kinds.TryGetValue(TaskChannelKind.Activation, out var activation)) { skipped.Add(new SkippedTask(taskId, name, "no activation channel in the recording")); continue; }
                if (!kinds.TryGetValue(TaskChannelKind.Response, out var response)) { skipped.Add(new SkippedTask(taskId, name, "no response-time channel in the recording")); continue; }
                // The activation counter channel may be absent.
                series = KeepFinite(s, activation, response, CounterOr(kinds, s));
            }
            tasks[taskId] = series;
        }
        return new RawExtraction(tasks, skipped);
    }

    /// <summary>
    /// Drops the tasks that cannot take part in the offset estimation: those whose processor has
    /// no synchronisation shift, and those whose activations never change.
    /// </summary>
    public static RawExtraction Filter(RawExtraction extraction, MeasConfig config, IReadOnlyDictionary<int, long> shiftValues)
    {
        var tasks = new Dictionary<int, RawTaskSeries>();
        var skipped = extraction.Skipped.ToList();
        foreach (var (taskId, series) in extraction.Tasks)
        {
            var task = config.Tasks.Values.FirstOrDefault(t => t.Id == taskId);
            var name = task?.Name ?? $"task {taskId}";
            // A missing config entry is reported the same way as a missing shift, with the same
            // reason.
            if (task is null || !shiftValues.ContainsKey(task.Proc))
                skipped.Add(new SkippedTask(taskId, name, "its processor has no synchronisation shift"));
            else if (!HasChangingData(series.Activation))
                skipped.Add(new SkippedTask(taskId, name, "its activations never change"));
            else
                tasks[taskId] = series;
        }
        return new RawExtraction(tasks, skipped);
    }

    /// <summary>
    /// A task whose activations do not vary carries no ordering information for the offset
    /// estimation. Zeroes do not count as a change.
    /// </summary>
    internal static bool HasChangingData(ReadOnlySpan<long> activations)
    {
        if (activations.Length == 0)
            return false;
        // A series that is all zeros except its first value, such as 0,0,0 or 5,0,0, counts as
        // unchanging; 5,0,7 counts as changing.
        var first = activations[0];
        foreach (var value in activations)
            if (value != first && value != 0)
                return true;
        return false;
    }

    /// <summary>
    /// The activation counter series of one task. Without a counter channel, every row gets a
    /// counter of -1.
    /// </summary>
    private static double[] CounterOr(IReadOnlyDictionary<TaskChannelKind, double[]> kinds, double[] stamps)
    {
        // A recorded counter channel always takes precedence over the filler of -1s.
        if (kinds.TryGetValue(TaskChannelKind.ActivationCounter, out var synthetic))
            return synthetic;
        var counter = new double[stamps.Length];
        Array.Fill(counter, -1);
        return counter;
    }

    private static bool SameRaster(double[] a, double[] b)
    {
        if (a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }

    private static RawTaskSeries KeepFinite(double[] timeStamps, double[] activation, double[] response, double[] counter)
    {
        // The series is cut to its shortest input, and rows past that are dropped without notice.
        var count = Math.Min(timeStamps.Length, Math.Min(activation.Length, Math.Min(response.Length, counter.Length)));
        var t = new List<double>(count);
        var a = new List<long>(count);
        var r = new List<long>(count);
        var c = new List<long>(count);
        for (var i = 0; i < count; i++)
        {
            // A row is kept only when every channel has a value, so one NaN drops the whole row
            // and keeps the arrays aligned.
            if (double.IsNaN(timeStamps[i]) || double.IsNaN(activation[i]) || double.IsNaN(response[i]) || double.IsNaN(counter[i]))
                continue;
            t.Add(timeStamps[i]);
            // The cast to long truncates toward zero, so 12.9 becomes 12 and -12.9 becomes -12.
            a.Add((long)activation[i]);
            r.Add((long)response[i]);
            c.Add((long)counter[i]);
        }
        return new RawTaskSeries(t.ToArray(), a.ToArray(), r.ToArray(), c.ToArray());
    }

    private static RawTaskSeries KeepFinite(double[] timeStamps, double[] activation, double[] start, double[] terminate, double[] counter)
    {
        var count = Math.Min(timeStamps.Length, Math.Min(activation.Length, Math.Min(start.Length, Math.Min(terminate.Length, counter.Length))));
        var t = new List<double>(count);
        var a = new List<long>(count);
        var s = new List<long>(count);
        var e = new List<long>(count);
        var c = new List<long>(count);
        for (var i = 0; i < count; i++)
        {
            if (double.IsNaN(timeStamps[i]) || double.IsNaN(activation[i]) || double.IsNaN(start[i]) || double.IsNaN(terminate[i]) || double.IsNaN(counter[i]))
                continue;
            t.Add(timeStamps[i]);
            a.Add((long)activation[i]);
            s.Add((long)start[i]);
            e.Add((long)terminate[i]);
            c.Add((long)counter[i]);
        }
        // In this mode the response series is empty, and the terminate samples are passed in the
        // last position.
        return new RawTaskSeries(t.ToArray(), a.ToArray(), [], c.ToArray(), s.ToArray(), e.ToArray());
    }
}
