/*
 * Fills empty or unresolved fields of a parsed MeasConfig from the channel names of an MDF reader,
 * and returns a record of every value it wrote. Apply first derives per-device bindings through
 * SignalPreludeResolver.Derive and takes one snapshot of channel names. It then runs the sync,
 * FlexRay and checkpoint steps in that order; each step mutates the config and appends to the
 * shared applied list. A suffix lookup that matches no channel, or more than one, fills nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMAnalyzer.Importers.Hcp1.Mdf;

namespace TMAnalyzer.Importers.Hcp1.Config;

/// <summary>
/// Applies the purely-deterministic defaults after the resolver has bound
/// the device mappings.  Only empty or unresolved fields are filled.
/// </summary>
public static class Hcp1MeasDefaults
{
    /// <summary>
    /// One change made by Apply: a label for the config field and the value written into it.
    /// </summary>
    public readonly record struct Applied(string Field, string Value);

    private const string Uc1SyncTask = "OS_2D1_10ms_Task";
    private const string Uc2SyncTask = "OS_1D1_10ms_Task";
    private const int Uc1SyncOffsetPriority = 9;
    private const long Uc1SyncOffset = 700000;
    private const long Uc2SyncOffset = 500000;

    private const string CycleSignalSuffix = "cntrFrCycSync";
    private const string OffsetSignalSuffix = "tiFrEndExeJob1";

    public static IReadOnlyList<Applied> Apply(MdfReader reader, MeasConfig config)
    {
        var applied = new List<Applied>();
        var bindings = SignalPreludeResolver.Derive(reader, config);
        // The keys are copied once, so the FlexRay and checkpoint steps scan the same snapshot in
        // the same order.
        var names = new List<string>(reader.ChannelsDb.Keys);

        ApplySync(config, bindings, reader, applied);
        ApplyFlexRay(config, names, applied);
        ApplyCheckpoints(config, names, applied);
        return applied;
    }

    /// <summary>
    /// Handles only activations whose Signal is empty, and only for uC 0 or 1; other Uc values give
    /// no task and are skipped.
    /// </summary>
    private static void ApplySync(MeasConfig config, IReadOnlyDictionary<string, DeviceBinding> bindings,
                                  MdfReader reader, List<Applied> applied)
    {
        var sync = config.SyncConfig;
        if (sync == null) return;
        bool any = false;
        foreach (var act in sync.Activations)
        {
            if (string.IsNullOrEmpty(act.Signal))   // unresolved; resolved ones are skipped
            {
                (string? task, long offset, bool offsetMandatory) = act.Uc switch
                {
                    0 => (Uc1SyncTask, Uc1SyncOffset, true),
                    1 => (Uc2SyncTask, Uc2SyncOffset, false),
                    _ => (null, 0L, false),
                };
                // The binding is looked up by the activation's .meas device name, which is
                // replaced by the MDF path only after a match.
                if (task != null && bindings.TryGetValue(act.Device, out var binding))
                {
                    // For example, prelude "A_" with uC 0 gives "A_OS_2D1_10ms_Task.Act".
                    var signal = binding.Prelude + task + ".Act";
                    // Only where the MDF actually has the channel on this binding's device.
                    if (reader.Occurrences(signal).Any(o => o.SourcePath == binding.MdfDevice))
                    {
                        act.Signal = signal;
                        act.Device = binding.MdfDevice;   // canonical MDF path
                        // The expected sync-signal value is a constant per task role; for uC 1
                        // it is only filled when the sync task carries the expected priority.
                        var taskCfg = config.Tasks.Values.FirstOrDefault(t => t.Name == task);
                        // For uC 0 the offset is written only when a task with that name has
                        // Priority 9; if no such task exists the comparison is false and Offset
                        // keeps its old value. For uC 1 the offset is always written.
                        if (!offsetMandatory || taskCfg?.Priority == Uc1SyncOffsetPriority)
                            act.Offset = offset;
                        applied.Add(new Applied($"sync_config.activations[uC {act.Uc}].signal", signal));
                        any = true;
                    }
                }
            }
        }
        // ReferenceSlices is replaced, not merged, and only when at least one activation was
        // resolved in this call.
        if (any)
        {
            sync.ReferenceSlices = new List<List<double>> { new() { 2, 5 } };
            applied.Add(new Applied("sync_config.reference_slices", "[[2, 5]]"));
        }
    }

    /// <summary>
    /// The two FlexRay signals are filled independently, so one can resolve while the other stays
    /// empty.
    /// </summary>
    private static void ApplyFlexRay(MeasConfig config, IReadOnlyList<string> names, List<Applied> applied)
    {
        if (string.IsNullOrEmpty(config.FlexRayCycleSignal))
        {
            var hit = EndingIn(names, CycleSignalSuffix);
            if (hit != null) { config.FlexRayCycleSignal = hit;   applied.Add(new Applied("flexray_cycle_signal", hit)); }
        }
        if (string.IsNullOrEmpty(config.FlexRayOffsetSignal))
        {
            var hit = EndingIn(names, OffsetSignalSuffix);
            if (hit != null) { config.FlexRayOffsetSignal = hit;  applied.Add(new Applied("flexray_offset_signal", hit)); }
        }
    }

    private static void ApplyCheckpoints(MeasConfig config, IReadOnlyList<string> names, List<Applied> applied)
    {
        // A checkpoint whose name already equals a channel exactly is left as it is.
        var exact = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (var cp in config.CheckPoints)
        {
            if (string.IsNullOrEmpty(cp.Name) || exact.Contains(cp.Name)) continue;
            // The leading dot restricts matches to a whole last segment: "X" matches "A.X" but not
            // "A.BX".
            var suffix = "." + cp.Name;
            var hit = EndingIn(names, suffix);
            if (hit != null) { applied.Add(new Applied($"checkpoint {cp.Id}", hit)); cp.Name = hit; }
        }
    }

    /// <summary>
    /// Linear scan returning the single name that ends in the suffix; it returns null on no match
    /// and as soon as a second match is found.
    /// </summary>
    private static string? EndingIn(IReadOnlyList<string> names, string suffix)
    {
        string? found = null;
        foreach (var n in names)
            if (n.EndsWith(suffix, StringComparison.Ordinal))
            {
                if (found != null) return null;   // ambiguous → no match
                found = n;
            }
        return found;
    }
}
