/*
 * Turns an HCP1 MDF recording and its .meas configuration into hyperperiod binary files,
 * collecting every problem it finds as a warning. Import locates both files, binds the
 * configuration's signal names and blank fields to the recording, and aligns the processors once
 * for the whole recording. It then decides which stretches to analyse and runs each stretch
 * through ImportSlice: extraction, preparation, interruption computation, splitting into
 * hyperperiods and the edge check. All hyperperiods are written together at the end. One warnings
 * list is shared by every step, and progress runs from 0 to 100, with the stretches sharing the
 * band from 30 to 90.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TMAnalyzer.Core;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp1.Analysis;
using TMAnalyzer.Importers.Hcp1.Config;
using TMAnalyzer.Importers.Hcp1.Mdf;
using TMAnalyzer.Importers.Hcp1.Preparation;
using TMAnalyzer.Model.Measurements;

namespace TMAnalyzer.Importers.Hcp1;

/// <summary>
/// The importer for measurements recorded on the HCP1 platform: one or more ASAM MDF 4 files
/// with the signals, and a configuration *.meas that says which signal carries what.
///
/// Reading, cleaning, aligning the processors, computing the network runtime and the
/// interruptions and splitting into hyperperiods are done by the classes of this assembly;
/// the hyperperiods are written as binary files for the rest of TMAnalyzer.
/// </summary>
public sealed class Hcp1Importer : IMeasurementImporter
{
    /// <summary>The option key under which the <c>*.meas</c> configuration can be passed explicitly.</summary>
    public const string ConfigurationOption = "meas";

    /// <summary>The option key for the data mode (<c>ar</c> or <c>st</c>).</summary>
    public const string ModeOption = "mode";

    /// <summary>
    /// The option key for the stretches to analyse when the recording has holes, written as a
    /// semicolon-separated list of ranges (see <see cref="MeasSlice"/>).
    /// </summary>
    public const string SlicesOption = "slices";

    /// <summary>The option key asking to find the stretches by itself (<c>true</c> or <c>false</c>).</summary>
    public const string AutoSliceOption = "autoslice";

    public string Name => "HCP1 measurement (MDF)";

    /// <summary>
    /// The set ignores case, so ".MF4" and ".mf4" are both accepted by FindRecording.
    /// </summary>
    public IReadOnlyCollection<string> SupportedExtensions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mf4", ".mdf" };

    /// <summary>
    /// Uses the same two lookups that open Import, so a request accepted here passes Import's first
    /// two checks as long as the files are still there.
    /// </summary>
    public bool CanImport(ImportRequest request)
    {
        return FindRecording(request) != null && FindConfiguration(request) != null;
    }

    /// <summary>
    /// Returns the written files and the accumulated warnings. It throws for a missing recording or
    /// configuration, an unknown mode, a reference processor without a sync signal, a configuration
    /// that asks to abort on edge violations, or when no stretch yields a hyperperiod. Cancellation
    /// is checked between the stages.
    /// </summary>
    public ImportResult Import(ImportRequest request,
                               IProgress<ImportProgressInfo> progress,
                               CancellationToken cancellationToken)
    {
        // Only the first supported and existing input file is taken as the recording.
        string recordingPath = FindRecording(request)
            ?? throw new FileNotFoundException("No MDF recording among the input files.");
        string configurationPath = FindConfiguration(request)
            ?? throw new FileNotFoundException(
                "No .meas configuration given; pass it as the \"meas\" option or place it beside the recording.");
        // A missing or blank mode option means activation/response data.
        Hcp1DataMode mode = ParseMode(request);
        var warnings = new List<string>();

        Report(progress, 0, "reading the recording");
        using MdfReader reader = MdfReader.Open(recordingPath);
        // The reader stays open until Import returns, because every later stage, including the
        // per-stretch reads, goes back to it.
        cancellationToken.ThrowIfCancellationRequested();

        MeasConfig config = MeasConfig.Load(configurationPath);
        Report(progress, 5, "binding signal names to the recording");
        // A configuration's names may carry placeholders; the recording tells which names are really there.
        int resolvedSignals = SignalPreludeResolver.Apply(reader, config);
        foreach (SignalPreludeResolver.StaleSignal stale in SignalPreludeResolver.FindStaleSignals(reader, config))
            warnings.Add($"task {stale.TaskId} ({stale.TaskName}): {stale.Field} names {stale.Signal}, " +
                "which is not in the recording" + (stale.Suggestion == null ? "" : $" - {stale.Suggestion} is"));
        // The list is still empty before the stale-signal loop, so at this point Count > 0 means
        // at least one stale signal was found. Nothing resolved plus stale names is the case
        // reported here.
        if (resolvedSignals == 0 && warnings.Count > 0)
            warnings.Add("no signal placeholder could be resolved; the configuration may be for another build");
        // Runs before the shift values and slices are computed, since both read signal names and
        // fields from config.
        foreach (var defaulted in Hcp1MeasDefaults.Apply(reader, config))
            warnings.Add($"{defaulted.Field} was blank and is taken from the recording: {defaulted.Value}");
        cancellationToken.ThrowIfCancellationRequested();

        // The network runtime/interruption computation needs the shift values of the processors
        // (how far their clocks differ from the reference processor).
        Report(progress, 15, "aligning the processors");
        // Computed once from the whole recording and shared by every stretch below.
        Dictionary<int, long> shiftValues = ComputeShiftValues(reader, config, mode, warnings);

        Report(progress, 25, "choosing the stretches to analyse");
        // Several stretches are reported here; the per-stretch messages further down are prefixed
        // with the stretch's label.
        IReadOnlyList<MeasSlice> slices = ResolveSlices(request, reader, config, mode, warnings);
        if (slices.Count > 1)
            warnings.Add($"the recording is not continuous; it was cut into {slices.Count} stretches: " +
                         string.Join(", ", slices));

        // The hyperperiods of all the stretches are numbered as one sequence (data_0, data_1, ...).
        var hyperperiods = new List<Hyperperiod>();
        for (int index = 0; index < slices.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MeasSlice slice = slices[index];
            // A single stretch gets no prefix, so its messages read as they would for an uncut
            // recording.
            string label = slices.Count == 1 ? "" : $"{slice}: ";
            // The stretches split the 30 to 90 progress band evenly. With 3 stretches, index 0
            // runs 30 to 50, index 1 runs 50 to 70 and index 2 runs 70 to 90.
            double from = 30 + 60.0 * index / slices.Count;
            double to = 30 + 60.0 * (index + 1) / slices.Count;

            List<Hyperperiod> found = ImportSlice(reader, config, mode, slice, shiftValues, label,
                                                  warnings, progress, from, to, cancellationToken);
            // ImportSlice has usually warned already about why it found nothing. This adds the
            // per-stretch summary.
            if (found.Count == 0)
                warnings.Add($"{label}no complete hyperperiod could be formed");
            else
            {
                // The numbers continue across stretches. A first stretch with 4 hyperperiods gives
                // data_0 to data_3, and a second with 2 then gives data_4 to data_5.
                warnings.Add($"{label}{found.Count} hyperperiod(s), written as data_{hyperperiods.Count} " +
                             $"to data_{hyperperiods.Count + found.Count - 1}");
                hyperperiods.AddRange(found);
            }
        }
        // Raised only when every stretch came back empty. Partial results from some stretches are
        // still written.
        if (hyperperiods.Count == 0)
            throw new InvalidOperationException("No complete hyperperiod could be formed; the recording may be too short.");

        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 95, "writing binary files");
        // Output always goes to the "out" folder under the request's working directory.
        string outputDirectory = Path.Combine(request.WorkingDirectory, "out");
        IReadOnlyList<string> binFiles = HyperperiodBinaryWriter.WriteAll(hyperperiods, outputDirectory);
        Report(progress, 100, $"{binFiles.Count} hyperperiods written");

        // The warnings list is handed over as the result's warnings, including the per-stretch
        // summaries.
        return new ImportResult
        {
            BinFiles = binFiles,
            ReaderType = BinReaderType.MechatronicsNet15,
            Warnings = warnings
        };
    }

    /// <summary>Processes one stretch of the recording and returns the hyperperiods found in it.</summary>
    private static List<Hyperperiod> ImportSlice(MdfReader reader, MeasConfig config, Hcp1DataMode mode,
        MeasSlice slice, IReadOnlyDictionary<int, long> shiftValues, string label, List<string> warnings,
        IProgress<ImportProgressInfo> progress, double from, double to, CancellationToken cancellationToken)
    {
        // A whole-recording slice passes a null window. Any other slice passes its window, so the
        // extraction and the bus reads below see only that stretch.
        TimeWindow? window = slice.IsWholeRecording ? null : slice.Window;
        // The four progress points sit at 0, 35, 60 and 80 percent of the stretch's band. For a
        // band of 30 to 90 they are 30, 51, 66 and 78.
        double span = to - from;

        Report(progress, from, label + "extracting task data");
        // Extraction reads raw task data. Filter then uses the shift values, so the processors
        // must already be aligned.
        RawExtraction extraction = RawTaskExtractor.Extract(reader, config, mode, window);
        extraction = RawTaskExtractor.Filter(extraction, config, shiftValues);
        foreach (SkippedTask skipped in extraction.Skipped)
            warnings.Add($"{label}task {skipped.TaskId} ({skipped.Name}) skipped: {skipped.Reason}");
        // An empty list makes Import add its own "no complete hyperperiod" message for this
        // stretch as well.
        if (extraction.Tasks.Count == 0)
        {
            warnings.Add(label + "no task in the configuration has usable data here");
            return new List<Hyperperiod>();
        }
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, from + span * 0.35, label + "preparing task series");
        // A task's own threshold takes precedence. Tasks without one use the configuration-wide
        // threshold.
        Dictionary<int, TaskPreparationConfig> preparationConfigs =
            extraction.Tasks.Keys.ToDictionary(id => id, id =>
            {
                MeasTaskConfig task = TaskById(config, id);
                return new TaskPreparationConfig(task.Name, task.PseudoPeriodic, task.Period,
                                                 task.Proc, task.Threshold ?? config.Threshold);
            });
        // The mode chooses which pair of signals the preparer works from. Both variants get the
        // same shift values and frequency.
        TaskSetPreparation prepared = mode == Hcp1DataMode.StartTerminate
            ? TaskSetPreparer.PrepareWithStartAndTerminate(extraction.Tasks, preparationConfigs, shiftValues, config.Frequency)
            : TaskSetPreparer.PrepareWithActivationAndResponse(extraction.Tasks, preparationConfigs, shiftValues, config.Frequency);
        foreach (DiscardedTask discarded in prepared.Discarded)
            warnings.Add($"{label}task {discarded.TaskId} ({discarded.Name}) discarded: {discarded.Reason}");
        if (prepared.Tasks.Count == 0)
        {
            warnings.Add(label + "every task was discarded during preparation");
            return new List<Hyperperiod>();
        }
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, from + span * 0.6, label + "computing interruptions");
        // Core and priority come from the configuration entry whose Id matches the prepared task.
        Dictionary<int, TaskPlacement> placements = prepared.Tasks.Keys.ToDictionary(id => id,
            id => new TaskPlacement(TaskById(config, id).Core, TaskById(config, id).Priority));
        // Tasks whose activation counter spans an impossible range come back in counterWraps.
        Dictionary<int, List<NetExecution>> net = InterruptionComputer.Compute(
            prepared.Tasks, placements, mode, out IReadOnlyList<int> counterWraps);
        foreach (int id in counterWraps)
            // These tasks keep their observed records; their missed executions are not filled in.
            warnings.Add($"{label}task {id} ({TaskById(config, id)?.Name}): its activation counter spans an " +
                         $"impossible range, so missed executions were not filled in - the counter most likely " +
                         $"wrapped and needs the virtual counter instead");
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, from + span * 0.8, label + "splitting into hyperperiods");
        // Null means the first hyperperiod's start could not be found; SplitIntoHyperperiods has
        // already written the warning.
        List<Hyperperiod>? hyperperiods = SplitIntoHyperperiods(reader, window, config, net, prepared, label, warnings);
        if (hyperperiods == null)
            return new List<Hyperperiod>();

        // The hyperperiod length in ticks of this file's frequency.
        long hyperperiodLengthTicks = (long)(config.HyperperiodLength * config.Frequency / 1000);
        // EdgeViolations is not an iterator, so an abort requested by the configuration throws
        // here, before any hyperperiod of this stretch is returned.
        foreach (string violation in EdgeViolations(hyperperiods, config, slice, hyperperiodLengthTicks))
            warnings.Add($"{label}{violation}");

        return hyperperiods;
    }

    /// <summary>
    /// The places where the schedule does not repeat with the hyperperiod, as messages for the
    /// application's report. Empty when the configuration carries no <c>ScheduleDisplacement</c>
    /// or the schedule repeats as expected; throws when the configuration asks to abort.
    /// </summary>
    private static IEnumerable<string> EdgeViolations(IReadOnlyList<Hyperperiod> hyperperiods,
        MeasConfig config, MeasSlice slice, long hyperperiodLengthTicks)
    {
        // Without a ScheduleDisplacement section no check is made.
        MeasScheduleDisplacementConfig? displacement = config.ScheduleDisplacementConfig;
        if (displacement == null)
            return Array.Empty<string>();

        // Method names are compared exactly and case-sensitively. "distance" needs a Distance
        // value and "jitter" needs a Threshold; any other method, or a missing value, skips the
        // check. For distance, only an Event of exactly "start" sets the start flag.
        IReadOnlyList<EdgeViolation> violations = displacement.Method switch
        {
            "distance" when displacement.Distance != null =>
                HyperperiodEdgeValidator.ByDistance(hyperperiods, hyperperiodLengthTicks,
                                                    (long)displacement.Distance.Value, displacement.Event == "start"),
            "jitter" when displacement.Threshold != null =>
                HyperperiodEdgeValidator.ByJitter(hyperperiods,
                    config.TasksById.Where(t => t.Period > 0)
                        .ToDictionary(t => t.Id, t => t.Period * config.Frequency / 1000),
                    config.TasksById.Where(t => t.PseudoPeriodic).Select(t => t.Id).ToHashSet(),
                    hyperperiodLengthTicks, displacement.Threshold.Value),
            // Anything else: no check.
            _ => Array.Empty<EdgeViolation>()
        };

        // The exception quotes only the first violation. With 3 violations it adds "(and 2 more)".
        if (violations.Count > 0 && displacement.Action == "abort")
            throw new InvalidOperationException(
                "The schedule does not repeat with the hyperperiod" +
                (slice.IsWholeRecording ? "" : $" in {slice}") + ": " + violations[0].Message +
                (violations.Count > 1 ? $" (and {violations.Count - 1} more)" : "") +
                ". The configuration asks to abort in this case.");

        return violations.Select(v => v.Message);
    }

    // ----- which stretches of the recording to analyse -------------------------------------

    /// <summary>
    /// The stretches of the recording to analyse: the whole recording unless slices are asked
    /// for explicitly, or <see cref="AutoSliceOption"/> turns the detection of the holes on.
    /// </summary>
    private static IReadOnlyList<MeasSlice> ResolveSlices(ImportRequest request, MdfReader reader,
        MeasConfig config, Hcp1DataMode mode, List<string> warnings)
    {
        // Automatic detection takes precedence over an explicit slice list. bool.TryParse ignores
        // case, and any text it cannot parse leaves the option off.
        if (request.Options.TryGetValue(AutoSliceOption, out string? auto) &&
            bool.TryParse(auto, out bool enabled) && enabled)
            return SliceFinder.Determine(reader, config, mode, warnings);

        // Entries are trimmed, and blank ones are dropped, so "A; ;B;" yields the two entries "A"
        // and "B".
        if (request.Options.TryGetValue(SlicesOption, out string? slices) && !string.IsNullOrWhiteSpace(slices))
            return MeasSlice.Parse(slices.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // With neither option, the recording is treated as one continuous stretch.
        return SliceFinder.WholeRecording;
    }

    private static Hcp1DataMode ParseMode(ImportRequest request)
    {
        if (!request.Options.TryGetValue(ModeOption, out string? text) || string.IsNullOrWhiteSpace(text))
            return Hcp1DataMode.ActivationResponse;
        // Trimmed and lower-cased, so " ST " selects start/terminate. The error message quotes the
        // text as given.
        return text.Trim().ToLowerInvariant() switch
        {
            "ar" or "activation_response" => Hcp1DataMode.ActivationResponse,
            "st" or "start_terminate" => Hcp1DataMode.StartTerminate,
            _ => throw new ArgumentException($"Unknown measurement mode \"{text}\"; expected \"ar\" or \"st\".")
        };
    }

    /// <summary>
    /// Reads each processor's activation counter from the recording and aligns the processors
    /// to the reference processor. Returns the shift value of every processor.
    /// </summary>
    internal static Dictionary<int, long> ComputeShiftValues(MdfReader reader, MeasConfig config,
                                                              Hcp1DataMode mode, List<string> warnings)
    {
        // One board per distinct processor used by any configured task.
        List<int> boardIds = config.Tasks.Values.Select(t => t.Proc).Distinct().ToList();

        MeasSyncConfig? sync = config.SyncConfig;                          // null for measurements that need none
        // Declared activations are keyed by their Uc; two entries with the same Uc make
        // ToDictionary throw.
        Dictionary<int, ActivationReference> declared =
            sync?.Activations.ToDictionary(a => a.Uc, a => new ActivationReference(a.Uc, a.Signal, a.Offset, a.Device))
            ?? new Dictionary<int, ActivationReference>();

        var candidates = config.TasksById
            .Select(t => new SyncCandidateTask(t.Proc, t.Period, t.Measured, t.Parents.Count > 0, t.Activation, t.StartTime))
            .ToList();

        // The resolver checks candidate names against the recording through reader.Contains. It
        // picks an activation signal for each board that can have one.
        Dictionary<int, ActivationReference> resolved = ProcessorSync.ResolveActivationSignals(
            boardIds, declared, candidates, name => reader.Contains(name), mode);

        var series = new Dictionary<int, ActivationSeries>();
        foreach ((int boardId, ActivationReference activation) in resolved)
        {
            // The activation counter may be recorded by several devices; only the one the
            // activation names is read.
            MdfSignal? signal = reader.Occurrences(activation.Signal)
                .Where(o => o.SourcePath == activation.Device)
                .Select(o => reader.Read([o], null).FirstOrDefault())
                .FirstOrDefault(s => s != null);
            // A board without samples simply gets no series and is left to ProcessorSync. Only the
            // reference board is required below.
            if (signal == null)
            {
                warnings.Add($"processor {boardId}: no samples for {activation.Signal}");
                continue;
            }
            // Samples are cast to long, which drops any fractional part of the counter values.
            series[boardId] = new ActivationSeries(signal.Timestamps,
                Array.ConvertAll(signal.Samples, s => (long)s));
        }

        // Without a configured reference, the lowest board id is used. Min on an empty board list
        // throws.
        int reference = config.SyncConfig?.Reference ?? boardIds.Min();
        if (!series.ContainsKey(reference))
            throw new InvalidOperationException(
                $"The reference processor {reference} has no synchronisation signal in this recording.");

        // The stretches of the run the processors really measured (ReferenceSlices in the configuration).
        List<(double Start, double End)> referenceSlices =
            config.SyncConfig?.ReferenceSlices
                  .Where(s => s.Count >= 2)
                  .Select(s => (s[0], s[1]))
                  .ToList()
            ?? new List<(double Start, double End)>();

        // When the configuration gives no point type, "center" is used.
        return ProcessorSync.ComputeShiftValues(resolved, series, reference, referenceSlices,
                                                config.SyncConfig?.PointType ?? "center");
    }

    /// <summary>Cuts one continuous run of task series into the config's hyperperiods and builds them.</summary>
    private static List<Hyperperiod>? SplitIntoHyperperiods(MdfReader reader, TimeWindow? window,
        MeasConfig config, Dictionary<int, List<NetExecution>> net, TaskSetPreparation prepared,
        string label, List<string> warnings)
    {
        // The machinery works in raw [activation counter, start, network runtime, activation] tuples.
        Dictionary<int, long[][]> networkProduced = net.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(e => new[] { e.ActivationCounter, e.Start, e.NetRuntime, e.Activation }).ToArray());

        // Parents are passed as arrays of ids; MissingFromSyncChain treats the first element of
        // each as the parent task.
        var taskInfo = networkProduced.Keys.ToDictionary(id => id, id =>
        {
            MeasTaskConfig task = TaskById(config, id);
            var parents = task.Parents.Select(p => p.ToArray()).ToList();
            return new HyperperiodTaskInfo(task.Period, task.PseudoPeriodic, parents);
        });

        // Where the first hyperperiod starts is the beginning of its sync task's execution.
        if (HyperperiodSplitter.FirstActivationTick(networkProduced, taskInfo, config.Sync) == null)
        {
            // An empty list means every task in the sync chain produced data, so the problem is
            // timing, not missing tasks.
            List<string> missing = MissingFromSyncChain(config, networkProduced).ToList();
            warnings.Add(missing.Count > 0
                ? $"{label}the start of the first hyperperiod could not be located: the sync task's " +
                  $"chain needs task(s) {string.Join(", ", missing)}, which produced no data here"
                : $"{label}the start of the first hyperperiod could not be located: the sync task's chain of " +
                  $"parents has no activations early enough in this stretch");
            // Null tells ImportSlice the warning has already been written and this stretch yields
            // nothing.
            return null;
        }

        (IReadOnlyDictionary<long, long> cycles, IReadOnlyDictionary<long, long> offsets,
            Dictionary<int, SortedDictionary<long, long>> checkpoints) = AlignBus(reader, window, config, prepared, label, warnings);

        // Missing bus signals only leave cycles, offsets or checkpoints empty. Splitting still
        // goes ahead.
        return HyperperiodSplitter.Split(networkProduced, taskInfo, cycles, offsets, checkpoints,
                                         config.Sync, config.PduReference, config.HyperperiodLength, config.Frequency);
    }

    /// <summary>
    /// Aligns the raw FlexRay cycle/offset signals and the checkpoints to the PDU reference
    /// task. A bus without these signals only loses the FlexRay/checkpoint references;
    /// everything else goes on.
    /// </summary>
    internal static (IReadOnlyDictionary<long, long> cycles, IReadOnlyDictionary<long, long> offsets,
        Dictionary<int, SortedDictionary<long, long>> checkpoints) AlignBus(
        MdfReader reader, TimeWindow? window, MeasConfig config, TaskSetPreparation prepared,
        string label, List<string> warnings)
    {
        // These empty defaults are what the caller gets whenever the PDU reference task is
        // missing.
        IReadOnlyDictionary<long, long> cycles = new Dictionary<long, long>();
        IReadOnlyDictionary<long, long> offsets = new Dictionary<long, long>();
        var checkpoints = new Dictionary<int, SortedDictionary<long, long>>();

        // A PDU reference task that was discarded during preparation, or that has no timestamps,
        // disables all bus references.
        if (!prepared.Tasks.TryGetValue(config.PduReference, out PreparedTask pduTask) || pduTask.TimeStamps.Length == 0)
        {
            warnings.Add($"{label}the PDU reference task has no data; FlexRay cycles, offsets and checkpoints are unavailable");
            return (cycles, offsets, checkpoints);
        }

        var pduReference = new PduReferenceSeries(pduTask.TimeStamps, pduTask.Activation, pduTask.ActivationCounter);

        // Each raw FlexRay signal must be unique in the recording.
        MdfSignal? ReadUnique(string name, out string why)
        {
            // Occurrences are searched across all devices in the recording.
            IReadOnlyList<MdfChannelRef> occurrences = reader.Occurrences(name);
            if (occurrences.Count == 0)
            {
                why = "is not in the recording";
                return null;
            }
            // Here several devices make a signal unusable. The activation counters instead filter
            // by device, and checkpoints take the first occurrence.
            if (occurrences.Count > 1)
            {
                why = $"is recorded by {occurrences.Count} devices and is ambiguous";
                return null;
            }
            why = "";
            // The read honours the stretch's window. why is set to empty on success, so callers
            // only use it when the result is null.
            return reader.Read([occurrences[0]], window).FirstOrDefault();
        }

        MdfSignal? cycleSignal = ReadUnique(config.FlexRayCycleSignal, out string cycleProblem);
        if (cycleSignal == null)
            warnings.Add($"{label}FlexRay cycle signal {config.FlexRayCycleSignal} {cycleProblem}; cycles read as zero");

        MdfSignal? offsetSignal = ReadUnique(config.FlexRayOffsetSignal, out string offsetProblem);
        if (offsetSignal == null)
            warnings.Add($"{label}FlexRay offset signal {config.FlexRayOffsetSignal} {offsetProblem}; " +
                         $"the default offset {config.DefaultPduOffset} is used");

        // A null cycle signal is still passed in; per the warning above, the cycles then read as
        // zero.
        cycles = PduAlignment.Cycles(cycleSignal, pduReference);
        offsets = PduAlignment.FlexRayOffsets(offsetSignal, pduReference, config.DefaultPduOffset);
        // Checkpoints are aligned through the offsets, so with none of them the checkpoints stay
        // empty.
        if (offsets.Count == 0)
            warnings.Add(label + "no FlexRay offsets could be aligned to the PDU reference task; checkpoints are unavailable");
        else
        {
            var raw = new List<(int Id, MdfSignal Signal)>();
            foreach (MeasCheckPointConfig checkpoint in config.CheckPoints)
            {
                // Unlike the FlexRay signals, a checkpoint recorded by several devices is read
                // from its first occurrence.
                MdfChannelRef? occurrence = reader.Occurrences(checkpoint.Name).FirstOrDefault();
                if (occurrence == null)
                {
                    warnings.Add($"{label}checkpoint {checkpoint.Id} ({checkpoint.Name}) is not in the recording");
                    continue;
                }
                MdfSignal? signal = reader.Read([occurrence], window).FirstOrDefault();
                // A checkpoint that is present but yields no signal for the window is left out
                // without a warning.
                if (signal != null)
                    raw.Add((checkpoint.Id, signal));
            }
            checkpoints = PduAlignment.Checkpoints(raw, pduReference, offsets);
        }

        return (cycles, offsets, checkpoints);
    }

    private static IEnumerable<string> MissingFromSyncChain(MeasConfig config,
        IReadOnlyDictionary<int, long[][]> produced)
    {
        // Walks the sync task's chain of parents depth-first. A task that produced data has its
        // parents followed; a task that did not is reported and its parents are not explored. For
        // example, if sync task 5 has parent 3 and task 3 produced nothing, only "3 (name)" is
        // listed.
        var missing = new List<string>();
        var seen = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(config.Sync);
        while (stack.Count > 0)
        {
            int taskId = stack.Pop();
            // The seen set stops repeated visits, so shared parents are reported once and a cycle
            // of parents ends.
            if (!seen.Add(taskId))
                continue;
            // A configuration without the task is reported as "unknown", and its parents are taken
            // as an empty list.
            if (!produced.ContainsKey(taskId))
                missing.Add($"{taskId} ({TaskById(config, taskId)?.Name ?? "unknown"})");
            else
                foreach (var parent in TaskById(config, taskId)?.Parents ?? new List<List<long>>())
                    if (parent.Count > 0)
                        stack.Push((int)parent[0]);
        }
        return missing;
    }

    private static MeasTaskConfig? TaskById(MeasConfig config, int id)
    {
        // Searches by each task's Id field rather than by the dictionary key, and returns null
        // when no task matches.
        return config.Tasks.Values.FirstOrDefault(t => t.Id == id);
    }

    private string? FindRecording(ImportRequest request)
    {
        // The first input file that both has a supported extension and exists on disk is taken;
        // any other recordings are ignored.
        return request.InputFiles.FirstOrDefault(f =>
            SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f));
    }

    private static string? FindConfiguration(ImportRequest request)
    {
        // An explicit path that does not exist is ignored, and the search beside the recordings is
        // tried instead.
        if (request.Options.TryGetValue(ConfigurationOption, out string? explicitPath) && File.Exists(explicitPath))
            return explicitPath;

        // Otherwise a *.meas beside the recordings, but only if there is exactly one.
        var directories = request.InputFiles.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct().ToList();
        // The *.meas files are gathered across all distinct input directories. Zero or two or more
        // give null, and CanImport then rejects the request.
        var candidates = directories.SelectMany(d => Directory.GetFiles(d, "*.meas")).ToList();
        return candidates.Count == 1 ? candidates[0] : null;
    }

    private static void Report(IProgress<ImportProgressInfo> progress, double percent, string message)
    {
        // A null progress receiver is allowed, and the report is then skipped.
        progress?.Report(new ImportProgressInfo(percent, message));
    }
}
