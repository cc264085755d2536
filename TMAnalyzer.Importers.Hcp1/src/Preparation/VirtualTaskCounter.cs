using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Reconstructs the virtual task counter of a measurement recorded without virtual
/// tasks, from one or more prescaler signals.
/// </summary>
public static class VirtualTaskCounter
{
    /// <summary>
    /// The name the converters report these internally-derived prescaler channels under.
    /// </summary>
    public const string PrescalerMarker = "PreScrdivby";

    /// <summary>
    /// The divisor of the given prescaler sequence: the difference between the largest and
    /// the smallest non-zero value of the first detection period (the samples between two
    /// separate runs of zeros) that holds any, plus two.
    /// </summary>
    /// <returns>
    /// The divisor, or null when the samples hold fewer than two separate runs of zeros, or
    /// no non-zero sample lies between any two of them.
    /// </returns>
    public static int? PrescalerDivisor(ReadOnlySpan<double> samples)
    {
        var changeIndexes = new List<int>();
        for (int i = 0; i < samples.Length; i++)
        {
            // Exact comparison with zero; the prescaler samples are expected to hold whole
            // numbers.
            if (samples[i] == 0)
            {
                changeIndexes.Add(i);
            }
        }

        if (changeIndexes.Count < 2)
        {
            return null;
        }

        // Consecutive zero indexes collapse into the first index of their run; e.g. zeros at 2, 3,
        // 4, 9 give change points 2 and 9.
        var changePoints = new List<int>() { changeIndexes[0] };
        foreach (int index in changeIndexes.Skip(1))
        {
            if (index != changePoints[^1] + 1)
            {
                changePoints.Add(index);
            }
        }

        // A single run of zeros, however long, leaves no period between two runs to measure.
        if (changePoints.Count < 2)
        {
            return null;
        }

        // Periods holding only zeros between two runs are skipped; the first period with a
        // non-zero sample decides the result.
        for (int i = 0; i < changePoints.Count - 1; i++)
        {
            int start = changePoints[i];
            int end = changePoints[i + 1];
            double min = 0, max = 0;
            bool found = false;
            for (int j = start + 1; j < end; j++)
            {
                double value = samples[j];
                if (value == 0)
                {
                    continue;
                }

                if (!found)
                {
                    min = max = value;
                    found = true;
                    continue;
                }

                if (value < min)
                {
                    min = value;
                }

                if (value > max)
                {
                    max = value;
                }
            }

            if (found)
            {
                // For a period holding 1, 2 and 3, max - min is 2, so the divisor is 4: the span
                // of values plus the zero plus one.
                return (int)(max - min) + 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds a constant <paramref name="step"/> to each sample of the given prescaler sequence,
    /// modulo its divisor (see <see cref="PrescalerDivisor" />); the samples are returned
    /// unchanged when there is no divisor.
    /// </summary>
    public static double[] IncrementPrescaler(ReadOnlySpan<double> samples, int step)
    {
        int? divisor = PrescalerDivisor(samples);
        // The divisor is computed once from the unshifted samples; e.g. with divisor 4 and step 1,
        // the values 0, 1, 2, 3 become 1, 2, 3, 0.
        return samples.ToArray().Select(s => divisor is null ? s : (s + step) % divisor.Value).ToArray();
    }

    /// <summary>
    /// Reconstructs the virtual task counter from the given prescaler signals.
    /// </summary>
    /// <returns>
    /// The counter, or null when the first signal has no prescaler divisor, or no instant
    /// has all signals at zero.
    /// </returns>
    public static long[]? Compute(IReadOnlyList<double[]> prescalerSeries)
    {
        long[]? counter = Build(prescalerSeries);
        if (counter is null)
        {
            return null;
        }

        // The counter starts at one.
        for (int i = 0; i < counter.Length; i++)
        {
            // Applies to every element, including any left at zero before the first instant where
            // all signals are zero.
            counter[i]++;
        }

        return counter;
    }

    internal static long[]? Build(IReadOnlyList<double[]> prescalerSeries)
    {
        // Every other signal is indexed with the first signal's indexes, so they must be at least
        // as long as the first one.
        if (prescalerSeries.Count == 0 || prescalerSeries[0].Length == 0)
        {
            return null;
        }

        int?[] divisors = prescalerSeries.Select(s => PrescalerDivisor(s)).ToArray();
        // Only the first signal's divisor drives the counter steps; the other divisors feed only
        // the LCM.
        if (divisors[0] is not int globalDivisor)
        {
            return null;
        }

        int sampleCount = prescalerSeries[0].Length;
        long[] result = new long[sampleCount];

        // Signals with no divisor are ignored; e.g. divisors 4, 6 and none give an LCM of 12.
        long lcm = divisors.Aggregate(1L, (acc, d) => d is not int divisor ? acc : Lcm(acc, divisor));

        bool offsetDetected = false;
        long offset = 0;
        double previousHigher = prescalerSeries[0][0];
        int offsetCount = 0;
        long lastOffset = 0;
        int lastOffsetStart = 0;
        long lastOffsetValue = 0;

        // Index 0 keeps its default of zero unless the backfill below rewrites it.
        for (int i = 1; i < prescalerSeries[0].Length; i++)
        {
            if (offsetDetected && prescalerSeries[0][i] != previousHigher)
            {
                // The backwards distance modulo the divisor; a step of one counts as one, and any
                // other change advances by its full distance.
                long distance = Modulo((long)previousHigher - (long)prescalerSeries[0][i], globalDivisor);
                offset += distance == 1 ? 1 : distance;
            }

            // The counter is anchored at the first instant after index 0 where every signal reads
            // zero; later instants with all zeros are not treated specially.
            if (!offsetDetected && prescalerSeries.All(signal => signal[i] == 0))
            {
                offsetDetected = true;

                if (offsetCount != 0)
                {
                    // Rounds the number of changes seen before the anchor up to a multiple of the
                    // LCM; e.g. with an LCM of 12 and 5 changes this gives 12.
                    lastOffsetValue = lastOffset < lcm
                        ? (lastOffset / lcm + 1L) * lcm
                        : lastOffset / lcm * lcm;
                    lastOffset++;
                }
                else
                {
                    offsetCount = 1;
                    // With no samples before the anchor, the anchor sits at the first multiple of
                    // the LCM above the changes counted so far.
                    lastOffsetValue = (lastOffset / lcm + 1L) * lcm;
                    if (prescalerSeries[0][0] != 0)
                    {
                        lastOffset++;
                    }
                }

                lastOffsetStart = i;
                // From here on the counter counts forward from this LCM-aligned value.
                offset = lastOffsetValue;
            }
            else if (!offsetDetected)
            {
                offsetCount++;
                if (prescalerSeries[0][i] != previousHigher)
                {
                    lastOffset++;
                }
            }

            result[i] = offset;
            previousHigher = prescalerSeries[0][i];
        }

        // Without a common zero instant there is no anchor, so no counter is returned.
        if (!offsetDetected)
        {
            return null;
        }

        if (offsetCount != 0
            && lastOffsetStart > 0)
        {
            // Walks back from just before the anchor, subtracting each change's distance from the
            // value one below the anchor.
            double prev = prescalerSeries[0][lastOffsetStart - 1];
            long value = lastOffsetValue - 1;
            for (int i = lastOffsetStart - 1; i >= 0; i--)
            {
                if (prescalerSeries[0][i] != prev)
                {
                    // The forward distance modulo the divisor, mirroring the forward step above.
                    long distance = Modulo((long)prescalerSeries[0][i] - (long)prev, globalDivisor);
                    value -= distance == 1 ? 1 : distance;
                    result[i] = value;
                }
                else
                {
                    // Unchanged samples keep the current value, which is raised by one only when
                    // no change was counted before the anchor.
                    result[i] = lastOffset == 0 ? value + 1L : value;
                }

                prev = prescalerSeries[0][i];
            }
        }

        return result;
    }

    private static long Modulo(long value, long divisor)
    {
        long result = value % divisor;
        // Keeps the result in 0 to divisor - 1 for negative differences; e.g. -1 modulo 4 gives 3.
        return result < 0 ? result + divisor : result;
    }

    private static long Lcm(long a, long b) => b == 0 ? a : a / Gcd(a, b) * b;

    private static long Gcd(long a, long b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return a;
    }
}
