/*
 * JSON model of a .meas configuration, read with Newtonsoft.Json through the JsonProperty key
 * names, plus in-place resolution of placeholder signal names in tasks. Load reads a file and
 * hands the text to Parse, which throws InvalidDataException when deserialization yields null.
 * ResolveSignalPlaceholders takes a prelude per device and a caller-supplied channel check. For
 * each task field it tries the candidates from SuffixesFor in order and keeps the first that
 * exists. Fields that cannot be resolved keep their placeholder text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace TMAnalyzer.Importers.Hcp1.Config;

/// <summary>
/// HCP1 .meas configuration model.  Tasks arrive keyed by id
/// ("1", "2", …) and are ordered numerically by their id.
/// </summary>
public sealed class MeasConfig
{
    [JsonProperty("input")] public string Input { get; set; } = "";
    [JsonProperty("output")] public string Output { get; set; } = "";
    /// <summary>
    /// The JSON key is spelled "frequence"; changing it would stop existing files from filling this
    /// property.
    /// </summary>
    [JsonProperty("frequence")] public long Frequency { get; set; }
    [JsonProperty("default_pdu_offset")] public long DefaultPduOffset { get; set; }
    [JsonProperty("log_level")] public string LogLevel { get; set; } = "";
    [JsonProperty("flexray_offset_signal")] public string FlexRayOffsetSignal { get; set; } = "";
    [JsonProperty("flexray_cycle_signal")] public string FlexRayCycleSignal { get; set; } = "";
    [JsonProperty("hyperperiod_length")] public double HyperperiodLength { get; set; }
    [JsonProperty("sync")] public int Sync { get; set; }
    [JsonProperty("threshold")] public double Threshold { get; set; }
    [JsonProperty("pdu_reference")] public int PduReference { get; set; }
    /// <summary>
    /// Dictionary keys are the id strings from JSON; ordering uses the Id property of each task,
    /// not these keys.
    /// </summary>
    [JsonProperty("tasks")] public Dictionary<string, MeasTaskConfig> Tasks { get; set; } = new();
    [JsonProperty("checkpoints")] public List<MeasCheckPointConfig> CheckPoints { get; set; } = new();
    /// <summary>
    /// Null when the JSON has no sync_config, in which case the sync defaults step returns at once.
    /// </summary>
    [JsonProperty("sync_config")] public MeasSyncConfig? SyncConfig { get; set; }
    [JsonProperty("schedule_displacement_config")]
    public MeasScheduleDisplacementConfig? ScheduleDisplacementConfig { get; set; }

    public static MeasConfig Load(string path) =>
        Parse(File.ReadAllText(path));

    /// <summary>
    /// DeserializeObject gives null for input such as the JSON literal null, which is turned into
    /// an exception here.
    /// </summary>
    public static MeasConfig Parse(string json) =>
        JsonConvert.DeserializeObject<MeasConfig>(json)
        ?? throw new InvalidDataException("Not a valid .meas configuration.");

    /// <summary>
    /// Ordering uses the integer Id, so 2 comes before 10, and it is evaluated again on each
    /// enumeration.
    /// </summary>
    public IEnumerable<MeasTaskConfig> TasksById =>
        Tasks.Values.OrderBy(t => t.Id);

    /// <summary>
    /// Expands %TASK_PRELUDE_&lt;device&gt;% placeholders in the task
    /// signal fields using the given per-device prelude; counter fields
    /// try .VirtualCnt_Inc with .Cnt as fallback.
    /// </summary>
    public int ResolveSignalPlaceholders(IReadOnlyDictionary<string, string> preludeByDevice,
                                         Func<string, string, bool> channelExists)
    {
        // Counts the individual fields replaced, so one task can add up to three.
        int resolved = 0;
        foreach (var task in Tasks.Values)
        {
            // Tasks whose device has no prelude in the map are left untouched.
            if (!preludeByDevice.TryGetValue(task.Device, out var prelude)) continue;
            task.Activation = Resolve(task.Activation, task, prelude, channelExists, ref resolved);
            task.ResponseTime = Resolve(task.ResponseTime, task, prelude, channelExists, ref resolved);
            task.ActivationCounter = Resolve(task.ActivationCounter, task, prelude, channelExists, ref resolved);
        }
        return resolved;
    }

    /// <summary>
    /// Order matters: for CNT, .VirtualCnt_Inc is tried before .Cnt. An unknown kind becomes its
    /// own suffix, so "RT" gives ".RT".
    /// </summary>
    public static IReadOnlyList<string> SuffixesFor(string kind) => kind switch
    {
        "ACT" => new[] { ".Act" },
        "CUR" => new[] { ".Cur" },
        "CNT" => new[] { ".VirtualCnt_Inc", ".Cnt" },
        _ => new[] { "." + kind },
    };

    private static string Resolve(string value, MeasTaskConfig task, string prelude,
                                  Func<string, string, bool> channelExists, ref int resolved)
    {
        // Anything that is not a well-formed placeholder, including an empty value, is returned
        // unchanged.
        var (placeholderLetter, kind) = ParsePlaceholder(value);
        if (kind == null || placeholderLetter == null) return value;
        // The channel check is asked with the task's device, and the first candidate it accepts
        // wins.
        foreach (var suffix in SuffixesFor(kind))
        {
            var candidate = prelude + placeholderLetter + suffix;
            if (channelExists(candidate, task.Device)) { resolved++; return candidate; }
        }
        return value;   // stays a placeholder
    }

    /// <summary>
    /// "%TASK_PRELUDE_A%Foo%ACT%" splits into five parts and yields letter "Foo" and kind "ACT".
    /// Resolve then builds prelude + "Foo" + ".Act". The device named inside the placeholder is not
    /// read; the prelude comes from the task's Device.
    /// </summary>
    internal static (string? letter, string? kind) ParsePlaceholder(string? value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith("%TASK_PRELUDE_", StringComparison.Ordinal))
            return (null, null);
        var parts = value.Split('%');
        // Exactly four percent signs are required, with a non-empty name and kind;
        // "%TASK_PRELUDE_A%Foo%%" fails because the kind is empty.
        if (parts.Length != 5 || parts[2].Length == 0 || parts[3].Length == 0) return (null, null);
        return (parts[2], parts[3]);   // ["", "TASK_PRELUDE_<device>", "<Name>", "<KIND>", ""]
    }
}

/// <summary>
/// One task entry. Activation, ResponseTime and ActivationCounter may hold placeholders that
/// MeasConfig rewrites in place, and Device selects the prelude used for them.
/// </summary>
public sealed class MeasTaskConfig
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("period")] public double Period { get; set; }
    [JsonProperty("core")] public int Core { get; set; }
    [JsonProperty("proc")] public int Proc { get; set; }
    [JsonProperty("flex_ray")] public bool FlexRay { get; set; }
    [JsonProperty("prio")] public int Priority { get; set; }
    [JsonProperty("measured")] public bool Measured { get; set; }
    [JsonProperty("pseudo_periodic")] public bool PseudoPeriodic { get; set; }
    [JsonProperty("cooperative")] public bool Cooperative { get; set; }
    [JsonProperty("threshold")] public double? Threshold { get; set; }
    [JsonProperty("parents")] public List<List<long>> Parents { get; set; } = new();
    [JsonProperty("activation")] public string Activation { get; set; } = "";
    [JsonProperty("response_time")] public string ResponseTime { get; set; } = "";
    [JsonProperty("activation_counter")] public string ActivationCounter { get; set; } = "";
    [JsonProperty("start_time")] public string? StartTime { get; set; }
    [JsonProperty("device")] public string Device { get; set; } = "";
}

/// <summary>
/// Name may be replaced by the full channel name that ends in "." plus this name.
/// </summary>
public sealed class MeasCheckPointConfig
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
}

/// <summary>
/// An empty Signal marks the activation as unresolved. When a signal is filled in, Device is
/// overwritten with the MDF path.
/// </summary>
public sealed class MeasActivationConfig
{
    [JsonProperty("uC")] public int Uc { get; set; }
    [JsonProperty("signal")] public string Signal { get; set; } = "";
    [JsonProperty("offset")] public long Offset { get; set; }
    [JsonProperty("device")] public string Device { get; set; } = "";
}

public sealed class MeasSyncConfig
{
    [JsonProperty("reference")] public int Reference { get; set; }
    [JsonProperty("method")] public string Method { get; set; } = "";
    /// <summary>
    /// Replaced as a whole by the sync defaults when any activation is resolved.
    /// </summary>
    [JsonProperty("reference_slices")] public List<List<double>> ReferenceSlices { get; set; } = new();
    [JsonProperty("activations")] public List<MeasActivationConfig> Activations { get; set; } = new();
    [JsonProperty("point_type")] public string PointType { get; set; } = "";
}

public sealed class MeasScheduleDisplacementConfig
{
    [JsonProperty("event")] public string? Event { get; set; }
    [JsonProperty("method")] public string Method { get; set; } = "";
    [JsonProperty("distance")] public double? Distance { get; set; }
    [JsonProperty("action")] public string Action { get; set; } = "";
    [JsonProperty("threshold")] public double? Threshold { get; set; }
}
