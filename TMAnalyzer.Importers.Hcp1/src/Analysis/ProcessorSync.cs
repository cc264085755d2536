using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1.Analysis;

/// <summary>
/// The synchronisation signal of one processor.
/// </summary>
/// <param name="Processor">Zero-based processor number.</param>
/// <param name="Offset">
/// The offset of the signal's clock, passed along with its timestamps when the deltas in
/// <see cref="ProcessorSync.ComputeShiftValues"/> are computed.
/// </param>
public sealed record ActivationReference(int Processor, string Signal, long Offset, string Device);

/// <summary>
/// One activation signal, flattened to one row per released job: the timestamp of each
/// released job's parent, and the number of jobs the release activated.
/// </summary>
public sealed record ActivationSeries(double[] TimeStamps, long[] Activations);

/// <summary>
/// Where the signal each processor's file is offset against comes from, and the
/// per-processor offsets computed from it.
/// </summary>
public static class ProcessorSync
{
    /// <summary>The signal measured on every processor: each real-time task's activation signal.</summary>
    public const string TaskActivationMethod = "task_activation";
    /// <summary>
    /// This compares against the literal "center", spelled that way, unlike the member name.
    /// </summary>
    public const string CentrePointType = "center";

    /// <summary>
    /// The channel a processor's file is matched against for offsetting: an explicit
    /// <c>sync_config</c> signal first, otherwise a task the user marked as measured that
    /// has no parents and runs with a period of exactly one millisecond.
    /// </summary>
    /// <param name="mode">
    /// Which recorded signals are read: the <c>activation</c> of each job
    /// (<see cref="Hcp1DataMode.ActivationResponse"/>) or its <c>start</c>
    /// (<see cref="Hcp1DataMode.StartTerminate"/>).
    /// </param>
    public static Dictionary<int, ActivationReference> ResolveActivationSignals(
        IEnumerable<int> processors,
        IReadOnlyDictionary<int, ActivationReference> configured,
        IReadOnlyList<SyncCandidateTask> candidates,
        Func<string, bool> channelExists,
        Hcp1DataMode mode = Hcp1DataMode.ActivationResponse)
    {
        string Channel(SyncCandidateTask task)
        {
            // In start mode a task with no start channel maps to an empty name, and whether that
            // counts as present is left to channelExists.
            return mode == Hcp1DataMode.StartTerminate
                ? task.StartTimeSignal ?? ""
                : task.ActivationSignal;
        }

        var result = new Dictionary<int, ActivationReference>();
        // Processors are resolved in ascending order, each once, so a duplicate in the input has
        // no effect.
        foreach (int processor in processors.Distinct().OrderBy(p => p))
        {
            // A configured signal is used only if its channel is present in the recording;
            // otherwise the processor falls back to the candidate search.
            if (configured.TryGetValue(processor, out var configuredRef) && channelExists(configuredRef.Signal))
            {
                result[processor] = configuredRef;
                continue;
            }

            // Candidates are searched in the given list order, so the first one to qualify is
            // chosen.
            var candidate = candidates.FirstOrDefault(t =>
                t.Processor == processor
                && t.Measured
                && t.PeriodMs == 1.0
                && !t.HasParents
                && channelExists(Channel(t)));

            if (candidate is null)
            {
                throw new InvalidOperationException(
                    $"Processor {processor} has no synchronisation signal: it is not in sync_config "
                    + "and no measured, unchained 1 ms task on it is present in the recording.");
            }

            result[processor] = new ActivationReference(
                processor,
                Channel(candidate),
                Offset: 0,
                Device: $"FETK:{processor + 1}");
        }

        return result;
    }

    /// <summary>
    /// Computes the offset of every processor against the reference processor: the
    /// reference series is restricted to the given slices, the deltas of each other
    /// processor's series against it are computed with both clocks' offsets, and the
    /// dominant delta is taken.
    /// </summary>
    /// <param name="referenceSlices">
    /// The time slices the reference series is restricted to before the deltas are taken.
    /// </param>
    /// <param name="pointType">The mean of the dominant cluster, or its centre for
    /// <see cref="CentrePointType"/>.</param>
    /// <returns>The shift value of every processor.</returns>
    public static Dictionary<int, long> ComputeShiftValues(
        IReadOnlyDictionary<int, ActivationReference> activations,
        IReadOnlyDictionary<int, ActivationSeries> series,
        int referenceProcessor,
        IReadOnlyList<(double Start, double End)> referenceSlices,
        string pointType)
    {
        if (!activations.TryGetValue(referenceProcessor, out var reference))
        {
            throw new KeyNotFoundException($"No activation signal for reference processor {referenceProcessor}.");
        }

        if (!series.TryGetValue(referenceProcessor, out var referenceSeries))
        {
            throw new KeyNotFoundException($"No samples for reference processor {referenceProcessor}.");
        }

        // Only the reference series is sliced; each subject series is used whole.
        var slicedReference = ApplySlices(referenceSeries, referenceSlices);

        // The reference processor always has an offset of 0, since every other offset is measured
        // against it.
        var offsets = new Dictionary<int, long> { [referenceProcessor] = 0 };
        // A processor present in series but absent from activations is still processed, with a
        // clock offset of 0.
        foreach (int processor in series.Keys.Where(p => p != referenceProcessor).OrderBy(p => p))
        {
            var subject = series[processor];
            long subjectOffset = activations.TryGetValue(processor, out var subjectActivation) ? subjectActivation.Offset : 0L;
            long[] deltas = Delta.Compute(
                slicedReference.TimeStamps, slicedReference.Activations, reference.Offset,
                subject.TimeStamps, subject.Activations, subjectOffset);
            if (deltas.Length == 0)
            {
                throw new InvalidOperationException(
                    $"Processor {processor} shares no sample with the reference; the two "
                    + "signals do not overlap in time.");
            }

            offsets[processor] = DominantOffset(deltas, pointType);
        }

        return offsets;
    }

    /// <summary>
    /// The offset of the cluster that holds the most deltas: its centre for
    /// <see cref="CentrePointType"/>, otherwise the mean of its members.
    /// </summary>
    internal static long DominantOffset(long[] deltas, string pointType)
    {
        double[] values = Array.ConvertAll(deltas, d => (double)d);
        double bandwidth = MeanShift.EstimateBandwidth(values);
        var result = MeanShift.Fit(values, bandwidth);

        // On equal weights the first cluster wins, which is the heaviest cluster's centre as Fit
        // orders it.
        int dominant = -1;
        int best = -1;
        var weights = new int[result.Centers.Length];
        foreach (int label in result.Labels)
        {
            weights[label]++;
        }

        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] > best)
            {
                best = weights[i];
                dominant = i;
            }
        }

        if (pointType == CentrePointType)
        {
            // The cast truncates toward zero, so a centre of -12.7 gives -12.
            return (long)result.Centers[dominant];
        }

        var members = new List<double>(best);
        for (int i = 0; i < values.Length; i++)
        {
            if (result.Labels[i] == dominant)
            {
                members.Add(values[i]);
            }
        }

        // The mean uses the same summation order as numpy.
        return (long)NumpySum.Mean(CollectionsMarshal.AsSpan(members));
    }

    /// <summary>
    /// Keeps the samples whose timestamps lie inside any of the given slices, ordered by
    /// time. With no slice, or no sample inside one, the series is used whole.
    /// </summary>
    internal static ActivationSeries ApplySlices(ActivationSeries series, IReadOnlyList<(double Start, double End)> slices)
    {
        if (slices.Count == 0)
        {
            return series;
        }

        // A sample on the boundary of two slices is kept for each of them.
        var timeStamps = new List<double>();
        var activations = new List<long>();
        foreach (var (start, end) in slices)
        {
            for (int j = 0; j < series.TimeStamps.Length; j++)
            {
                // Written as negated comparisons, so a NaN timestamp counts as inside every slice.
                if (!(series.TimeStamps[j] < start) && !(series.TimeStamps[j] > end))
                {
                    timeStamps.Add(series.TimeStamps[j]);
                    activations.Add(series.Activations[j]);
                }
            }
        }

        if (timeStamps.Count == 0)
        {
            return series;
        }

        // OrderBy is stable, so samples with equal timestamps stay in the order of the slices that
        // produced them.
        int[] order = Enumerable.Range(0, timeStamps.Count).OrderBy(i => timeStamps[i]).ToArray();
        return new ActivationSeries(order.Select(i => timeStamps[i]).ToArray(), order.Select(i => activations[i]).ToArray());
    }
}
