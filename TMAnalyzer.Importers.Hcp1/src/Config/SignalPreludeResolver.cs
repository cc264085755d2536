using System;
using System.Collections.Generic;
using System.Linq;
using TMAnalyzer.Importers.Hcp1.Mdf;

namespace TMAnalyzer.Importers.Hcp1.Config;

/// <summary>
/// Re-roots task signal names from an old prelude (e.g. <c>M18_task-SimApp_…</c>)
/// onto the prelude of the MDF device the task actually runs on (e.g.
/// <c>M98_task-SimApp_…</c>). Needed when a task was moved to a different device
/// on the SCADE target but the measurement config still points at the old one,
/// which otherwise yields "missing signals" at import.
///
/// ### How the mapping is derived
///
/// A channel name ends in <c>&lt;prelude&gt;&lt;task&gt;&lt;suffix&gt;</c>. For every task and every
/// channel that ends in the task name plus a known suffix, the combination
/// <c>(measurement device, MDF device, prelude)</c> gets a vote. The combinations are
/// then taken by descending vote count, and each measurement device and each MDF
/// device is bound at most once.
/// </summary>
/// <remarks>
/// Matching is driven by the tasks rather than by signal parsing: suffix and
/// device alias strings (e.g. "tmp" vs "Tmp") differ enough that reconstructing
/// them is error prone, while re-rooting is a pure prefix swap.
/// </remarks>
public static class SignalPreludeResolver {
    /// <summary>All distinct signal suffixes of the ACT, CUR and CNT kinds.</summary>
    private static readonly string[] AllSuffixes = new[] { "ACT", "CUR", "CNT" }
        .SelectMany(MeasConfig.SuffixesFor)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>Per measurement device, the MDF device and prelude it should be re-rooted onto.</summary>
    public static IReadOnlyDictionary<string, DeviceBinding> Derive(MdfReader reader, MeasConfig config) {
        var namesByDevice = ChannelNamesByDevice(reader);

        // (measurement device, MDF device, prelude) → number of matching channels.
        var votes = new Dictionary<(string Meas, string Mdf, string Prelude), int>();

        foreach (var task in config.Tasks.Values) {
            // Tasks without a name or device cannot anchor a suffix match and would vote for every
            // channel.
            if (string.IsNullOrEmpty(task.Name) || string.IsNullOrEmpty(task.Device))
                continue;
            foreach (var (mdfDevice, names) in namesByDevice) {
                foreach (var name in names) {
                    foreach (var suffix in AllSuffixes) {
                        var taskPart = task.Name + suffix;
                        if (!name.EndsWith(taskPart, StringComparison.Ordinal))
                            continue;
                        // The prelude is whatever precedes task name plus suffix, so one channel
                        // can vote for several preludes if suffixes overlap.
                        var key = (task.Device, mdfDevice, name[..^taskPart.Length]);
                        votes[key] = votes.TryGetValue(key, out var n) ? n + 1 : 1;
                    }
                }
            }
        }

        var result = new Dictionary<string, DeviceBinding>(StringComparer.Ordinal);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        // Highest vote first; ties fall back to ordinal order of measurement device then prelude,
        // so the binding is stable between runs.
        foreach (var ((meas, mdf, prelude), _) in votes
                     .OrderByDescending(v => v.Value)
                     .ThenBy(v => v.Key.Meas, StringComparer.Ordinal)
                     .ThenBy(v => v.Key.Prelude, StringComparer.Ordinal)) {
            // Each measurement device binds once and each MDF device is claimed once, so two
            // measurement devices never re-root onto the same MDF device.
            if (result.ContainsKey(meas) || !claimed.Add(mdf))
                continue;
            result[meas] = new DeviceBinding(meas, mdf, prelude);
        }
        return result;
    }

    public static int Apply(MdfReader reader, MeasConfig config) {
        var bindings = Derive(reader, config);
        var namesByDevice = ChannelNamesByDevice(reader);

        var preludeByDevice = bindings.ToDictionary(b => b.Key, b => b.Value.Prelude, StringComparer.Ordinal);
        // A placeholder is resolved only when the resulting name exists among the channels of the
        // bound MDF device.
        var rewritten = config.ResolveSignalPlaceholders(
            preludeByDevice,
            (name, measDevice) => bindings.TryGetValue(measDevice, out var b)
                                  && namesByDevice.TryGetValue(b.MdfDevice, out var names)
                                  && names.Contains(name));

        // Re-bind task and activation devices to the MDF device they were matched to.
        foreach (var task in config.Tasks.Values)
            if (bindings.TryGetValue(task.Device, out var binding))
                task.Device = binding.MdfDevice;
        // A missing sync config is treated as no activations.
        foreach (var activation in config.SyncConfig?.Activations ?? new List<MeasActivationConfig>())
            if (bindings.TryGetValue(activation.Device, out var binding))
                activation.Device = binding.MdfDevice;

        return rewritten;
    }

    /// <summary>Signals the config names that are absent from the MDF, with the signal to use instead where one can be found.</summary>
    public static IReadOnlyList<StaleSignal> FindStaleSignals(MdfReader reader, MeasConfig config) {
        var bindings = Derive(reader, config);
        var namesByDevice = ChannelNamesByDevice(reader);
        var stale = new List<StaleSignal>();
        foreach (var task in config.TasksById) {
            // An unbound device leaves binding at default, so MdfDevice and Prelude are null and
            // no lookup or suggestion is made.
            bindings.TryGetValue(task.Device, out var binding);
            var names = binding.MdfDevice is not null && namesByDevice.TryGetValue(binding.MdfDevice, out var found) ? found : null;
            void check(string? signal, string field, string kind) {
                // Not resolve "%TASK_PRELUDE_..."
                if (string.IsNullOrEmpty(signal) || signal.StartsWith("%TASK_PRELUDE_", StringComparison.Ordinal))
                    return;
                if (names is not null && names.Contains(signal))
                    return;
                // The suggestion is the first suffix of the kind whose prelude plus task name plus
                // suffix is an existing channel, or null.
                var suggestion = names is not null && binding.Prelude is not null
                    ? MeasConfig.SuffixesFor(kind).Select(s => binding.Prelude + task.Name + s).FirstOrDefault(names.Contains)
                    : null;
                stale.Add(new StaleSignal(task.Id, task.Name, field, signal, task.Device, suggestion));
            }
            check(task.Activation, "activation", "ACT");
            check(task.ResponseTime, "response_time", "CUR");
            check(task.ActivationCounter, "activation_counter", "CNT");
        }
        return stale;
    }

    public readonly record struct StaleSignal(int TaskId, string TaskName, string Field, string Signal, string Device, string? Suggestion);

    /// <summary>Channel names per source device, deduplicated.</summary>
    private static Dictionary<string, HashSet<string>> ChannelNamesByDevice(MdfReader reader) {
        var namesByDevice = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (_, refs) in reader.ChannelsDb) {
            foreach (var r in refs) {
                // Channels without a source path are skipped, so they never take part in matching.
                if (r.SourcePath is not { } device)
                    continue;
                if (!namesByDevice.TryGetValue(device, out var names))
                    namesByDevice[device] = names = new HashSet<string>(StringComparer.Ordinal);
                names.Add(r.Name);
            }
        }
        return namesByDevice;
    }
}
