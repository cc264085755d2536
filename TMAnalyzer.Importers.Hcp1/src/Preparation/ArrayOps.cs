/*
 * Rewrites long series in place: unwraps counters that roll over, shifts a series up so its first
 * value is not negative, and subtracts a constant.
 */
using System;
namespace TMAnalyzer.Importers.Hcp1.Preparation;
public static class ArrayOps
{
    // compute overflow of array
    public static void UpdateOverflow(Span<long> values, long overflowValue)
    {
        if(values.Length == 0)
            return;
        var wraps = 0L;
        var lastValue = values[0];
        for(var i = 1; i < values.Length; i++)
        {
            // The raw previous value is compared, before any wraps are added; a drop counts one
            // wrap. With overflow 100, 90, 5, 20 becomes 90, 105, 120.
            if(lastValue > values[i])
                wraps++;
            lastValue = values[i];
            values[i] += wraps*overflowValue;
        }
    }
    // shift all values positive
    public static void ShiftToPositive(Span<long> values, long shiftValue)
    {
        if(values.Length == 0)
            return;
        if(values[0] >= 0)
            return;
        // Only the first value is checked. With first value -250 and step 100: ceil(2.5) = 3, so
        // every value gains 300 and -250 becomes 50.
        var shift = (long)Math.Ceiling(-values[0]/(double)shiftValue) * shiftValue;
        for(var i = 0; i < values.Length; i++)
            values[i] += shift;
    }
    // decrement all values by a value
    public static void DecrementArray(Span<long> values, long value)
    {
        for(var i = 0; i < values.Length; i++)
            values[i] -= value;
    }
}
