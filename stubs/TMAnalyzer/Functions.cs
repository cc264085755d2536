// Stand-in for the host application's project functions (TMAnalyzer.Core.Functions,
// TMAnalyzer.Core.EventChain.Calculator, TMAnalyzer.Core.Helper): project JSON files, a minimal
// AMALTHEA reader, the .meas export and the GraphML chain import, with only the called members.
using System.Globalization;
using System.Xml.Linq;
using System.Xml.Serialization;
using graphml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMAnalyzer.Core.EventChain.Calculator;
using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Core.Functions
{
    /// <summary>Creates, saves and loads projects as JSON; shared objects (timers, parent tasks) keep their identity.</summary>
    public static class ProjectFileService
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            Formatting = Formatting.Indented
        };

        /// <summary>Writes a new project file; <paramref name="kind"/> 0 is a plain project, the only kind there is here.</summary>
        public static void Create(int kind, CurrentProject project, string path) => SaveAsJsonFile(path, project);

        public static void SaveAsJsonFile(string path, CurrentProject project) =>
            File.WriteAllText(path, JsonConvert.SerializeObject(project, Settings));

        /// <summary>Loads a project; the policies folder is not needed by this stand-in.</summary>
        public static CurrentProject LoadFromJson(string projectPath, string policiesPath) =>
            JsonConvert.DeserializeObject<CurrentProject>(File.ReadAllText(projectPath), Settings)
            ?? throw new InvalidDataException($"{projectPath} is not a project.");
    }

    /// <summary>
    /// Reads a minimal AMALTHEA subset into the project, one processor per model: every
    /// <c>swModel/tasks</c> element (name, priority, a <c>PeriodicStimulus</c> named in
    /// <c>stimuli</c> whose <c>recurrence</c> gives the period, and the <c>RunnableCall</c> items
    /// anywhere below it, whose <c>runnable</c> names the runnable). Tasks get ids after those
    /// already in the project, the processor's index as their core, and the model's OS timer.
    /// Variant toggles are taken but not applied: the subset has no mode switches.
    /// </summary>
    public class AmaltheaImporter
    {
        public CurrentProject Project { get; init; } = null!;

        public void Import(Stream stream, List<string> toggles)
        {
            XElement model = XDocument.Load(stream).Root ?? throw new InvalidDataException("Empty AMALTHEA model.");
            SystemSetting settings = Project.SystemSetting;
            int processor = settings.Processors.Count;
            settings.Processors.Add(new Processor { Name = $"Processor_{processor}" });
            if (settings.Timers.Count == 0)
                settings.Timers.Add(new OsTimer { Id = 0, Name = "OS_Timer" });

            Dictionary<string, double> periods = model.Descendants()
                .Where(e => e.Name.LocalName == "stimuli" && Type(e) == "PeriodicStimulus")
                .ToDictionary(e => (string?)e.Attribute("name") ?? "", Period);
            int onProcessor = 0;
            foreach (XElement task in model.Descendants().Where(e => e.Name.LocalName == "tasks"))
            {
                string? stimulus = Reference((string?)task.Attribute("stimuli"));
                double period = stimulus != null && periods.TryGetValue(stimulus, out double p) ? p : 0;
                settings.Tasks.Add(new OsTask
                {
                    Id = settings.Tasks.Count + 1,
                    IdOnProcessor = onProcessor++,
                    Name = (string?)task.Attribute("name"),
                    Priority = (int?)task.Attribute("priority") ?? 0,
                    Core = processor,
                    Period = period,
                    Timer = period > 0 ? settings.Timers[0] : null,
                    Runnables = task.Descendants()
                        .Where(e => e.Name.LocalName == "items" && Type(e) == "RunnableCall")
                        .Select(e => new OsTaskRunnable { ChildRunnable = new OsRunnable { Name = Reference((string?)e.Attribute("runnable")) } })
                        .ToList()
                });
            }
        }

        private static string? Type(XElement element) =>
            ((string?)element.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance")))?.Split(':').Last();

        /// <summary>"Name?type=Kind" → "Name".</summary>
        private static string? Reference(string? text) => text == null ? null : Uri.UnescapeDataString(text.Split('?')[0]);

        /// <summary>The recurrence in milliseconds.</summary>
        private static double Period(XElement stimulus)
        {
            XElement? recurrence = stimulus.Elements().FirstOrDefault(e => e.Name.LocalName == "recurrence");
            double value = double.Parse((string?)recurrence?.Attribute("value") ?? "0", CultureInfo.InvariantCulture);
            return value * ((string?)recurrence?.Attribute("unit") switch
            {
                "s" => 1000, "us" => 1e-3, "ns" => 1e-6, "ps" => 1e-9, _ => 1
            });
        }
    }

    /// <summary>
    /// Exports the .meas configuration that the HCP1 importer reads: every task, measured unless it
    /// is ignored, with its signals as <c>%TASK_PRELUDE_&lt;device&gt;%&lt;task&gt;%ACT|CUR|CNT%</c> placeholders,
    /// one device per processor, and a sync configuration with one activation per processor whose
    /// signal is left for the importer's defaults.
    /// </summary>
    public class MeasurementExtractorService(TaskActivationCalculator calculator, CurrentProject project)
    {
        /// <summary>The allowed gap between two activations, in periods, before a job counts as lost.</summary>
        public const double DefaultThreshold = 1.5;

        public void ExportConfig(string measPath)
        {
            SystemSetting settings = project.SystemSetting;
            List<OsTask> tasks = settings.Tasks.OrderBy(t => t.Id).ToList();
            var meas = new JObject
            {
                ["frequence"] = project.Frequency,
                ["hyperperiod_length"] = calculator.HyperperiodMs(),
                ["sync"] = settings.SyncTask?.Id ?? 0,
                ["pdu_reference"] = tasks.FirstOrDefault(t => t.PduReference && !t.Ignore)?.Id ?? 0,
                ["threshold"] = DefaultThreshold,
                ["flexray_cycle_signal"] = "",
                ["flexray_offset_signal"] = "",
                ["checkpoints"] = new JArray(),
                ["tasks"] = new JObject(tasks.Select(t => new JProperty(t.Id.ToString(CultureInfo.InvariantCulture), new JObject
                {
                    ["id"] = t.Id,
                    ["name"] = t.Name,
                    ["period"] = calculator.PeriodMs(t),
                    ["core"] = t.Core,
                    ["proc"] = t.Processor,
                    ["prio"] = t.Priority,
                    ["measured"] = !t.Ignore,
                    ["pseudo_periodic"] = t.IsPseudoPeriodic,
                    ["cooperative"] = t.IsCooperative,
                    ["parents"] = JArray.FromObject(calculator.Parents(t)),
                    ["activation"] = Placeholder(t, "ACT"),
                    ["response_time"] = Placeholder(t, "CUR"),
                    ["activation_counter"] = Placeholder(t, "CNT"),
                    ["device"] = Device(t.Processor)
                }))),
                ["sync_config"] = new JObject
                {
                    ["reference"] = 0,
                    ["method"] = "activation",
                    ["point_type"] = "center",
                    ["reference_slices"] = new JArray(),
                    ["activations"] = new JArray(settings.Processors.Select((_, index) => new JObject
                    {
                        ["uC"] = index, ["signal"] = "", ["offset"] = 0, ["device"] = Device(index)
                    }))
                }
            };
            File.WriteAllText(measPath, meas.ToString());
        }

        private static string Device(int processor) => $"uC{processor + 1}";

        private static string Placeholder(OsTask task, string kind) => $"%TASK_PRELUDE_{Device(task.Processor)}%{task.Name}%{kind}%";
    }
}

namespace TMAnalyzer.Core.EventChain.Calculator
{
    /// <summary>The activation figures of a project's tasks: the hyperperiod and each chained task's triggers.</summary>
    public class TaskActivationCalculator(CurrentProject project)
    {
        /// <summary>The least common multiple of the periods (in whole microseconds) of the tasks not ignored, in ms.</summary>
        public double HyperperiodMs()
        {
            long lcm = project.SystemSetting.Tasks.Where(t => !t.Ignore).Select(PeriodMs).Where(period => period > 0)
                .Select(period => (long)Math.Round(period * 1000))
                .Aggregate(1L, (a, b) => a / Gcd(a, b) * b);
            return lcm / 1000.0;

            static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);
        }

        /// <summary>The period in ms; a chained task's is its first parent's period times the modulo calls.</summary>
        public double PeriodMs(OsTask task) => (task as OsTaskChained)?.Parent.FirstOrDefault(p => p.Task != null) is { } parent
            ? PeriodMs(parent.Task!) * parent.ModuloCalls : task.Period;

        /// <summary>One [parent id, modulo calls, activation delay] per parent; the child follows its parent's latest activation.</summary>
        public List<long[]> Parents(OsTask task) =>
            (task as OsTaskChained)?.Parent.Where(p => p.Task != null)
                .Select(p => new long[] { p.Task!.Id, p.ModuloCalls, 0 }).ToList() ?? new List<long[]>();
    }
}

namespace TMAnalyzer.Core.Helper
{
    /// <summary>Loads GraphML event chains and adds them to the project.</summary>
    public class GraphMlImporter
    {
        private static readonly XmlSerializer Serializer = new(typeof(GraphML));

        public CurrentProject Project { get; init; } = null!;

        public GraphML LoadGraphML(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return (GraphML?)Serializer.Deserialize(stream) ?? throw new InvalidDataException($"{path} is not GraphML.");
        }

        public void ImportEventChains(List<GraphML> graphs) => Project.SystemSetting.EventChains.AddRange(graphs);
    }
}
