/*
 * These tests drive TaskPreparer and ProcessorSync directly with small hand-built series, and
 * check the expected output of each. Preparing a task collapses repeated samples, removes the
 * processor's shift and unwraps 32-bit tick counters. It also fills in lost jobs and derives each
 * job's period. Synchronising has two steps: picking one activation signal for each processor,
 * then taking each processor's clock shift from its dominant tick difference to the reference
 * processor.
 */
using TMAnalyzer.Importers.Hcp1.Analysis;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>Preparing a task's series and aligning the processors.</summary>
public sealed class PreparationTests
{
    // 1 ms at 100 kHz: 100 ticks a period
    private const double Frequency = 100_000;

    [Fact]
    public void RepeatedSamplesOfAJobCollapseToTheMajorityResponse()
    {
        // Three samples share activation 100, so they are one job: the survivor takes its response
        // from the majority, with 7 winning two to one over 5.
        PreparedTask task = TaskPreparer.PrepareWithActivationAndResponse(
            [0.1, 0.2, 0.3, 0.4, 0.5], [100, 100, 100, 200, 300], [5, 7, 7, 6, 6], [1, 1, 1, 2, 3],
            pseudoPeriodic: false, periodMs: 1, shiftValue: 40, Frequency, threshold: 1.5);

        // The survivors sit at 0.2, 0.4 and 0.5, so the collapsed job keeps the timestamp of a
        // sample that carried the majority response 7.
        Assert.Equal([0.2, 0.4, 0.5], task.TimeStamps);
        Assert.Equal([7, 6, 6], task.Response);
        // the processor's shift is taken off the activations only
        Assert.Equal([60, 160, 260], task.Activation);
        // The first job has no predecessor and gets period 0. Each later one is 100 ticks after
        // the last, which is one 100-tick period.
        Assert.Equal([0, 1, 1], task.Periods);
    }

    [Fact]
    public void LostJobsAreFilledInAndWrappedCountersUnwound()
    {
        // 2^32, the point at which the recorded tick counter rolls over to zero.
        const long wrap = 1L << 32;
        // the third job is lost, and the tick counter wraps before the last one
        PreparedTask task = TaskPreparer.PrepareWithActivationAndResponse(
            [1, 2, 4, 5], [wrap - 300, wrap - 200, 0, 100], [5, 5, 5, 5], [7, 8, 10, 11],
            pseudoPeriodic: false, periodMs: 1, shiftValue: 0, Frequency, threshold: 1.5);

        // The third job is inserted one period after wrap-200. The recorded 0 and 100 come after
        // the rollover and are lifted by 2^32.
        Assert.Equal([wrap - 300, wrap - 200, wrap - 100, wrap, wrap + 100], task.Activation);
        // The inserted job has no measurement, so its response is 0.
        Assert.Equal([5, 5, 0, 5, 5], task.Response);
        Assert.Equal([1, 2, 3, 4, 5], task.TimeStamps);
        // The counter jumped from 8 to 10 in the input, and the inserted job takes the 9 between
        // them.
        Assert.Equal([7, 8, 9, 10, 11], task.ActivationCounter);
        Assert.All(task.Periods.Skip(1), p => Assert.Equal(1, p));

        // three jobs lost in a row: a gap of 4 periods gets 3 jobs, one period apart
        task = TaskPreparer.PrepareWithActivationAndResponse([1, 2, 6, 7], [0, 100, 500, 600], [5, 5, 5, 5], [1, 2, 6, 7],
            pseudoPeriodic: false, periodMs: 1, shiftValue: 0, Frequency, threshold: 1.5);
        // A gap of 400 ticks from 100 to 500 is four 100-tick periods, so jobs are inserted at
        // 200, 300 and 400.
        Assert.Equal([0, 100, 200, 300, 400, 500, 600], task.Activation);
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], task.ActivationCounter);

        // a pseudo-periodic task keeps its gaps; negative counters are replaced by the job index
        task = TaskPreparer.PrepareWithActivationAndResponse([1, 2, 4], [0, 100, 300], [5, 5, 5], [-1, -1, -1],
            pseudoPeriodic: true, periodMs: 1, shiftValue: 0, Frequency, threshold: 1.5);
        // The 200-tick gap is left as it stands here, where the same gap would gain a job for a
        // periodic task.
        Assert.Equal([0, 100, 300], task.Activation);
        Assert.Equal([0, 1, 2], task.ActivationCounter);
    }

    [Fact]
    public void EachProcessorIsSynchronisedOnAConfiguredSignalOrAnUnchained1msTask()
    {
        // Processor 0's configured signal is among the recorded channels. Processor 1's "Gone.Act"
        // is not, so it needs a substitute.
        var configured = new Dictionary<int, ActivationReference> { [0] = new(0, "Sync0.Act", 700, "FETK:1"), [1] = new(1, "Gone.Act", 0, "FETK:2") };
        // Only Fast.Act may stand in. Slow.Act has a 2 ms period, and the other two differ from it
        // in one of the two flags.
        SyncCandidateTask[] candidates =
        [
            new(1, 1.0, true, true, "Chained.Act"), new(1, 2.0, true, false, "Slow.Act"),
            new(1, 1.0, false, false, "Unmeasured.Act"), new(1, 1.0, true, false, "Fast.Act", "Fast.Start")
        ];
        HashSet<string> channels = ["Sync0.Act", "Chained.Act", "Slow.Act", "Unmeasured.Act", "Fast.Act", "Fast.Start"];

        // Processor 1 appears twice in the list and still yields a single entry.
        var resolved = ProcessorSync.ResolveActivationSignals([1, 0, 1], configured, candidates, channels.Contains);
        Assert.Equal(configured[0], resolved[0]);
        // The substitute keeps the configured processor's offset and device, and only the signal
        // name changes.
        Assert.Equal(new ActivationReference(1, "Fast.Act", 0, "FETK:2"), resolved[1]);
        // In start/terminate mode the candidate's start channel is used instead of its activation
        // channel.
        Assert.Equal("Fast.Start", ProcessorSync.ResolveActivationSignals([1], configured, candidates, channels.Contains, Hcp1DataMode.StartTerminate)[1].Signal);

        // Processor 2 has neither a configured entry nor any candidate.
        var error = Assert.Throws<InvalidOperationException>(() => ProcessorSync.ResolveActivationSignals([2], configured, candidates, channels.Contains));
        Assert.StartsWith("Processor 2 has no synchronisation signal", error.Message);
    }

    [Fact]
    public void TheShiftIsTheDominantClockDifference()
    {
        // uC2's clock runs 1000 ticks ahead; two of its samples were matched across a glitch
        double[] time = [1, 2, 3, 4, 5, 6, 7, 8];
        long[] reference = [100, 200, 300, 400, 500, 600, 700, 800];
        // Subject minus reference gives 1000 six times (one of them 1002) and 9000 twice. The 1000
        // cluster dominates, so the outliers are ignored.
        long[] subject = [1100, 1200, 1302, 1400, 1500, 9600, 1700, 9800];
        var references = new Dictionary<int, ActivationReference> { [0] = new(0, "a", 0, "x"), [1] = new(1, "b", 0, "y") };
        var series = new Dictionary<int, ActivationSeries> { [0] = new(time, reference), [1] = new(time, subject) };

        Assert.Equal(new Dictionary<int, long> { [0] = 0, [1] = 1000 }, ProcessorSync.ComputeShiftValues(references, series, 0, [], "center"));
        // the mean of the dominant cluster, over the reference's slice only
        Assert.Equal(1000, ProcessorSync.ComputeShiftValues(references, series, 0, [(2.5, 5)], "mean")[1]);
        // Six values lie near 1000 against two near 4000, and the centre of the larger cluster is
        // 1000.
        Assert.Equal(1000, ProcessorSync.DominantOffset([1000, 1002, 998, 1000, 1001, 999, 4000, 4001], "center"));

        // Processor 1 has no samples to match against the reference, so no shift can be taken.
        var apart = new Dictionary<int, ActivationSeries> { [0] = new([1, 2], [1, 2]), [1] = new([], []) };
        Assert.Throws<InvalidOperationException>(() => ProcessorSync.ComputeShiftValues(references, apart, 0, [], "center"));
    }
}
