/*
 * Collapses each run of consecutive equal activation values into a single row across all parallel
 * columns. Within a run, the loop counts how often each response value (or terminate value)
 * appears and remembers the index where it first appeared. When the activation changes, and once
 * more after the loop, PushRepresentative emits the row at the first index of the most frequent
 * value. The same activation appearing again after a different one starts a new run and yields a
 * second row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TMAnalyzer.Importers.Hcp1.Preparation;

/// <summary>
/// Parallel columns where element k of every array belongs to the same observation.
/// </summary>
public readonly record struct ActivationResponseSeries(
    double[] TimeStamps, 
    long[] Activation, 
    long[] Response,
    long[] ActivationCounter);

public readonly record struct StartTerminateSeries(
    double[] TimeStamps, 
    long[] Activation, 
    long[] Start,
    long[] Terminate,
    long[] ActivationCounter);

public static class DuplicateFilter
{
    // remove duplicated activation observations
    public static ActivationResponseSeries FilterByActivationAndResponse(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> response,
        ReadOnlySpan<long> activationCounter)
    {
        var retTimeStamps     = new List<double>();
        var retActivation     = new List<long>();
        var retResponse       = new List<long>();
        var retActivationCounter = new List<long>();
        // Maps a response value to its count in the current run and the index of its first
        // occurrence; that index selects the row emitted.
        var seen = new Dictionary<long, (int Count, int Index)>();
        // Null before the first row, so the first row always opens a run.
        long? lastAct  = null;
        // Rows past the shorter of the two arrays are ignored; timeStamps and activationCounter
        // are read at chosen indices and must be at least this long.
        var horizon  = Math.Min(activation.Length, response.Length);
        for(var i = 0; i < horizon; i++)
        {
            var a = activation[i];
            var r = response[i];
            // Example: activations 7,7,7,8 with responses 3,4,4,9 tally 3→(1,0) and 4→(2,1); the 8
            // flushes row 1, and row 3 is flushed after the loop.
            if(lastAct is { } prev && prev == a)
            {
                if(seen.TryGetValue(r, out var tup))
                    seen[r] = (tup.Count + 1, tup.Index);
                else
                    seen[r] = (1, i);
            }
            else
            {
                if(seen.Count > 0)
                {
                    PushRepresentative(timeStamps, activation, response,
                        activationCounter, retTimeStamps, retActivation,
                        retResponse, retActivationCounter, seen);
                    // Without clearing, counts from the previous run would compete in the next
                    // one.
                    seen.Clear();
                }
                // Start a new run.
                lastAct  = a;
                seen[r]  = (1, i);
            }
        }
        // The final run has no later activation change to trigger its flush.
        if(seen.Count > 0)
        {
            PushRepresentative(timeStamps, activation, response,
                activationCounter, retTimeStamps, retActivation,
                retResponse, retActivationCounter, seen);
        }
        return new ActivationResponseSeries(
            retTimeStamps.ToArray(),
            retActivation.ToArray(),
            retResponse.ToArray(),
            retActivationCounter.ToArray());
    }

    // remove duplicated activation observations
    public static StartTerminateSeries FilterByStartAndTerminate(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> start,
        ReadOnlySpan<long> terminate,
        ReadOnlySpan<long> activationCounter)
    {
        var retTimeStamps = new List<double>();
        var retActivation = new List<long>();
        var retStart      = new List<long>();
        var retTerminate  = new List<long>();
        var retActivationCounter= new List<long>();
        var seen = new Dictionary<long, (int Count, int Index)>();
        long? lastAct = null;
        // Runs are tallied by terminate value; start is only copied from the chosen row.
        var horizon = Math.Min(activation.Length, terminate.Length);
        for(var i = 0; i < horizon; i++)
        {
            var a = activation[i];
            var t = terminate[i];
            if(lastAct is { } prev && prev == a)
            {
                if(seen.TryGetValue(t, out var tup))
                    seen[t] = (tup.Count+1, tup.Index);
                else
                    seen[t] = (1, i);
            }
            else
            {
                if(seen.Count > 0)
                {
                    PushRepresentative(timeStamps, activation, start, terminate,
                        activationCounter, retTimeStamps, retActivation,
                        retStart, retTerminate, retActivationCounter, seen);
                    seen.Clear();
                }
                lastAct = a;
                seen[t] = (1, i);
            }
        }
        if(seen.Count > 0)
        {
            PushRepresentative(timeStamps, activation, start, terminate,
                activationCounter, retTimeStamps, retActivation, retStart,
                retTerminate, retActivationCounter, seen);
        }
        return new StartTerminateSeries(
            retTimeStamps.ToArray(),
            retActivation.ToArray(),
            retStart.ToArray(),
            retTerminate.ToArray(),
            retActivationCounter.ToArray());
    }

    // Given the dictionary `seen`, pick the entry with the highest Count (lowest Index on ties),
    // and append exactly one tuple to each of retTimeStamps, retActivation, retResponse.
    private static void PushRepresentative(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> response,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retResponse,
        List<long> retActivationCounter,
        Dictionary<long, (int Count, int Index)> seen)
    {
        // Find the pair (r, tup) with the highest tup.Count
        var maxCount  = -1;
        var bestIndex = -1;
        foreach(var tup in seen.Values)
        {
            // maxCount starts at -1, so the first entry is always taken. Ties go to the lower
            // first index, and first indices differ between values, so the choice does not depend
            // on dictionary order.
            if(tup.Count > maxCount || (tup.Count == maxCount && tup.Index < bestIndex))
            {
                maxCount  = tup.Count;
                bestIndex = tup.Index;
            }
        }
        if(bestIndex < 0)
            return; // (This shouldn’t happen, since seen.Count > 0 in practice.)
        // The row written is the first occurrence of the winning value, so its timestamp is the
        // earliest in the run for that value.
        retTimeStamps.Add(timeStamps[bestIndex]);
        retActivation.Add(activation[bestIndex]);
        retResponse.Add(response[bestIndex]);
        retActivationCounter.Add(activationCounter[bestIndex]);
    }

    /// <summary>
    /// Same choice rule as the response overload; both copies must stay in step so the two filters
    /// select rows alike.
    /// </summary>
    private static void PushRepresentative(
        ReadOnlySpan<double> timeStamps,
        ReadOnlySpan<long> activation,
        ReadOnlySpan<long> start,
        ReadOnlySpan<long> terminate,
        ReadOnlySpan<long> activationCounter,
        List<double> retTimeStamps,
        List<long> retActivation,
        List<long> retStart,
        List<long> retTerminate,
        List<long> retActivationCounter,
        Dictionary<long, (int Count, int Index)> seen)
    {
        // Find the pair (r, tup) with the highest tup.Count
        var maxCount  = -1;
        var bestIndex = -1;
        foreach(var tup in seen.Values)
        {
            if(tup.Count > maxCount || (tup.Count == maxCount && tup.Index < bestIndex))
            {
                maxCount  = tup.Count;
                bestIndex = tup.Index;
            }
        }
        if(bestIndex < 0)
            return; // (This shouldn’t happen, since seen.Count > 0 in practice.)
        retTimeStamps.Add(timeStamps[bestIndex]);
        retActivation.Add(activation[bestIndex]);
        retStart.Add(start[bestIndex]);
        retTerminate.Add(terminate[bestIndex]);
        retActivationCounter.Add(activationCounter[bestIndex]);
    }
}
