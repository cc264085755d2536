/*
 * Clusters one-dimensional samples by mean shift and supplies a summation routine with a fixed
 * order of additions. Fit sorts a copy of the samples and climbs every sample to the mean of its
 * window. It merges peaks that lie within one bandwidth of each other, keeping the heaviest, and
 * labels each sample by its nearest surviving centre. EstimateBandwidth averages each sample's
 * k-th nearest neighbour distance. Both the bandwidth and every window mean go through NumpySum,
 * so results depend on its order of additions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TMAnalyzer.Importers.Hcp1.Analysis;

public static class MeanShift
{
    public const int DefaultMaxIterations = 300;
    public static double EstimateBandwidth(double[] values, double quantile = 0.2)
    {
        if (values.Length == 0)
        {
            throw new ArgumentException("Cannot estimate a bandwidth from no samples.", nameof(values));
        }

        // k is the floor of count times quantile, and never less than 1: 12 samples at 0.2 give 2,
        // while 3 samples give 0, which is raised to 1.
        int neighbourCount = (int)(values.Length * quantile);
        if (neighbourCount < 1)
        {
            neighbourCount = 1;
        }

        // Sorting a copy leaves the caller's array in its original order.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);

        // The exact k-th nearest neighbour distance of every sample, and then the mean of
        // them, summed in batches of 500.
        var distances = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            distances[i] = KthNearestDistance(sorted, i, neighbourCount);
        }

        double bandwidth = 0;
        // Each batch of up to 500 distances is summed by NumpySum, and the batch totals are then
        // added in sequence, so 1200 distances are summed as 500, 500 and 200.
        for (int start = 0; start < distances.Length; start += 500)
        {
            int length = Math.Min(500, distances.Length - start);
            bandwidth += NumpySum.Sum(distances.AsSpan(start, length));
        }

        return bandwidth / values.Length;
    }

    /// <summary>
    /// Widens a window around index one neighbour per step, always to the nearer side, with ties
    /// going left. Each gap is measured from the sample itself, and the sample counts as its own
    /// first neighbour, so k = 1 gives 0. For sorted [1, 2, 4], index 1 and k = 2, the gaps are 1
    /// and 2, so the result is 1.
    /// </summary>
    private static double KthNearestDistance(double[] sorted, int index, int k)
    {
        int left = index;
        int right = index;
        double value = sorted[index];
        double distance = 0;
        for (int step = 1; step < k; step++)
        {
            double leftGap = left > 0 ? value - sorted[left - 1] : double.PositiveInfinity;
            double rightGap = right < sorted.Length - 1 ? sorted[right + 1] - value : double.PositiveInfinity;
            // Both ends are reached only when k exceeds the sample count, and the last gap found
            // is then returned.
            if (double.IsPositiveInfinity(leftGap) && double.IsPositiveInfinity(rightGap))
            {
                break;
            }

            if (leftGap <= rightGap)
            {
                left--;
                distance = leftGap;
            }
            else
            {
                right++;
                distance = rightGap;
            }
        }

        return distance;
    }

    public static MeanShiftResult FitEstimatingBandwidth(double[] values, double quantile = 0.2)
    {
        return Fit(values, EstimateBandwidth(values, quantile));
    }

    public static MeanShiftResult Fit(double[] values, double bandwidth, int maxIterations = DefaultMaxIterations)
    {
        if (values.Length == 0)
        {
            throw new ArgumentException("Nothing to cluster.", nameof(values));
        }

        // The labels are built over the unsorted values, so they line up with the caller's order.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);

        // The dictionary is keyed by the exact converged centre, so seeds that reach the same
        // double share one entry, and the last such seed's count is kept.
        var centres = new Dictionary<double, int>();
        foreach (double seed in values)
        {
            var (centre, count) = ClimbToPeak(sorted, seed, bandwidth, maxIterations);
            if (count > 0)
            {
                centres[centre] = count;
            }
        }

        if (centres.Count == 0)
        {
            throw new InvalidOperationException($"No point was within bandwidth={bandwidth} of any seed.");
        }

        // Two peaks that climb to the same place are one cluster: keep the heaviest of
        // every group that lies within one bandwidth of another.
        double[] candidates = centres
            .OrderByDescending(kv => kv.Value)
            .ThenByDescending(kv => kv.Key)
            .Select(kv => kv.Key)
            .ToArray();

        var unique = new bool[candidates.Length];
        Array.Fill(unique, true);
        // Candidates are visited heaviest first. Each one not yet suppressed clears every
        // candidate within one bandwidth, itself included, then marks itself again. With bandwidth
        // 1 and peaks 10.0 (5 samples), 10.4 (3 samples) and 20 (2 samples), 10.4 is dropped and
        // the centres are 10.0 and 20.
        for (int i = 0; i < candidates.Length; i++)
        {
            if (!unique[i])
            {
                continue;
            }

            for (int j = 0; j < candidates.Length; j++)
            {
                if (Math.Abs(candidates[j] - candidates[i]) <= bandwidth)
                {
                    unique[j] = false;
                }
            }

            unique[i] = true;
        }

        // The surviving centres keep the weight order, so index 0 is the heaviest peak.
        double[] clusterCentres = candidates.Where((_, i) => unique[i]).ToArray();

        var labels = new int[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // A sample equally far from two centres keeps the lower index, which is the heavier
            // peak.
            int label = 0;
            double best = Math.Abs(values[i] - clusterCentres[0]);
            for (int c = 1; c < clusterCentres.Length; c++)
            {
                double distance = Math.Abs(values[i] - clusterCentres[c]);
                if (distance < best)
                {
                    best = distance;
                    label = c;
                }
            }

            labels[i] = label;
        }

        return new MeanShiftResult(clusterCentres, labels);
    }

    /// <summary>
    /// The climb of a seed ends once its basin holds no point, the step is no more than a
    /// thousandth of the bandwidth, or the iterations run out.
    /// </summary>
    private static (double Centre, int Count) ClimbToPeak(double[] sorted, double seed, double bandwidth, int maxIterations)
    {
        // The climb ends when the centre moves by no more than this threshold.
        double stop = 1e-3 * bandwidth;
        double centre = seed;
        int iteration = 0;
        int count = 0;
        while (true)
        {
            var (start, end) = WithinBandwidth(sorted, centre, bandwidth);
            count = end - start;
            if (count == 0)
            {
                break;
            }

            double previous = centre;
            centre = NumpySum.Mean(sorted.AsSpan(start, count));
            // The iteration check comes after the update, so up to maxIterations + 1 moves are
            // made. The returned count is the size of the window before the last move.
            if (Math.Abs(centre - previous) <= stop || iteration == maxIterations)
            {
                break;
            }

            iteration++;
        }

        return (centre, count);
    }

    private static (int Start, int End) WithinBandwidth(double[] sorted, double centre, double bandwidth)
    {
        // In one dimension the samples within a bandwidth of the centre are a contiguous run
        // of the sorted samples, found in O(log n) rather than O(n).
        int start = LowerBound(sorted, centre - bandwidth);
        // The window is the closed interval [centre − bandwidth, centre + bandwidth]. For sorted
        // [1, 2, 3, 5], centre 2 and bandwidth 1, start is 0 and end is 3, which covers 1, 2 and
        // 3.
        int end = UpperBound(sorted, centre + bandwidth);
        return (start, end);
    }

    /// <summary>
    /// Returns the first index whose value is at least value, or the array length if there is none.
    /// </summary>
    private static int LowerBound(double[] sorted, double value)
    {
        int low = 0;
        int high = sorted.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (sorted[middle] < value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>
    /// Returns the first index whose value is greater than value, or the array length if there is
    /// none.
    /// </summary>
    private static int UpperBound(double[] sorted, double value)
    {
        int low = 0;
        int high = sorted.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (sorted[middle] <= value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }
}

/// <summary>
/// The summation kernel numpy uses: eight strided accumulators over blocks of up to 128,
/// combined by pairwise recursion. The order of additions is the whole of the point.
/// </summary>
internal static class NumpySum
{
    private const int BlockSize = 128;
    public static double Sum(ReadOnlySpan<double> values)
    {
        int n = values.Length;
        if (n < 8)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                sum += values[i];
            }

            return sum;
        }

        if (n <= BlockSize)
        {
            // The eight accumulators start from the first eight values and take whole blocks of
            // eight. The leftover values are added one by one after the accumulators are combined
            // in a fixed tree. For 20 values, indices 0 to 15 are accumulated and indices 16 to 19
            // form the tail.
            Span<double> accumulators = stackalloc double[8] { values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7] };
            int i = 8;
            for (; i < n - (n % 8); i += 8)
            {
                accumulators[0] += values[i + 0];
                accumulators[1] += values[i + 1];
                accumulators[2] += values[i + 2];
                accumulators[3] += values[i + 3];
                accumulators[4] += values[i + 4];
                accumulators[5] += values[i + 5];
                accumulators[6] += values[i + 6];
                accumulators[7] += values[i + 7];
            }

            double result = accumulators[0] + accumulators[1] + (accumulators[2] + accumulators[3]) + (accumulators[4] + accumulators[5] + (accumulators[6] + accumulators[7]));
            for (; i < n; i++)
            {
                result += values[i];
            }

            return result;
        }

        // The half is rounded down to a multiple of the unroll.
        int middle = n / 2;
        // For 200 values, the half is 100, which is rounded down to 96, so the halves are 96 and
        // 104.
        middle -= middle % 8;
        return Sum(values[..middle]) + Sum(values[middle..]);
    }

    public static double Mean(ReadOnlySpan<double> values)
    {
        // An empty span gives NaN.
        return values.IsEmpty ? double.NaN : Sum(values) / values.Length;
    }
}
