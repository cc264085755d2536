using Newtonsoft.Json.Linq;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>A task simulated on an HCP1 processor: activated every period, running for its runtime.</summary>
public sealed record SimTask(int Id, string Name, int Proc, int Core, int Prio, double PeriodMs, long RuntimeTicks,
    double PhaseMs = 0, long[]? Parent = null, bool PseudoPeriodic = false, Func<int, double>? DelayMs = null);

/// <summary>
/// Simulates a recording of HCP1 tasks on two processors whose clocks are offset, and writes it as
/// an MDF 4 file with the .meas that describes it. Each task's channel group (activation tick,
/// response ticks, activation counter) is recorded by its processor's device (FETK:1, FETK:2) under
/// the prelude M&lt;proc&gt;_task-App_, and the .meas names its signals by placeholders.
/// </summary>
public sealed class TestRecording
{
    public const long Frequency = 100_000_000;
    public long[] ClockOffsets { get; init; } = [1_000_000, 1_123_457];
    public double DurationMs { get; init; } = 80;
    public double HyperperiodMs { get; init; } = 10;
    public List<SimTask> Tasks { get; init; } = new();
    public int Sync { get; init; }
    public int PduReference { get; init; }
    /// <summary>Recording time stretches (ms) with no samples.</summary>
    public List<(double From, double To)> Holes { get; init; } = new();
    /// <summary>Records start/terminate: a start-time channel (.Start, named by the .meas start_time) and the terminate tick as response.</summary>
    public bool StartTimes { get; init; }
    public JObject? ScheduleDisplacement { get; init; }

    public static string Prelude(int proc) => $"M{proc + 1}_task-App_";

    /// <summary>The activation ticks a task is recorded with, on its processor's clock.</summary>
    public long ActivationTick(SimTask task, int k) => (long)Math.Round(ActivationMs(task, k) * Frequency / 1000) + ClockOffsets[task.Proc];

    private static double ActivationMs(SimTask task, int k) => task.PhaseMs + k * task.PeriodMs + (task.DelayMs?.Invoke(k) ?? 0);

    public (string Mdf, string Meas) Write(string directory, string name = "recording")
    {
        Directory.CreateDirectory(directory);
        var groups = new List<MdfTestGroup>();
        foreach (SimTask task in Tasks)
        {
            var time = new List<double>();
            var act = new List<double>();
            var cur = new List<double>();
            var cnt = new List<double>();
            var start = new List<double>();
            for (int k = 0; ActivationMs(task, k) < DurationMs; k++)
            {
                double activationMs = ActivationMs(task, k);
                // sampled when the job ends, plus 10 us of transfer
                double sampleMs = activationMs + task.RuntimeTicks * 1000.0 / Frequency + 0.01;
                if (Holes.Any(h => sampleMs >= h.From && sampleMs < h.To))
                    continue;
                time.Add(sampleMs / 1000);
                act.Add(ActivationTick(task, k) % (1L << 32));
                // in start/terminate recordings the response channel carries the terminate tick
                cur.Add(StartTimes ? (ActivationTick(task, k) + task.RuntimeTicks) % (1L << 32) : task.RuntimeTicks);
                cnt.Add((k + 1) % 65536);
                start.Add(ActivationTick(task, k) % (1L << 32));
            }
            string prefix = Prelude(task.Proc) + task.Name;
            var channels = new List<MdfTestChannel>
            {
                new(prefix + ".Act", [.. act]), new(prefix + ".Cur", [.. cur]), new(prefix + ".Cnt", [.. cnt])
            };
            if (StartTimes)
                channels.Add(new(prefix + ".Start", [.. start]));
            groups.Add(new MdfTestGroup($"FETK:{task.Proc + 1}", [.. time], [.. channels]));
        }
        string mdf = Path.Combine(directory, name + ".mf4");
        Mdf4Writer.Write(mdf, groups);

        var meas = new JObject
        {
            ["frequence"] = Frequency,
            ["hyperperiod_length"] = HyperperiodMs,
            ["sync"] = Sync,
            ["pdu_reference"] = PduReference,
            ["threshold"] = 1.5,
            ["default_pdu_offset"] = 0,
            ["tasks"] = new JObject(Tasks.Select(t => new JProperty(t.Id.ToString(), new JObject
            {
                ["id"] = t.Id, ["name"] = t.Name, ["period"] = t.PeriodMs, ["core"] = t.Core, ["proc"] = t.Proc,
                ["prio"] = t.Prio, ["measured"] = true, ["pseudo_periodic"] = t.PseudoPeriodic,
                ["parents"] = t.Parent == null ? new JArray() : JArray.FromObject(new[] { t.Parent }),
                ["activation"] = $"%TASK_PRELUDE_uC{t.Proc + 1}%{t.Name}%ACT%",
                ["response_time"] = $"%TASK_PRELUDE_uC{t.Proc + 1}%{t.Name}%CUR%",
                ["activation_counter"] = $"%TASK_PRELUDE_uC{t.Proc + 1}%{t.Name}%CNT%",
                ["start_time"] = StartTimes ? Prelude(t.Proc) + t.Name + ".Start" : null,
                ["device"] = $"uC{t.Proc + 1}"
            })))
        };
        if (ScheduleDisplacement != null)
            meas["schedule_displacement_config"] = ScheduleDisplacement;
        string measPath = Path.Combine(directory, name + ".meas");
        File.WriteAllText(measPath, meas.ToString());
        return (mdf, measPath);
    }

    /// <summary>Two processors: a 1 ms task on each, a 10 ms sync task chained to uC1's 1 ms task and preempted by it, a 5 ms PDU reference task on uC2.</summary>
    public static TestRecording TwoProcessors(double durationMs = 80) => new()
    {
        DurationMs = durationMs,
        Sync = 2,
        PduReference = 3,
        Tasks =
        [
            new SimTask(1, "OS_1ms_Task", 0, 0, 10, 1, 5_000, PhaseMs: 0.2),
            new SimTask(2, "OS_10ms_Task", 0, 0, 5, 10, 30_000, PhaseMs: 0.1, Parent: [1, 1, 0]),
            new SimTask(3, "OS_FrSync_5ms_Task", 1, 1, 8, 5, 20_000, PhaseMs: 0.5),
            new SimTask(4, "OS_1ms_Task_uC2", 1, 1, 10, 1, 4_000, PhaseMs: 0.2)
        ]
    };
}
