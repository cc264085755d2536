using System;
using System.Collections.Generic;
namespace TMAnalyzer.Importers.Hcp1.Preparation;
public static class Delta
{
    private const long CounterOverflow = 0x1_0000_0000;

    // compute delta
    public static long[] Compute
    (
        ReadOnlySpan<double> timeStampsSig1,
        ReadOnlySpan<long> actSig1,
        long offsetSig1,
        ReadOnlySpan<double> timeStampsSig2,
        ReadOnlySpan<long> actSig2,
        long offsetSig2
    )
    {
        // Both signals are deduplicated and unwrapped before matching, so activations are
        // monotonic counts.
        var (ts1,activation1) = Prepare(timeStampsSig1, actSig1);
        var (ts2,activation2) = Prepare(timeStampsSig2, actSig2);
        var delta = new List<long>();
        // With no second signal there is nothing to match against, so the result is empty.
        if(ts2.Length == 0)
            return delta.ToArray();
        var offset = offsetSig1 - offsetSig2;
        // note: start from two different indices (this could help in scenarios where there are
        // multiple assignments of the same data labels - by starting backwards it should be possible to
        // "fit" the first assignment in the list)
        var startIdx = 0;
        var startIdxBackwards = 0; 
        for(var i = 0; i < ts1.Length; i++)
        {
            var timeStamp = ts1[i];
            // move startIdx to the interval containing the timestamp
            for(var j = startIdx; j < ts2.Length; j++)
            {
                // Forward scan leaves startIdx at the last ts2 entry at or before the timestamp;
                // relies on ts1 and ts2 being ascending.
                if(timeStamp >= ts2[j])
                {
                    startIdx = j;
                    startIdxBackwards = j;
                }
                else 
                    break;
            }
            // Finds the first ts2 entry at or after the timestamp, the upper end of the interval.
            for(var j = startIdxBackwards; j < ts2.Length; j++)
            {
                if(ts2[j] >= timeStamp)
                {
                    startIdxBackwards = j;
                    break;
                }
            }
            // if the timestamp is outside the interval, skip it
            if(timeStamp >= ts2[startIdx] && timeStamp <= ts2[startIdxBackwards])
            {
                var diff1 = timeStamp - ts2[startIdx];
                var diff2 = ts2[startIdxBackwards] - timeStamp;
                // Takes the nearer neighbour; a tie picks the later one.
                var d = diff1 < diff2 ? activation2[startIdx] : activation2[startIdxBackwards];
                delta.Add(d - activation1[i] + offset);
            }
        }
        return delta.ToArray();
    }

    private static (double[], long[]) Prepare(ReadOnlySpan<double> timeStamps, ReadOnlySpan<long> activation)
    {
        var response = new long[activation.Length];
        // The zero array is passed as both response and counter, so duplicates collapse by
        // activation only.
        var data = DuplicateFilter.FilterByActivationAndResponse(timeStamps, activation, response, response);
        ArrayOps.UpdateOverflow(data.Activation, CounterOverflow);
        return (data.TimeStamps, data.Activation);
    }
}
