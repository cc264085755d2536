/*
 * Tests how the .meas configuration is fitted to a recording. Recording writes a small MF4 file
 * into the test's temporary directory and opens it, so a test names only the channels it needs.
 * Task builds a measured task whose three signals are either %TASK_PRELUDE_device%name%suffix%
 * placeholders or, when a prefix is given, literal names. The tests check in turn: placeholder
 * resolution, moving signals onto the recording device that really carries them, blank fields
 * filled from the recording, the stretch notation and time windows.
 */
using TMAnalyzer.Importers.Hcp1.Config;
using TMAnalyzer.Importers.Hcp1.Mdf;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>The .meas configuration: placeholders, re-rooting onto the recording, defaults, stretches and windows.</summary>
public sealed class ConfigTests : TempDirectoryTest
{
    /// <summary>A recording with the given channels, one group per source, three samples each.</summary>
    private MdfReader Recording(params (string Source, string[] Channels)[] groups)
    {
        // The GUID in "N" form gives each call its own file name, so a test can write several
        // recordings into the same directory.
        string path = Path.Combine(_dir, $"r{Guid.NewGuid():N}.mf4");
        // Every group gets the same three timestamps (0.1, 0.2, 0.3 s) and every channel the
        // samples 1, 2, 3; only the source and channel names matter to these tests.
        Mdf4Writer.Write(path, groups.Select(g => new MdfTestGroup(g.Source, [0.1, 0.2, 0.3],
            g.Channels.Select(c => new MdfTestChannel(c, [1, 2, 3])).ToArray())));
        // The reader is returned open; the callers own it and dispose of it with using.
        return MdfReader.Open(path);
    }

    /// <summary>
    /// With an empty prefix, Task(2, "T2", "uC1") gives the activation "%TASK_PRELUDE_uC1%T2%ACT%";
    /// with the prefix "M18_task-App_", Task(1, "T1", "uC1", "M18_task-App_") gives
    /// "M18_task-App_T1.Act".
    /// </summary>
    private static MeasTaskConfig Task(int id, string name, string device, string prefix = "") => new()
    {
        Id = id, Name = name, Device = device, Period = 1, Measured = true,
        Activation = prefix == "" ? $"%TASK_PRELUDE_{device}%{name}%ACT%" : prefix + name + ".Act",
        ResponseTime = prefix == "" ? $"%TASK_PRELUDE_{device}%{name}%CUR%" : prefix + name + ".Cur",
        ActivationCounter = prefix == "" ? $"%TASK_PRELUDE_{device}%{name}%CNT%" : prefix + name + ".Cnt"
    };

    [Fact]
    public void PlaceholdersTakeTheFirstSuffixTheRecordingHas()
    {
        // Each task probes one case: A's response time lacks its closing %, B uses the suffix
        // Start instead of ACT, and C is on device E, which gets no prelude below.
        var config = MeasConfig.Parse("""
            { "tasks": {
              "1": { "id": 1, "name": "A", "device": "D", "activation": "%TASK_PRELUDE_D%A%ACT%",
                     "response_time": "%TASK_PRELUDE_D%A%CUR", "activation_counter": "%TASK_PRELUDE_D%A%CNT%" },
              "2": { "id": 2, "name": "B", "device": "D", "activation": "%TASK_PRELUDE_D%B%Start%", "activation_counter": "%TASK_PRELUDE_D%B%CNT%" },
              "3": { "id": 3, "name": "C", "device": "E", "activation": "%TASK_PRELUDE_E%C%ACT%" } } }
            """);
        // The channel set plays the recording; the lookup at the next line ignores its second
        // argument.
        HashSet<string> channels = ["P.A.Act", "P.A.Cur", "P.A.Cnt", "P.B.Start", "P.B.VirtualCnt_Inc", "P.B.Cnt", "P.C.Act"];

        // Only device D has a prelude ("P."). The expected count of 4 is A's activation and
        // counter plus B's activation and counter; A's response time and C's activation are left
        // as they are.
        int resolved = config.ResolveSignalPlaceholders(new Dictionary<string, string> { ["D"] = "P." }, (name, _) => channels.Contains(name));

        Assert.Equal(4, resolved);
        MeasTaskConfig a = config.Tasks["1"], b = config.Tasks["2"];
        // a counter falls back to .Cnt, and prefers the virtual counter where there is one
        Assert.Equal(("P.A.Act", "P.A.Cnt"), (a.Activation, a.ActivationCounter));
        // The recording has both P.B.VirtualCnt_Inc and P.B.Cnt, and the virtual counter is the
        // one expected.
        Assert.Equal(("P.B.Start", "P.B.VirtualCnt_Inc"), (b.Activation, b.ActivationCounter));
        // a placeholder missing its closing % stays, and so does one on a device without prelude
        Assert.Equal("%TASK_PRELUDE_D%A%CUR", a.ResponseTime);
        Assert.Equal("%TASK_PRELUDE_E%C%ACT%", config.Tasks["3"].Activation);
        // TasksById lists the tasks in id order.
        Assert.Equal([1, 2, 3], config.TasksById.Select(t => t.Id));
        // A document that parses to JSON null is rejected with InvalidDataException rather than
        // giving an empty configuration.
        Assert.Throws<InvalidDataException>(() => MeasConfig.Parse("null"));
    }

    [Fact]
    public void SignalsAreReRootedOntoTheDeviceThatRecordsTheTask()
    {
        // the configuration still names the task on its old device (M18); the recording has it on FETK:2 (M98)
        using MdfReader reader = Recording(
            ("FETK:1", ["M1_task-App_Other.Act"]),
            ("FETK:2", ["M98_task-App_T1.Act", "M98_task-App_T1.Cur", "M98_task-App_T1.Cnt", "M98_task-App_T2.Act"]));
        // Task 1 has literal names with the stale prefix M18, which the recording lacks; task 2
        // has placeholders on device uC1.
        var config = new MeasConfig { Tasks = new() { ["1"] = Task(1, "T1", "uC1", "M18_task-App_"), ["2"] = Task(2, "T2", "uC1") } };

        // Only FETK:2 records T1 and T2, so uC1 is expected to bind to that source with its prefix
        // M98_task-App_; FETK:1 holds just an unrelated task.
        DeviceBinding binding = SignalPreludeResolver.Derive(reader, config)["uC1"];
        Assert.Equal(new DeviceBinding("uC1", "FETK:2", "M98_task-App_"), binding);
        // Only task 1's three literal names are stale; task 2's placeholders are not listed, and
        // each suggestion is the M98 channel of the same suffix.
        var stale = SignalPreludeResolver.FindStaleSignals(reader, config);
        Assert.Equal(["M98_task-App_T1.Act", "M98_task-App_T1.Cur", "M98_task-App_T1.Cnt"], stale.Select(s => s.Suggestion));
        Assert.All(stale, s => Assert.Equal(1, s.TaskId));

        // After Apply, task 2's placeholder has become the M98 channel and its device the
        // recording source FETK:2.
        Assert.Equal(1, SignalPreludeResolver.Apply(reader, config));
        Assert.Equal(("M98_task-App_T2.Act", "FETK:2"), (config.Tasks["2"].Activation, config.Tasks["2"].Device));
        // no T2 counter in the recording: the placeholder stays
        Assert.Equal("%TASK_PRELUDE_uC1%T2%CNT%", config.Tasks["2"].ActivationCounter);
    }

    [Fact]
    public void BlankFieldsAreTakenFromTheRecording()
    {
        using MdfReader reader = Recording(
            ("FETK:1", ["P1.OS_2D1_10ms_Task.Act", "P1.OS_2D1_10ms_Task.Cur", "Bus.cntrFrCycSync", "A.tiFrEndExeJob1", "Cp.Job.CP1"]),
            ("FETK:2", ["P2.OS_1D1_10ms_Task.Act", "B.tiFrEndExeJob1"]));
        MeasTaskConfig sync1 = Task(1, "OS_2D1_10ms_Task", "uC1");
        // Priority 8, not 9, so uC1's configured offset of 5 is kept rather than replaced by the
        // default.
        sync1.Priority = 8;
        // uC1's activation has an offset, uC2's has none, and a third activation also names uC2;
        // checkpoint "Missing" matches no channel.
        var config = new MeasConfig
        {
            Tasks = new() { ["1"] = sync1, ["2"] = Task(2, "OS_1D1_10ms_Task", "uC2") },
            SyncConfig = new MeasSyncConfig
            {
                ReferenceSlices = [[0, 1]],
                Activations = [new() { Uc = 0, Device = "uC1", Offset = 5 }, new() { Uc = 1, Device = "uC2" }, new() { Uc = 2, Device = "uC2" }]
            },
            CheckPoints = [new() { Id = 7, Name = "CP1" }, new() { Id = 8, Name = "Missing" }]
        };

        var applied = Hcp1MeasDefaults.Apply(reader, config);

        var (uc1, uc2, other) = (config.SyncConfig.Activations[0], config.SyncConfig.Activations[1], config.SyncConfig.Activations[2]);
        // uC1's offset is only the default for a sync task of priority 9
        Assert.Equal(("P1.OS_2D1_10ms_Task.Act", "FETK:1", 5L), (uc1.Signal, uc1.Device, uc1.Offset));
        // uC2's blank offset takes the default of 500000.
        Assert.Equal(("P2.OS_1D1_10ms_Task.Act", "FETK:2", 500000L), (uc2.Signal, uc2.Device, uc2.Offset));
        // The third activation on uC2 stays blank: the signal found for uC2 goes only to the uC2
        // activation above.
        Assert.Equal("", other.Signal);
        Assert.Equal([[2.0, 5.0]], config.SyncConfig.ReferenceSlices);
        // one channel ends in the cycle suffix, two in the offset suffix: that one stays blank
        Assert.Equal(("Bus.cntrFrCycSync", ""), (config.FlexRayCycleSignal, config.FlexRayOffsetSignal));
        // CP1 takes the full channel name; the name with no channel is kept unchanged.
        Assert.Equal(["Cp.Job.CP1", "Missing"], config.CheckPoints.Select(c => c.Name));
        // The test expects Apply to report five applied defaults for this setup.
        Assert.Equal(5, applied.Count);
    }

    [Fact]
    public void StretchesAreParsedFromTheirNotation()
    {
        // The brackets mark the ends: "[" at the start or "]" at the end includes that bound, and
        // a reversed bracket or inf excludes it, with inf giving null. Surrounding spaces and
        // trailing text are accepted, while "x[1,2]" and "(1,2)" give no slice.
        Assert.Equal([new MeasSlice(0, 60, true, true), new MeasSlice(null, 5.5, false, false), new MeasSlice(-2, null, true, false)],
            MeasSlice.Parse(["[0,60]", " ]-inf , 5.5[ trailing", "x[1,2]", "(1,2)", "[-2,inf["]));
        // The two-bound form prints a null start as -inf and both ends as open.
        Assert.Equal("]-inf,5.5[", new MeasSlice(null, 5.5).ToString());
        // A list with no readable slice gives a single slice covering the whole recording.
        Assert.True(Assert.Single(MeasSlice.Parse(["nothing"])).IsWholeRecording);
    }

    [Fact]
    public void ATimeWindowHoldsTheValuesInForceAtItsEdges()
    {
        // Samples at 1 and 2 lie inside [0.5, 2.5]. At the end, the value still in force (12, from
        // t = 2) is added as a point at 2.5. Nothing is added at the start.
        var (time, samples) = new TimeWindow(0.5, 2.5).Apply([0, 1, 2, 3], [10, 11, 12, 13]);
        Assert.Equal([1, 2, 2.5], time);
        Assert.Equal([11, 12, 12], samples);

        // exact edges synthesize nothing; a window before every sample is empty
        Assert.Equal([1, 2], new TimeWindow(1, 2).Apply([0, 1, 2, 3], [10, 11, 12, 13]).Timestamps);
        // A window that ends before the first sample leaves nothing, not even an edge point.
        Assert.Empty(new TimeWindow(-3, -1).Apply([0, 1], [10, 11]).Timestamps);
    }
}
