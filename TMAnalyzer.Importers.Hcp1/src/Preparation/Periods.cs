using System;
namespace TMAnalyzer.Importers.Hcp1.Preparation;
public static class Periods
{
    // compute periods
    public static double[] Get(ReadOnlySpan<long> activations, double periodMs, double frequency)
    {
        // at least one element to avoid empty arrays
        var periods = new double[Math.Max(activations.Length,1)];
        periods[0] = 0;
        // compute period
        // formula = (actChange/F) / (T/1000)
        var scale = frequency * periodMs / 1000;
        for(var i = 1; i < activations.Length; i++)
            periods[i] = (activations[i] - activations[i-1]) / scale;
        // correction for empty arrays
        return activations.Length == 0 ? [0] : periods;
    }
    // check if any period is greater than configured threshold
    public static bool IsTaskLoss(ReadOnlySpan<double> periods, bool pseudoPeriodic, double threshold)
    {
        if(pseudoPeriodic)
            return false;
        // Starts at 1 because periods[0] is a placeholder zero, not a measured interval.
        for(var i = 1; i < periods.Length; i++)
            if(periods[i] > threshold)
                return true;
        return false;
    }
}

public readonly record struct TaskLossResult(
    double[] TimeStamps,
    long[] Activation,
    long[] Response,
    long[] ActivationCounter,
    double[] Periods);
    public readonly record struct StartTerminateTaskLossResult(
    double[] TimeStamps,
    long[] Activation,
    long[] Start,
    long[] Terminate,
    long[] ActivationCounter,
    double[] Periods);
