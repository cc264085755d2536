using TMAnalyzer.Importers.Hcp1.Config;
using TMAnalyzer.Importers.Hcp1.Mdf;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1;

/// <summary>
/// One contiguous piece of work: the recording is segmented on long gaps between
/// job activations so each piece can be analysed on its own.
/// </summary>
public sealed record MeasSlice(
    double? Lower = null,
    double? Upper = null,
    bool IncludeLower = false,
    bool IncludeUpper = false)
{
    /// <summary>The time window this slice denotes, with open ends for null bounds.</summary>
    public TimeWindow Window => new(Lower ?? double.NegativeInfinity, Upper ?? double.PositiveInfinity);

    /// <summary>Whether this slice covers the whole recording; every other slice is derived from it.</summary>
    public bool IsWholeRecording => Lower is null && Upper is null;

    public override string ToString()
    {
        // Invariant culture keeps the decimal point a dot, matching what Parse expects.
        var lower = Lower is double l ? l.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "-inf";
        var upper = Upper is double u ? u.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "inf";
        // "[" or "]" on each side marks the bound as included or excluded, so an all-default slice
        // prints as "]-inf,inf[".
        return $"{(IncludeLower ? "[" : "]")}{lower},{upper}{(IncludeUpper ? "]" : "[")}";
    }

    /// <summary>
    /// Parses slice specifications in {[ or ]}lower,upper{[ or ]} notation.
    /// An empty input means the whole recording is analysed in one piece.
    /// </summary>
    public static List<MeasSlice> Parse(IEnumerable<string> specifications)
    {
        var slices = new List<MeasSlice>();
        // A null list, null entries and specifications that don't match the notation are skipped
        // without error.
        foreach (var spec in specifications ?? [])
        {
            var match = Notation.Match(spec ?? "");
            if (match.Success)
            {
                slices.Add(new MeasSlice(
                    Bound(match.Groups["lower"].Value),
                    Bound(match.Groups["upper"].Value),
                    match.Groups["incLower"].Value == "[",
                    match.Groups["incUpper"].Value == "]"));
            }
        }
        // When nothing usable was given, the result is a single whole-recording slice, so callers
        // never receive an empty list.
        return slices.Count > 0 ? slices : [new MeasSlice()];
    }

    private static double? Bound(string text)
    {
        // The notation allows "-inf" only as the lower bound and "inf" only as the upper one;
        // either maps to an open end.
        if (text == "-inf" || text == "inf")
            return null;
        return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the start is anchored, so anything after the closing bracket is ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Notation = new(
        @"^\s*(?<incLower>[\[\]])\s*(?<lower>-?\d+(\.\d+)?|-inf)\s*,\s*(?<upper>-?\d+(\.\d+)?|inf)\s*(?<incUpper>[\[\]])",
        System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>
/// Determines automatic measurement slices from a recording carrying a configured
/// PDU reference task.
/// </summary>
public static class SliceFinder
{
    /// <summary>Determines the slices of a recording; one whole slice when it cannot be done, with a warning.</summary>
    public static IReadOnlyList<MeasSlice> Determine(
        MdfReader reader, MeasConfig config, Hcp1DataMode mode, ICollection<string>? warnings = null)
    {
        var task = config.Tasks.Values.FirstOrDefault(t => t.Id == config.PduReference);
        if (task == null)
        {
            warnings?.Add($"the PDU reference task {config.PduReference} is not in the configuration; " +
                          $"the recording is analysed in one piece");
            return WholeRecording;
        }

        // A threshold on the task overrides the configuration-wide one.
        double threshold = task.Threshold ?? config.Threshold;

        var activation = ReadOne(reader, task.Activation, task.Device);
        var startSignal = mode == Hcp1DataMode.StartTerminate
            ? ReadOne(reader, task.StartTime ?? "", task.Device)
            : null;
        if (mode == Hcp1DataMode.StartTerminate)
        {
            if (startSignal is null)
            {
                warnings?.Add("the PDU reference task has no start-time channel in this recording; " +
                              "the recording is analysed in one piece");
                return WholeRecording;
            }
            // In start/terminate mode a missing activation channel falls back to the start-time
            // channel, so its timestamps drive the rest.
            activation ??= startSignal;
        }
        else if (activation is null)
        {
            warnings?.Add("the PDU reference task has no activation channel in this recording; " +
                          "the recording is analysed in one piece");
            return WholeRecording;
        }

        var responseSignal = ReadOne(reader, task.ResponseTime, task.Device);
        if (responseSignal is null)
        {
            warnings?.Add("the PDU reference task has no response-time channel in this recording; " +
                          "the recording is analysed in one piece");
            return WholeRecording;
        }

        var timeStamps = activation.Timestamps;
        long[] activationLong = ToLong(activation.Samples);
        // The counter length follows the activation timestamps, so the arrays stay aligned before
        // filtering.
        long[] activationCounter = ReadCounter(reader, task, timeStamps.Length);

        // The filter returns timestamps, activation and counter together; all three are replaced
        // so their indexes still match.
        if (mode == Hcp1DataMode.StartTerminate)
        {
            var filtered = DuplicateFilter.FilterByStartAndTerminate(
                timeStamps, activationLong, ToLong(startSignal!.Samples), ToLong(responseSignal.Samples),
                activationCounter);
            timeStamps = filtered.TimeStamps;
            activationLong = filtered.Activation;
            activationCounter = filtered.ActivationCounter;
        }
        else
        {
            var filtered = DuplicateFilter.FilterByActivationAndResponse(
                timeStamps, activationLong, ToLong(responseSignal.Samples), activationCounter);
            timeStamps = filtered.TimeStamps;
            activationLong = filtered.Activation;
            activationCounter = filtered.ActivationCounter;
        }

        // Counters above 2^32 wrap around; the slice finder works with
        // monotonic job times (a no-op away from the overflow).
        const long overflowLevel = 4294967296L; // 2^32
        // Overflow is corrected after duplicate filtering, so the correction only sees the samples
        // that remain.
        ArrayOps.UpdateOverflow(activationLong, overflowLevel);
        ArrayOps.UpdateOverflow(activationCounter, overflowLevel);

        // Each period is compared to the threshold below; a period longer than it marks a break.
        var periods = Periods.Get(activationLong, task.Period, config.Frequency);
        return Boundaries(periods, timeStamps, threshold);
    }

    /// <summary>
    /// Slice boundaries from job periods: the recording is cut on every gap longer
    /// than <paramref name="threshold"/>; a single slice covering everything when
    /// there is no such gap.
    /// </summary>
    internal static IReadOnlyList<MeasSlice> Boundaries(
        IReadOnlyList<double> periods, IReadOnlyList<double> timeStamps, double threshold)
    {
        var indexes = new List<int>();
        for (int i = 0; i < periods.Count; i++)
        {
            if (periods[i] > threshold)
                indexes.Add(i);
        }
        if (indexes.Count == 0)
            return WholeRecording;

        var slices = new List<MeasSlice>();
        int? start = null;
        // Example: breaks at 5 and 6 give end 4, so the first slice is (-inf, ts[4]) and start
        // becomes 5. The next break gives end 5, and 5 - 5 < 2, so it is absorbed instead of
        // producing a tiny slice.
        foreach (int breakIndex in indexes)
        {
            int end = breakIndex - 1;          // the slice ends where the gap begins
            // A break at index 0 or 1 leaves nothing before it and is skipped.
            if (end < 1)
                continue;
            // A new slice needs at least three samples after the previous one; shorter runs are
            // not emitted and start stays where it was.
            if (start == null || end - start.Value >= 2)
            {
                slices.Add(new MeasSlice(
                    start == null ? null : timeStamps[start.Value],
                    timeStamps[end]));
                // The next slice starts just past the sample that closed this one.
                start = end + 1;
            }
        }
        // Every break was skipped, so there is no cut and the whole recording is analysed.
        if (start == null)
            return WholeRecording;

        // The open-ended tail is added only when more than two samples follow the last cut.
        // Example: with 100 timestamps and start 96, 99 - 96 = 3 > 2, so the slice [ts[96], inf)
        // is added.
        if (timeStamps.Count - 1 - start.Value > 2)
            slices.Add(new MeasSlice(timeStamps[start.Value], null));

        return slices.Count > 0 ? slices : WholeRecording;
    }

    private static MdfSignal? ReadOne(MdfReader reader, string name, string device)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        // Only channels recorded from the task's device count, and the first such occurrence is
        // used.
        var occurrences = reader.Occurrences(name).Where(o => o.SourcePath == device).ToList();
        if (occurrences.Count == 0)
            return null;
        return reader.Read([occurrences[0]]).FirstOrDefault();
    }

    private static long[] ReadCounter(MdfReader reader, MeasTaskConfig task, int length)
    {
        var signal = ReadOne(reader, task.ActivationCounter, task.Device);
        if (signal != null)
            return ToLong(signal.Samples);
        // Without a counter channel, the sample index 0..length-1 serves as the counter.
        var counter = new long[length];
        for (int i = 0; i < length; i++)
            counter[i] = i;
        return counter;
    }

    /// <summary>
    /// The cast truncates toward zero.
    /// </summary>
    private static long[] ToLong(double[] samples) =>
        Array.ConvertAll(samples, s => (long)s);

    public static readonly IReadOnlyList<MeasSlice> WholeRecording = [new MeasSlice()];
}
