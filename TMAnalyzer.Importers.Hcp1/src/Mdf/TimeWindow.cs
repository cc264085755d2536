namespace TMAnalyzer.Importers.Hcp1.Mdf;

/// <summary>
/// A closed time range `[Start, Stop]` used to cut a signal's samples.
/// </summary>
/// <param name="Start">start time</param>
/// <param name="Stop">stop time</param>
public readonly record struct TimeWindow(double Start, double Stop)
{
	/// <summary>
	/// The samples whose timestamp lies inside this window *with a closed
	/// boundary*, `Start` and `Stop` themselves included. Timestamps and
	/// samples must be parallel, as in `MdfSignal`: `Timestamps[i]` is the
	/// timestamp of `Samples[i]`.
	///
	/// Nothing is synthesized at `Start`: the window holds only the samples
	/// recorded in it. One at `Stop` is synthesized, holding the last sample
	/// up to `Stop`, if there is a sample after `Stop` and none exactly at it.
	/// </summary>
	internal (double[] Timestamps, double[] Samples) Apply(
		double[] timestamps, double[] samples)
	{
		// Trailing elements of the longer array are ignored.
		var length = Math.Min(timestamps.Length, samples.Length);

		// Skips every sample before Start; stops at length so a window past the last timestamp
		// leaves start == length.
		var start = 0;
		while (start < length && timestamps[start] < Start)
			start++;

		// end starts at start, so a window with Stop below Start yields an empty range rather than
		// a negative count.
		var end = start;
		while (end < length && timestamps[end] <= Stop)
			end++;

		// end > 0 keeps end - 1 in range; end < length means some sample lies after Stop.
		var synthesizeEnd = end < length && end > 0
			&& timestamps[end - 1] != Stop;

		var count = end - start;
		if (!synthesizeEnd)
		{
			// Nothing synthesized: the subrange, or the inputs themselves
			// when the subrange covers both of them whole.
			if (count == timestamps.Length && count == samples.Length)
				return (timestamps, samples);

			return (
				timestamps[start..end],
				samples[start..end]);
		}

		// Only the sample at Stop is synthesized here; the early return took every other case.
		// Example: timestamps 0,1,2,3 with window [0.5, 2.5] keep 1,2 and add 2.5, three samples.
		var newTimestamps = new double[count + 1];
		var newSamples = new double[count + 1];
		Array.Copy(timestamps, start, newTimestamps, 0, count);
		Array.Copy(samples, start, newSamples, 0, count);
		newTimestamps[count] = Stop;
		// end - 1 is the last sample at or before Stop, which lies before Start when count is 0.
		newSamples[count] = samples[end - 1];

		return (newTimestamps, newSamples);
	}
}
