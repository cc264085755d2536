using TMAnalyzer.Importers.Hcp1.Mdf;

namespace TMAnalyzer.Importers.Hcp1;

/// <summary>
/// Matching telegram PDUs to measured tasks: the cycle, the communication offset and the
/// checkpoint activations of each PDU, keyed by its activation counter.
/// </summary>
public static class PduAlignment
{
    /// <summary>FlexRay macrotick to HCP-1 time tick (189.986 ns).</summary>
    public const double MacrotickToTicks = 189.986;

    /// <summary>A cycle of -1 means that the task was not dispatched in that period.</summary>
    public const long NoCycle = -1;

    /// <summary>
    /// The measurement cycle of each PDU, keyed by FlexRay activation counter. PDUs whose cycle is
    /// unknown get -1.
    /// </summary>
    public static SortedDictionary<long, long> Cycles(MdfSignal cycleSignal, PduReferenceSeries pdu)
    {
        var result = new SortedDictionary<long, long>();
        if (cycleSignal is null)
        {
            // Without a cycle signal every PDU is put in cycle 0, so none is marked as not
            // dispatched.
            for (var index = 0; index < pdu.TimeStamps.Length; index++)
                result[pdu.ActivationCounters[index]] = 0;
            return result;
        }

        var lookup = ToLookup(cycleSignal);
        // A PDU only gets a cycle when the cycle signal has a sample at exactly its time stamp;
        // anything else is stored as NoCycle.
        for (var index = 0; index < pdu.TimeStamps.Length; index++)
            result[pdu.ActivationCounters[index]] = lookup.TryGetValue(pdu.TimeStamps[index], out var cycle) ? (sbyte)(long)cycle : NoCycle;
        return result;
    }

    /// <summary>
    /// The communication offset of each PDU, keyed by FlexRay activation counter. Without an offset
    /// signal, a default is used.
    /// </summary>
    public static SortedDictionary<long, long> FlexRayOffsets(MdfSignal offsetSignal, PduReferenceSeries pdu, long defaultOffset)
    {
        var result = new SortedDictionary<long, long>();
        if (offsetSignal is null)
        {
            for (var index = 0; index < pdu.TimeStamps.Length; index++)
                result[pdu.ActivationCounters[index]] = defaultOffset;
            return result;
        }

        // Only the first sample per time stamp is kept, because TryAdd ignores the duplicates.
        var byTime = new Dictionary<double, long>(offsetSignal.Length);
        for (var index = 0; index < offsetSignal.Length; index++)
        {
            var ticks = offsetSignal.Samples[index] * MacrotickToTicks;
            // A NaN sample falls back to the default; a sample of 10 macroticks becomes
            // (long)1899.86 = 1899 ticks.
            var offset = double.IsNaN(ticks) ? defaultOffset : (long)ticks;
            byTime.TryAdd(offsetSignal.Timestamps[index], offset);
        }
        // PDUs with no offset sample at their exact time stamp get no entry at all, unlike Cycles,
        // which stores NoCycle for them.
        for (var index = 0; index < pdu.TimeStamps.Length; index++)
            if (byTime.TryGetValue(pdu.TimeStamps[index], out var offset))
                result[pdu.ActivationCounters[index]] = offset;
        return result;
    }

    /// <summary>
    /// The fine-grained processor activations of one processor, one series per checkpoint,
    /// keyed by the activation counter of the PDU.
    /// </summary>
    public static Dictionary<int, SortedDictionary<long, long>> Checkpoints(IEnumerable<(int Id, MdfSignal Signal)> checkpoints,
                                                                            PduReferenceSeries pdu,
                                                                            IReadOnlyDictionary<long, long> flexRayOffsets)
    {
        // The progress of each instance: the PDU activation minus its communication offset.
        var progressByTime = new Dictionary<double, long>(pdu.TimeStamps.Length);
        for (var index = 0; index < pdu.TimeStamps.Length; index++)
        {
            var counter = pdu.ActivationCounters[index];
            // Instances with no offset have no progress value, so Checkpoints drops their samples
            // later.
            if (flexRayOffsets.TryGetValue(counter, out var offset))
                progressByTime[pdu.TimeStamps[index]] = pdu.Activations[index] - offset;
        }

        var counterByTime = new Dictionary<double, long>(pdu.TimeStamps.Length);
        for (var index = 0; index < pdu.TimeStamps.Length; index++)
            counterByTime.TryAdd(pdu.TimeStamps[index], pdu.ActivationCounters[index]);

        var result = new Dictionary<int, SortedDictionary<long, long>>();
        foreach (var (id, signal) in checkpoints)
        {
            var series = new SortedDictionary<long, long>();
            for (var index = 0; index < signal.Length; index++)
            {
                var time = signal.Timestamps[index];
                // Only samples taken at PDU time stamps are paired.
                if (counterByTime.TryGetValue(time, out var counter) && progressByTime.TryGetValue(time, out var progress))
                {
                    // The sample is cut to whole macroticks before scaling, so 3.7 is read as 3
                    // and gives (long)569.958 = 569 ticks.
                    var activation = (long)((long)signal.Samples[index] * MacrotickToTicks);
                    // A checkpoint at 569 ticks with progress 10000 is stored as 10569, under the
                    // counter of the PDU.
                    series[counter] = activation + progress;
                }
            }
            result[id] = series;
        }
        return result;
    }

    private static Dictionary<double, double> ToLookup(MdfSignal signal)
    {
        var result = new Dictionary<double, double>(signal.Length);
        for (var index = 0; index < signal.Length; index++)
            result.TryAdd(signal.Timestamps[index], signal.Samples[index]);
        return result;
    }
}
