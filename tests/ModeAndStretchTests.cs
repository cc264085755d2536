using Newtonsoft.Json.Linq;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp1.Preparation;

namespace TMAnalyzer.Importers.Hcp1.Tests;

public sealed class ModeAndStretchTests : TempDirectoryTest
{
    [Fact]
    public void StartTerminateModeReadsTheStartTimes()
    {
        var recording = TestRecording.TwoProcessors();
        // both 32-bit tick counters wrap about 30 ms into the recording
        recording = new TestRecording { Tasks = recording.Tasks, Sync = 2, PduReference = 3, StartTimes = true, ClockOffsets = [(1L << 32) - 3_000_000, (1L << 32) - 2_876_543] };
        (string mdf, _) = recording.Write(_dir);

        ImportResult result = ImportTests.Import(mdf, new Dictionary<string, string> { ["mode"] = "st" });
        Assert.All(result.BinFiles, bin => Assert.All(ImportTests.ReadBin(bin).Tasks[1], row => Assert.Equal(5_000, row[2])));

        Assert.True(result.BinFiles.Count >= 2, string.Join("\n", result.Warnings));
        var (_, _, tasks) = ImportTests.ReadBin(result.BinFiles[0]);
        // the start is the recorded start time, on the hyperperiod's scale like the activation
        Assert.All(tasks[1], row => Assert.Equal(row[3], row[1]));
        Assert.All(tasks[1], row => Assert.Equal(5_000, row[2]));
        Assert.Equal(25_000, Assert.Single(tasks[2])[2]);
        // uC2's clock runs 123457 ticks apart: its 1 ms task lands on uC1's, start and activation alike
        Assert.Equal(tasks[1].Select(r => (r[1], r[3])), tasks[4].Select(r => (r[1], r[3])));
    }

    [Fact]
    public void AnUnknownModeStopsTheImport()
    {
        (string mdf, _) = TestRecording.TwoProcessors().Write(_dir);

        var error = Assert.Throws<ArgumentException>(() => ImportTests.Import(mdf, new Dictionary<string, string> { ["mode"] = "xy" }));
        Assert.Equal("Unknown measurement mode \"xy\"; expected \"ar\" or \"st\".", error.Message);
    }

    [Fact]
    public void GivenStretchesAreImportedAsOneSequence()
    {
        (string mdf, _) = TestRecording.TwoProcessors(durationMs: 100).Write(_dir);

        ImportResult result = ImportTests.Import(mdf, new Dictionary<string, string> { ["slices"] = "[0,0.05]; [0.05,0.1]" });

        Assert.Contains("the recording is not continuous; it was cut into 2 stretches: [0,0.05], [0.05,0.1]", result.Warnings);
        string first = Assert.Single(result.Warnings, w => w.StartsWith("[0,0.05]: ") && w.Contains("hyperperiod(s)"));
        string second = Assert.Single(result.Warnings, w => w.StartsWith("[0.05,0.1]: ") && w.Contains("hyperperiod(s)"));
        int firstCount = int.Parse(first.Split(' ')[1]);
        Assert.Equal($"[0.05,0.1]: {result.BinFiles.Count - firstCount} hyperperiod(s), written as data_{firstCount} to data_{result.BinFiles.Count - 1}", second);
        Assert.True(firstCount >= 1 && result.BinFiles.Count > firstCount);
    }

    [Fact]
    public void AutomaticSlicingCutsAtTheGapOfThePduReferenceTask()
    {
        var recording = TestRecording.TwoProcessors();
        (string mdf, _) = new TestRecording { Tasks = recording.Tasks, Sync = 2, PduReference = 3, DurationMs = 110, Holes = [(45, 60.5)] }.Write(_dir);

        ImportResult result = ImportTests.Import(mdf, new Dictionary<string, string> { ["autoslice"] = "true", ["slices"] = "[0,1]" });

        // the PDU reference task's last job before the gap ends at 40.71 ms, its first after it at 60.71 ms
        Assert.Contains("the recording is not continuous; it was cut into 2 stretches: ]-inf,0.04071[, ]0.06071,inf[", result.Warnings);
        Assert.Equal(2, result.Warnings.Count(w => w.Contains("hyperperiod(s), written as")));
        // the 10 ms sync task resumes later, at 70.1 ms: the stretch holds only the jobs recorded
        // in it, and its first hyperperiod starts with the 1 ms job 80 at 79.2 ms
        var (_, _, tasks) = ImportTests.ReadBin(result.BinFiles[1]);
        Assert.Equal(Enumerable.Range(80, 10).Select(c => ((long)c, (c - 80) * 100_000L, 5_000L)), tasks[1].Select(r => (r[0], r[3], r[2])));
        Assert.Equal([9, 90_000, 25_000, 90_000], Assert.Single(tasks[2]));
    }

    private static TestRecording Drifting(JObject displacement, Func<int, double> delayMs) => new()
    {
        Sync = 2, PduReference = 3, ScheduleDisplacement = displacement,
        Tasks = [.. TestRecording.TwoProcessors().Tasks, new SimTask(5, "OS_Late_1ms_Task", 0, 2, 9, 1, 2_000, PhaseMs: 0.6, DelayMs: delayMs)]
    };

    [Fact]
    public void ScheduleDisplacementWarnsOrAborts()
    {
        // a 1 ms task that runs 2 % slow crosses the end of the hyperperiod after a few of them
        var distance = new JObject { ["method"] = "distance", ["distance"] = 0, ["action"] = "warn" };
        (string mdf, _) = Drifting(distance, k => 0.02 * k).Write(_dir);
        ImportResult result = ImportTests.Import(mdf);
        Assert.Contains(result.Warnings, w => w.StartsWith("task 5 still running ") && w.Contains(" ticks after the end of hyperperiod "));
        Assert.DoesNotContain(result.Warnings, w => w.StartsWith("task 1 still running"));

        // one job 0.4 ms late stands out of the task's activation distances
        var jitter = new JObject { ["method"] = "jitter", ["threshold"] = 1.5, ["action"] = "warn" };
        (mdf, _) = Drifting(jitter, k => k == 25 ? 0.4 : 0).Write(_dir);
        result = ImportTests.Import(mdf);
        Assert.Contains("task 5 has a high activation jitter", result.Warnings);
        Assert.DoesNotContain("task 1 has a high activation jitter", result.Warnings);

        distance["action"] = "abort";
        (mdf, _) = Drifting(distance, k => 0.02 * k).Write(_dir);
        var error = Assert.Throws<InvalidOperationException>(() => ImportTests.Import(mdf));
        Assert.StartsWith("The schedule does not repeat with the hyperperiod: task 5 still running ", error.Message);
        Assert.EndsWith(". The configuration asks to abort in this case.", error.Message);
    }

    [Fact]
    public void VirtualTaskCounterCountsThePrescalerSteps()
    {
        // a prescaler dividing by 3 counts 2, 1, 0; the counter is anchored where every prescaler is 0
        double[] byThree = [2, 1, 0, 2, 1, 0, 2, 1, 0];
        Assert.Equal([2, 3, 4, 5, 6, 7, 8, 9, 10], VirtualTaskCounter.Compute([byThree]));
        // with a second prescaler dividing by 2 they first meet at 0 in sample 5, at the LCM 6
        double[] byTwo = [1, 0, 1, 0, 1, 0, 1, 0, 1];
        Assert.Equal(7, VirtualTaskCounter.Compute([byThree, byTwo])![5]);
        Assert.Null(VirtualTaskCounter.Compute([[2, 1, 2, 1]]));

        Assert.Equal([0, 2, 1, 0, 2, 1], VirtualTaskCounter.IncrementPrescaler([2, 1, 0, 2, 1, 0], 1));
        Assert.Equal([2, 1, 2], VirtualTaskCounter.IncrementPrescaler([2, 1, 2], 1));
    }
}
