using TMAnalyzer.Importers.Hcp1.Analysis;
using TMAnalyzer.Importers.Hcp1.Mdf;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>Interruptions, the hyperperiod split and the bus alignment.</summary>
public sealed class AnalysisTests
{
    // start, terminate, priority, counter, task id, activation
    private static long[] Window(long start, long end, long priority, long counter, long task) => [start, end, priority, counter, task, start, end - start];

    private static Dictionary<long, SortedDictionary<long, long[]>> Net(IEnumerable<long[]> stretches)
    {
        var net = new Dictionary<long, SortedDictionary<long, long[]>>();
        IntervalIntersector.ComputeNet(stretches.ToList(), net);
        return net;
    }

    [Fact]
    public void HigherPriorityWindowsAreCutOutOfLowerOnes()
    {
        // task 1 (low) from 0 to 100, task 2 (high) from 20 to 30 and from 90 to 120
        var net = Net(IntervalIntersector.Intersect([Window(0, 100, 1, 5, 1), Window(20, 30, 9, 1, 2), Window(90, 120, 9, 2, 2)]));
        Assert.Equal([5, 0, 80, 0], net[1][5]);
        Assert.Equal([1, 20, 10, 20], net[2][1]);
        Assert.Equal(30, net[2][2][2]);

        // tasks 2 and 3 are released together at 40 while task 1 runs: task 3 starts when task 2 ends
        net = Net(IntervalIntersector.Intersect([Window(0, 100, 1, 5, 1), Window(40, 50, 9, 1, 2), Window(40, 70, 5, 1, 3)]));
        Assert.Equal([1, 50, 20, 40], net[3][1]);

        var twice = Assert.Throws<InvalidOperationException>(() => IntervalIntersector.Intersect([Window(0, 10, 1, 1, 1), Window(0, 10, 1, 2, 1)]));
        Assert.EndsWith("The same activation was measured twice.", twice.Message);
    }

    [Fact]
    public void NestedWindowsLoseOnlyWhatStartsDirectlyInsideThem()
    {
        var net = new Dictionary<long, SortedDictionary<long, long[]>>();
        IntervalIntersector.IntersectNested([Window(0, 100, 1, 1, 1), Window(10, 30, 5, 1, 2), Window(15, 20, 9, 1, 3), Window(200, 210, 1, 2, 1),
            Window(300, 310, 9, 2, 3), Window(310, 330, 1, 3, 1), Window(500, 600, 1, 4, 1), Window(500, 520, 9, 3, 3)], net);
        Assert.Equal(80, net[1][1][2]);
        Assert.Equal(15, net[2][1][2]);
        Assert.Equal(5, net[3][1][2]);
        Assert.Equal(10, net[1][2][2]);
        // task 1 starts where task 3 terminates: back to back, both keep their runtimes
        Assert.Equal((10, 20), (net[3][2][2], net[1][3][2]));
        // task 3 starts with task 1 at 500: it is nested in task 1, not task 1 in it
        Assert.Equal((80, 20), (net[1][4][2], net[3][3][2]));

        Assert.Throws<InvalidOperationException>(() => IntervalIntersector.IntersectNested([Window(0, 10, 1, 1, 1), Window(0, 20, 1, 1, 2)], []));
    }

    [Fact]
    public void MissingExecutionsAreFilledUnlessTheCounterSpanIsImpossible()
    {
        var net = Net([Window(0, 10, 1, 1, 1), Window(20, 30, 1, 2, 1), Window(40, 50, 1, 5, 1), Window(0, 5, 1, 1, 2), Window(10, 15, 1, 5000, 2)]);
        Assert.Equal([2L], IntervalIntersector.FixMissingExecutions(net));
        Assert.Equal([1, 2, 3, 4, 5], net[1].Keys);
        Assert.Equal([3, 0, 0, 0], net[1][3]);
        Assert.Equal(2, net[2].Count);

        // a counter that failed its plausibility test keys the jobs by index: the gap-filled job 1 gets its measured activation
        var prepared = new PreparedTask([1, 2, 3], [0, 100, 200], [10, 0, 10], [-1, -1, -1], [0, 1, 1]);
        var filled = InterruptionComputer.Compute(new Dictionary<int, PreparedTask> { [1] = prepared }, new Dictionary<int, TaskPlacement> { [1] = new(0, 1) });
        Assert.Equal(new NetExecution(1, 100, 0, 100), filled[1][1]);
    }

    private static long[][] Rows(long first, long period, int count, long counter = 1) =>
        Enumerable.Range(0, count).Select(k => new long[] { counter + k, first + k * period, 5, first + k * period }).ToArray();

    [Fact]
    public void HyperperiodsStartWhereTheSyncChainBeginsAndTakeWholePeriods()
    {
        // task 1: 10-tick periodic root; task 2: the 20-tick sync task, triggered by task 1; task 3 starts late; task 4 pseudo-periodic; task 5 periodic without rows
        var tasks = new Dictionary<int, long[][]>
        {
            [1] = Rows(100, 10, 20), [2] = Rows(102, 20, 10), [3] = Rows(125, 10, 17), [4] = [[1, 101, 3, 101], [2, 133, 3, 133], [3, 141, 3, 141], [4, 177, 3, 177]], [5] = []
        };
        var info = new Dictionary<int, HyperperiodTaskInfo>
        {
            [1] = new(10, false, []), [2] = new(20, false, [[1, 1, 0]]), [3] = new(10, false, []), [4] = new(0, true, []), [5] = new(10, false, [])
        };

        // sync row 1 is at 122, its trigger at 120; task 3 has nothing before it, so the next sync row (142 -> 140) is taken
        Assert.Equal(140, HyperperiodSplitter.FirstActivationTick(tasks, info, 2));
        Assert.Null(HyperperiodSplitter.FirstActivationTick(tasks, info, 9));

        var cycles = new Dictionary<long, long> { [3] = 7 };
        var hyperperiods = HyperperiodSplitter.Split(tasks, info, cycles, new Dictionary<long, long>(), new Dictionary<int, SortedDictionary<long, long>>(), 2, 2, 20, 1000)!;
        // 20-tick hyperperiods from 140; task 3's rows fill 7 windows, the last of which only closes the one before it
        Assert.Equal(6, hyperperiods.Count);
        Hyperperiod first = hyperperiods[0];
        Assert.Equal([0, 10], first.Tasks[1].Select(r => r[3]));
        Assert.Equal([2], first.Tasks[2].Select(r => r[3]));
        Assert.Equal([1], first.Tasks[4].Select(r => r[3]));
        Assert.Equal([17], hyperperiods[1].Tasks[4].Select(r => r[3]));
        // the sync task is the PDU reference here: its job 3 has cycle 7, job 4 none
        Assert.Equal([7L], first.CycleCounters);
        Assert.Equal([-1L], hyperperiods[1].CycleCounters);
        Assert.Equal((0L, 0L), (first.DiffHyperperiod, hyperperiods[1].DiffHyperperiod));
    }

    private static MdfSignal Signal(double[] time, double[] samples) => new() { Name = "s", Timestamps = time, Samples = samples };

    [Fact]
    public void BusSignalsAreMatchedToThePduReferenceJobsByTime()
    {
        var pdu = new PduReferenceSeries([1, 2, 3], [1000, 2000, 3000], [11, 12, 13]);

        Assert.Equal(new SortedDictionary<long, long> { [11] = 4, [12] = -1, [13] = 6 }, PduAlignment.Cycles(Signal([1, 2.5, 3], [4, 5, 6]), pdu));
        Assert.All(PduAlignment.Cycles(null!, pdu).Values, c => Assert.Equal(0, c));

        // offsets come in macroticks; a NaN takes the default, a job without sample gets none
        var offsets = PduAlignment.FlexRayOffsets(Signal([1, 2], [10, double.NaN]), pdu, 77);
        Assert.Equal(new SortedDictionary<long, long> { [11] = 1899, [12] = 77 }, offsets);

        var checkpoints = PduAlignment.Checkpoints([(5, Signal([1, 2, 3], [3.7, 1, 1]))], pdu, offsets);
        // 3 macroticks after the job's progress (activation less offset): 569 + 1000 - 1899
        Assert.Equal(new SortedDictionary<long, long> { [11] = -330, [12] = 2112 }, checkpoints[5]);
    }
}
