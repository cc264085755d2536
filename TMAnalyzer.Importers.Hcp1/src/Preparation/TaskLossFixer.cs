/*
 * Fills gaps in one task's record series. Wherever a record's period is above the threshold, it
 * inserts round(period) - 1 synthetic records before that record, spaced evenly between the
 * neighbouring timestamps and activations, and then copies the record itself. Two public entry
 * points share this walk: one carries a response column, the other carries start and terminate
 * columns, and each calls its own AddOne/AddMany overload, picked by argument count. After the
 * walk the activation counter is renumbered with stride 1 if the inserted values left it
 * non-consecutive, and periods are recomputed from the filled activations. The loop is driven by
 * periods.Length and reads every other span at the same index, so each input span needs at least
 * that many entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Recovers synthetic timestamps for demands that were dropped by the scheduler (task loss).
/// </summary>
public static class TaskLossFixer
{
    /// <summary>
    /// Returns the filled series for the activation/response layout. Each inserted record gets an
    /// interpolated timestamp and activation, response 0, and a counter that continues from the
    /// previous record.
    /// </summary>
    public static TaskLossResult FixWithActivationAndResponse(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> response,
        ReadOnlySpan<long> activationCounter,
        ReadOnlySpan<double> periods,
        double periodMs,
        double frequency,
        double threshold)
    {
        // The capacity is only an initial size for the lists. CountMissing sums the same rounded
        // gap counts as the loop but starts from index 1, and the lists grow if more records
        // arrive.
        int capacity = periods.Length + CountMissing(periods, threshold);
        var retTimeStamps = new List<double>(capacity);
        var retActivation = new List<long>(capacity);
        var retResponse = new List<long>(capacity);
        var retActivationCounter = new List<long>(capacity);

        for (int i = 0; i < periods.Length; i++)
        {
            // A gap counts only when the period is strictly above the threshold. Record i is then
            // preceded by recovered records built from records i - 1 and i, so record i - 1 must
            // exist.
            if (periods[i] > threshold)
            {
                // Number of records inserted before record i: a gap of n periods has lost n - 1
                // jobs. For example, a gap of 4.02 periods rounds to 4 and inserts 3.
                uint count = (uint)(Math.Round(periods[i]) - 1);
                // Math.Round rounds halves to even, so 2.5 periods gives count 1 and takes AddOne,
                // while 3.5 periods gives count 3 and takes AddMany.
                if (count == 1)
                    AddOne(timeStamps, activation, activationCounter, retTimeStamps, retActivation, retResponse, retActivationCounter, i);
                else
                    AddMany(timeStamps, activation, activationCounter, retTimeStamps, retActivation, retResponse, retActivationCounter, i, count);
            }

            // The original record is appended after its recovered predecessors, which keeps the
            // output in time order.
            retTimeStamps.Add(timeStamps[i]);
            retActivation.Add(activation[i]);
            retResponse.Add(response[i]);
            retActivationCounter.Add(activationCounter[i]);
        }

        // The counter ends up as a sequence of consecutive stride-1 values starting
        // at the original counter[0]. Inserted recovered jobs don't carry a physical
        // counter, so the full sequence is reassigned when it is not consecutive.
        var counters = retActivationCounter.ToArray();
        // Counters 5, 6, 8 with one job recovered before the third record become 5, 6, 7, 8, which
        // is consecutive and kept. Counters 5, 6, 7 become 5, 6, 7, 7 and are rewritten as 5, 6,
        // 7, 8. An empty input skips this step.
        if (activationCounter.Length > 0 && !IsConsecutiveFrom(counters, activationCounter[0]))
        {
            long start = activationCounter[0];
            for (int i = 0; i < counters.Length; i++)
                counters[i] = start + i;
        }

        var acts = retActivation.ToArray();
        // Periods are recomputed from the filled activations, so they reflect the inserted records
        // rather than the gaps in the input.
        return new TaskLossResult(
            TimeStamps: retTimeStamps.ToArray(),
            Activation: acts,
            Response: retResponse.ToArray(),
            ActivationCounter: counters,
            Periods: Periods.Get(acts, periodMs, frequency));
    }

    /// <summary>
    /// Runs the same walk for the start/terminate layout. Real records keep their start and
    /// terminate values, while recovered records get start and terminate equal to their activation.
    /// </summary>
    public static StartTerminateTaskLossResult FixWithStartAndTerminate(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> start,
        ReadOnlySpan<long> terminate,
        ReadOnlySpan<long> activationCounter,
        ReadOnlySpan<double> periods,
        double periodMs,
        double frequency,
        double threshold)
    {
        int capacity = periods.Length + CountMissing(periods, threshold);
        var retTimeStamps = new List<double>(capacity);
        var retActivation = new List<long>(capacity);
        var retStart = new List<long>(capacity);
        var retTerminate = new List<long>(capacity);
        var retActivationCounter = new List<long>(capacity);

        for (int i = 0; i < periods.Length; i++)
        {
            if (periods[i] > threshold)
            {
                uint count = (uint)(Math.Round(periods[i]) - 1);
                if (count == 1)
                    AddOne(timeStamps, activation, activationCounter, retTimeStamps, retActivation, retStart, retTerminate, retActivationCounter, i);
                else
                    AddMany(timeStamps, activation, activationCounter, retTimeStamps, retActivation, retStart, retTerminate, retActivationCounter, i, count);
            }

            retTimeStamps.Add(timeStamps[i]);
            retActivation.Add(activation[i]);
            retStart.Add(start[i]);
            retTerminate.Add(terminate[i]);
            retActivationCounter.Add(activationCounter[i]);
        }

        var counters = retActivationCounter.ToArray();
        // Uses the same renumbering rule as the activation/response path, based on the first input
        // counter.
        if (activationCounter.Length > 0 && !IsConsecutiveFrom(counters, activationCounter[0]))
        {
            long shiftStart = activationCounter[0];
            for (int i = 0; i < counters.Length; i++)
                counters[i] = shiftStart + i;
        }

        var acts = retActivation.ToArray();
        return new StartTerminateTaskLossResult(
            TimeStamps: retTimeStamps.ToArray(),
            Activation: acts,
            Start: retStart.ToArray(),
            Terminate: retTerminate.ToArray(),
            ActivationCounter: counters,
            Periods: Periods.Get(acts, periodMs, frequency));
    }

    /// <summary>
    /// Inserts one record at the midpoint of records idx - 1 and idx. The activation is the integer
    /// mean, truncated, so 100 and 301 give 200. That value also serves as start and terminate, so
    /// the recovered record has zero execution time.
    /// </summary>
    private static void AddOne(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retStart,
        List<long> retTerminate,
        List<long> retActivationCounter,
        int idx)
    {
        retTimeStamps.Add((timeStamps[idx] + timeStamps[idx - 1]) / 2.0);

        long recoveredActivation = (activation[idx] + activation[idx - 1]) / 2;
        retActivation.Add(recoveredActivation);
        retStart.Add(recoveredActivation);
        retTerminate.Add(recoveredActivation);

        retActivationCounter.Add(activationCounter[idx - 1] + 1);
    }

    /// <summary>
    /// Inserts count records at equal steps between records idx - 1 and idx. Timestamps use a
    /// double step, but activations use a long step truncated by integer division: activations 100
    /// and 410 with count 2 give a step of 103 and values 203 and 306, so the last gap absorbs the
    /// remainder.
    /// </summary>
    private static void AddMany(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retStart,
        List<long> retTerminate,
        List<long> retActivationCounter,
        int idx,
        uint count)
    {
        double prevTs = timeStamps[idx - 1];
        double tsSpacing = (timeStamps[idx] - prevTs) / (count + 1.0);
        for (int z = 1; z <= count; z++)
            retTimeStamps.Add(z * tsSpacing + prevTs);

        long prevAct = activation[idx - 1];
        long actSpacing = (activation[idx] - prevAct) / (long)(count + 1UL);
        for (int z = 1; z <= count; z++)
        {
            long v = z * actSpacing + prevAct;
            retActivation.Add(v);
            retStart.Add(v);
            retTerminate.Add(v);
        }

        // Counters continue from the previous record, so a previous counter of 9 with count 3
        // gives 10, 11, 12.
        long prevCounter = activationCounter[idx - 1] + 1;
        for (int z = 0; z < count; z++)
            retActivationCounter.Add(prevCounter + z);
    }

    /// <summary>
    /// Sums round(period) - 1 over the periods above the threshold, starting at index 1. The result
    /// is used only to presize the output lists.
    /// </summary>
    private static int CountMissing(ReadOnlySpan<double> periods, double threshold)
    {
        int missing = 0;
        for (int i = 1; i < periods.Length; i++)
        {
            if (periods[i] > threshold)
                missing += (int)Math.Round(periods[i]) - 1;
        }
        return missing;
    }

    /// <summary>
    /// True when values[i] equals start + i for every i, which includes an empty array.
    /// </summary>
    private static bool IsConsecutiveFrom(long[] values, long start)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] != start + i)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Activation/response overload: gives the lost job a midpoint timestamp, the truncated mean
    /// activation and response 0.
    /// </summary>
    private static void AddOne(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retResponse,
        List<long> retActivationCounter,
        int idx)
    {
        retTimeStamps.Add((timeStamps[idx] + timeStamps[idx - 1]) / 2.0);
        retActivation.Add((activation[idx] + activation[idx - 1]) / 2);
        retResponse.Add(0);
        retActivationCounter.Add(activationCounter[idx - 1] + 1);
    }

    /// <summary>
    /// Activation/response overload with the same spacing as the start/terminate version, adding
    /// response 0 for each inserted record.
    /// </summary>
    private static void AddMany(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retResponse,
        List<long> retActivationCounter,
        int idx,
        uint count)
    {
        double prevTs = timeStamps[idx - 1];
        double tsSpacing = (timeStamps[idx] - prevTs) / (count + 1.0);
        for (int z = 1; z <= count; z++)
            retTimeStamps.Add(z * tsSpacing + prevTs);

        long prevAct = activation[idx - 1];
        long actSpacing = (activation[idx] - prevAct) / (long)(count + 1UL);
        for (int z = 1; z <= count; z++)
            retActivation.Add(z * actSpacing + prevAct);

        for (int z = 0; z < count; z++)
            retResponse.Add(0);

        long prevCounter = activationCounter[idx - 1] + 1;
        for (int z = 0; z < count; z++)
            retActivationCounter.Add(prevCounter + z);
    }
}
