/*
 * Runs one task's records through the preparation steps in a fixed order: duplicate filtering,
 * wrap correction of activations (and of start/terminate), wrap correction and positive shift of
 * the counter, period computation, task loss recovery when Periods.IsTaskLoss reports it, and
 * finally subtraction of shiftValue from the time values. Each step replaces or changes the arrays
 * that the next step reads, so the order matters; for example, the shift comes after recovery so
 * that inserted records are shifted too. The start/terminate variant also derives response from
 * terminate minus activation and returns the corrected start values.
 */
using System;
using TMAnalyzer.Model;

namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// End-to-end per-task preparation pipeline: duplicate filtering, overflow
/// correction, task loss recovery and activation decrement.
/// </summary>
public static class TaskPreparer
{
    /// <summary>
    /// Equals 2^32 and is the wrap size passed to UpdateOverflow and ShiftToPositive for
    /// activations, start, terminate and the counter.
    /// </summary>
    private const long CounterOverflow = 4294967296L;

    public static PreparedTask PrepareWithActivationAndResponse(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> response,
        ReadOnlySpan<long> activationCounter,
        bool pseudoPeriodic,
        double periodMs,
        long shiftValue,
        double frequency,
        double threshold)
    {
        // Checked on the raw counter before duplicate filtering. A single negative value turns off
        // counter wrap correction and, in this method, replaces the final counter with its indices
        // 0 to n - 1.
        bool hadNegativeBefore = ContainsNegative(activationCounter);

        var filtered = DuplicateFilter.FilterByActivationAndResponse(
            timeStamps, activation, response, activationCounter);

        double[] ts = filtered.TimeStamps;
        long[] acts = filtered.Activation;
        long[] resp = filtered.Response;
        long[] counter = filtered.ActivationCounter;

        ArrayOps.UpdateOverflow(acts, CounterOverflow);
        if (!hadNegativeBefore)
        {
            ArrayOps.UpdateOverflow(counter, CounterOverflow);
            ArrayOps.ShiftToPositive(counter, CounterOverflow);
        }

        // Periods come from the wrap-corrected activations, and task loss is judged on them before
        // any shift is applied.
        double[] periods = Periods.Get(acts, periodMs, frequency);
        if (Periods.IsTaskLoss(periods, pseudoPeriodic, threshold))
        {
            var fixedLoss = TaskLossFixer.FixWithActivationAndResponse(
                ts, acts, resp, counter, periods, periodMs, frequency, threshold);

            ts = fixedLoss.TimeStamps;
            acts = fixedLoss.Activation;
            resp = fixedLoss.Response;
            counter = fixedLoss.ActivationCounter;
            periods = fixedLoss.Periods;
        }

        // Subtracting shiftValue after recovery also moves the inserted activations onto the
        // reference clock.
        ArrayOps.DecrementArray(acts, shiftValue);

        if (hadNegativeBefore)
        {
            counter = new long[counter.Length];
            for (int i = 0; i < counter.Length; i++)
                counter[i] = i;
        }

        return new PreparedTask(ts, acts, resp, counter, periods);
    }

    public static PreparedTask PrepareWithStartAndTerminate(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> start,
        ReadOnlySpan<long> terminate,
        ReadOnlySpan<long> activationCounter,
        bool pseudoPeriodic,
        double periodMs,
        long shiftValue,
        double frequency,
        double threshold)
    {
        bool hadNegativeBefore = ContainsNegative(activationCounter);

        var filtered = DuplicateFilter.FilterByStartAndTerminate(
            timeStamps, activation, start, terminate, activationCounter);

        double[] ts = filtered.TimeStamps;
        long[] acts = filtered.Activation;
        long[] st = filtered.Start;
        long[] term = filtered.Terminate;
        long[] counter = filtered.ActivationCounter;

        ArrayOps.UpdateOverflow(acts, CounterOverflow);
        // Start and terminate get the same wrap correction as activation so that all stay on one
        // time base.
        ArrayOps.UpdateOverflow(st, CounterOverflow);
        ArrayOps.UpdateOverflow(term, CounterOverflow);
        // When the raw counter had a negative value, counter correction is skipped and the counter
        // is used as filtered.
        if (!hadNegativeBefore)
        {
            ArrayOps.UpdateOverflow(counter, CounterOverflow);
            ArrayOps.ShiftToPositive(counter, CounterOverflow);
        }

        double[] periods = Periods.Get(acts, periodMs, frequency);
        if (Periods.IsTaskLoss(periods, pseudoPeriodic, threshold))
        {
            var fixedLoss = TaskLossFixer.FixWithStartAndTerminate(
                ts, acts, st, term, counter, periods, periodMs, frequency, threshold);

            ts = fixedLoss.TimeStamps;
            acts = fixedLoss.Activation;
            st = fixedLoss.Start;
            term = fixedLoss.Terminate;
            counter = fixedLoss.ActivationCounter;
            periods = fixedLoss.Periods;
        }

        // Activation, start and terminate are moved onto the reference clock, as activations are in
        // the activation/response pipeline. Response is derived here as terminate minus activation.
        ArrayOps.DecrementArray(acts, shiftValue);
        ArrayOps.DecrementArray(st, shiftValue);
        ArrayOps.DecrementArray(term, shiftValue);
        // Both arrays were decremented by the same shiftValue, so the shift cancels: activation
        // 1000 and terminate 1250 with a shift of 200 give response 250. Recovered records give 0.
        var response = new long[acts.Length];
        for (int i = 0; i < acts.Length; i++)
            response[i] = term[i] - acts[i];

        return new PreparedTask(ts, acts, response, counter, periods, st);
    }

    /// <summary>
    /// Returns true at the first negative value and false for an empty span.
    /// </summary>
    private static bool ContainsNegative(ReadOnlySpan<long> values)
    {
        foreach (var v in values)
        {
            if (v < 0) return true;
        }
        return false;
    }
}
