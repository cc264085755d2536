/*
 * Builds a project model from one or two Amalthea models plus stage-A CSV files, saves it as JSON
 * and derives a measurement config (*.meas) from it. The static Generate makes a fresh instance
 * and Run calls the steps in a fixed order: create the project, load models, set timers and
 * processors, patch and configure tasks, import PDUs, allocate HSSL entities, import event chains,
 * save, export the measurement config, then patch it and apply thresholds. State found in
 * LoadAmalthea flows to later steps: _taskCountUc1 splits tasks by processor in PatchHssl, and
 * _xcpNew sets a flag in PatchMeas. Note writes lines into the project description and the log,
 * while Warn collects messages that are returned in the output.
 */
using System.Globalization;

using graphml;

using Newtonsoft.Json.Linq;

using TMAnalyzer.Core.EventChain.Calculator;
using TMAnalyzer.Core.Functions;
using TMAnalyzer.Core.Helper;
using TMAnalyzer.Importers.Hcp1.Parsers;
using TMAnalyzer.Importers.Hcp1.EventChainLah;
using TMAnalyzer.Model;
using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.SystemSettings.Bus;

namespace TMAnalyzer.Importers.Hcp1.Project;


/// <summary>
/// Assembles the hcp1 project setup from the stage-A artifacts and the
/// commissioning inputs: properties, timer, processor, tasks, PDUs,
/// communication patch, event chains, measurement configuration, thresholds.
/// </summary>
public sealed class Hcp1ProjectGenerator
{

    /// <summary>
    /// Fixed name handed to the project; the caller's BaseName only names the output files and
    /// appears in log lines.
    /// </summary>
    private const string ProjectName = "hcp1";
    private const int FrequencyHz = 100000000; // 10 ns
    /// <summary>
    /// Drift set on OS_Timer in SetTimer; the note written there spells this value with a decimal
    /// comma.
    /// </summary>
    private const double OsTimerDriftMs = 2.7;
    private readonly Hcp1ProjectInputs _inputs;
    private readonly Action<string> _log;
    /// <summary>
    /// Task count taken right after the uC1 import; PatchHssl counts a task with Id up to this
    /// value as uC1 and any higher Id as uC2, so with 40 tasks Id 40 is uC1 and Id 41 is uC2.
    /// </summary>
    private int _taskCountUc1;
    /// <summary>
    /// Set in LoadAmalthea when any runnable is rba_Distab_JobList_Timealyzer_Proc; PatchMeas
    /// writes it as the measured flag of a task.
    /// </summary>
    private bool _xcpNew;
    /// <summary>
    /// Filled only by Warn and handed to the output, so the caller sees non-fatal gaps without
    /// parsing the log.
    /// </summary>
    private readonly List<string> _warnings = new();

    public Hcp1ProjectGenerator(Hcp1ProjectInputs inputs, Action<string>? log = null)
    {
        _inputs = inputs;
        // A missing log becomes a no-op delegate, so no call to _log needs a null check.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Each call builds a new instance, so the state fields never carry over from one run to the
    /// next.
    /// </summary>
    public static Hcp1ProjectOutput Generate(Hcp1ProjectInputs inputs, Action<string>? log = null,
        CancellationToken cancellationToken = default)
        => new Hcp1ProjectGenerator(inputs, log).Run(cancellationToken);

    private Hcp1ProjectOutput Run(CancellationToken cancellationToken)
    {
        // Both models are checked before the output directory is created, so a missing model fails
        // without writing anything.
        if (!File.Exists(_inputs.AmaltheaUc1))
            throw new FileNotFoundException("The uC1 Amalthea model was not found.", _inputs.AmaltheaUc1);
        if (_inputs.AmaltheaUc2 != null && !File.Exists(_inputs.AmaltheaUc2))
            throw new FileNotFoundException("The uC2 Amalthea model was not found.", _inputs.AmaltheaUc2);
        Directory.CreateDirectory(_inputs.OutputDirectory);
        var projectPath = Path.Combine(_inputs.OutputDirectory, _inputs.BaseName + ".json");
        var measPath = Path.Combine(_inputs.OutputDirectory, _inputs.BaseName + ".meas");
        Step("INPUTSTAGE", $"create project {_inputs.BaseName}");
        var project = CreateProject(projectPath);
        Step("INPUTSTAGE", "load Amalthea " + Path.GetFileName(_inputs.AmaltheaUc1)
            + (_inputs.AmaltheaUc2 == null ? "" : " and " + Path.GetFileName(_inputs.AmaltheaUc2)));
        LoadAmalthea(project);
        // Cancellation is checked only between groups of steps; a step already running always
        // completes.
        cancellationToken.ThrowIfCancellationRequested();
        Step("GENSTAGE", "set timer");
        SetTimer(project);
        Step("GENSTAGE", "set processor");
        SetProcessor(project);
        Step("GENSTAGE", "patch and config tasks");
        PatchTasks(project);
        ConfigTasks(project);
        cancellationToken.ThrowIfCancellationRequested();
        Step("GENSTAGE", "import pdus");
        // HSSL is imported first and PatchHssl runs at once, walking all TimedPdus present at that
        // moment; PDUs of the buses imported afterwards are never touched by it.
        ImportPdus(project, "hssl_pdus.csv", "HSSL");
        Step("GENSTAGE", "patch HSSL communication");
        PatchHssl(project);
        ImportPdus(project, "flxray_pdus.csv", "FLXRAY");
        ImportPdus(project, "can_pdus.csv", "CAN");
        ImportPdus(project, "lin_pdus.csv", "LIN");
        ImportPdus(project, "eth_pdus.csv", "ETH");
        ImportPdus(project, "Service_Mapping.csv", "SERVICE");
        ImportPdus(project, "Entity_Mapping.csv", "ENTITY");
        cancellationToken.ThrowIfCancellationRequested();
        Step("OUTPUTSTAGE", $"import eventchains {_inputs.BaseName}");
        // Saving before the chain import leaves a file on disk holding everything up to the PDUs;
        // the second save adds the chains.
        ProjectFileService.SaveAsJsonFile(projectPath, project);
        ImportChains(project);
        Step("OUTPUTSTAGE", $"save project {_inputs.BaseName}");
        ProjectFileService.SaveAsJsonFile(projectPath, project);
        Step("OUTPUTSTAGE", $"export measurement config {_inputs.BaseName}");
        // The export writes the *.meas that PatchMeas and ApplyThresholds each read, edit and
        // rewrite in turn, so thresholds are applied to the already patched file.
        new MeasurementExtractorService(new TaskActivationCalculator(project), project).ExportConfig(measPath);
        Step("OUTPUTSTAGE", $"patch measurement config {_inputs.BaseName}");
        PatchMeas(measPath);
        Step("GENSTAGE", $"configure threshold for {_inputs.BaseName}");
        ApplyThresholds(measPath);
        return new Hcp1ProjectOutput(projectPath, measPath, _warnings);
    }

    private CurrentProject CreateProject(string projectPath)
    {
        var project = new CurrentProject(ProjectName, FrequencyHz, "", 1, 0);
        // The newline makes the first Note line start on its own line after any existing
        // description text.
        project.Description += Environment.NewLine;
        var version = _inputs.ApplicationVersion;
        if (version != null)
            Note(project, "[INFO] Timealyzer version " + version);
        Note(project, "[INFO] Timealyzer project " + _inputs.BaseName);
        // Invariant culture fixes the separators, and "ff" gives hundredths of a second.
        Note(project, "[INFO] project date: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss,ff", CultureInfo.InvariantCulture));
        ProjectFileService.Create(0, project, projectPath);
        return project;
    }

    private void LoadAmalthea(CurrentProject project)
    {
        var importer = new AmaltheaImporter { Project = project };
        // uC1 gets a single toggle; uC2 gets that toggle, LastSyncPointReached and one
        // OEM-dependent entry.
        var toggles1 = new List<string> { "!VehCoorn_DK2_Fallback_Mode_actv" };
        Note(project, "[INFO] variant !VehCoorn_DK2_Fallback_Mode_actv");
        using (var stream = File.OpenRead(_inputs.AmaltheaUc1))
            importer.Import(stream, toggles1);
        // Captured before the uC2 import so the uC1/uC2 split in PatchHssl is known.
        _taskCountUc1 = project.SystemSetting.Tasks.Count;
        if (_inputs.AmaltheaUc2 != null)
        {
            var toggles2 = new List<string> { "!VehCoorn_DK2_Fallback_Mode_actv", "LastSyncPointReached" };
            // The OEM is compared without regard to case; any other value, null included, takes
            // the negated toggle.
            if (string.Equals(_inputs.Oem, "Valvivia", StringComparison.OrdinalIgnoreCase))
            {
                toggles2.Add("RTE_MODE_MDG_SSM_AvlMd_SSM_SwcDeac");
                Note(project, "[INFO] variant RTE_MODE_MDG_SSM_AvlMd_SSM_SwcDeac");
            }
            else
            {
                toggles2.Add("!RTE_MODE_MDG_SSM_AvlMd_SSM_SwcDeac");
                Note(project, "[INFO] variant !RTE_MODE_MDG_SSM_AvlMd_SSM_SwcDeac");
            }
            using var stream = File.OpenRead(_inputs.AmaltheaUc2);
            importer.Import(stream, toggles2);
        }
        else
            Warn("no uC2 Amalthea model given; the project covers uC1 only");
        // Checked after both imports, so a matching runnable on either processor sets the flag.
        _xcpNew = project.SystemSetting.Tasks.Any(t => t.Runnables.Any(r => r.ChildRunnable?.Name == "rba_Distab_JobList_Timealyzer_Proc"));
    }

    private void SetTimer(CurrentProject project)
    {
        Note(project, "[INFO] create OS_Timer drift 2,7");
        Note(project, "[INFO] create FlxRay_Timer as reference");
        var timers = project.SystemSetting.Timers;
        // Walking backward from the end removes every timer except index 0 without shifting
        // unvisited entries; afterwards exactly two timers exist, OS_Timer at 0 and FlxRay_Timer
        // at 1, which UpdateChainTimer looks up by index.
        for (int i = timers.Count - 1; i > 0; i--)
            timers.RemoveAt(i);
        // With no imported timer a fresh one is created so index 0 always exists.
        if (timers.Count == 0)
            timers.Add(new OsTimer { Id = 0 });
        timers[0].Name = "OS_Timer";
        timers[0].DriftInMs = OsTimerDriftMs;
        timers.Add(new OsTimer { Name = "FlxRay_Timer", DriftInMs = 0.0, Reference = true, Id = 1 });
    }

    private void SetProcessor(CurrentProject project)
    {
        // Both notes are written whatever the processor count; with one processor only uC1 is
        // named.
        Note(project, "[INFO] rename processor to uC1");
        Note(project, "[INFO] rename processor to uC2");
        var processors = project.SystemSetting.Processors;
        if (processors.Count > 0)
            processors[0].Name = "uC1";
        if (processors.Count > 1)
            processors[1].Name = "uC2";
    }

    private void PatchTasks(CurrentProject project)
    {
        // Ordinal substring tests; matching tasks are only flagged Ignore, not removed, so list
        // positions and Ids stay unchanged for later steps.
        IgnoreTasks(project, t => t.Contains("_Shutdown_", StringComparison.Ordinal));
        IgnoreTasks(project, t => t.Contains("OS_4Q1_1ms_Dummy_Task", StringComparison.Ordinal));
        IgnoreTasks(project, t => t.Contains("_FrJobList_5ms_Task", StringComparison.Ordinal));
        PatchApplications(project);
        PatchCrossProcessorTask(project);
    }

    private void IgnoreTasks(CurrentProject project, Func<string, bool> matches)
    {
        var tasks = project.SystemSetting.Tasks;
        for (int i = tasks.Count - 1; i >= 0; i--)
        {
            // A null name is tested as empty, so matchers never receive null.
            if (matches(tasks[i].Name ?? ""))
            {
                tasks[i].Ignore = true;
                // The loop runs backward, so these notes appear in reverse list order.
                Note(project, "[WARNING] ignore " + tasks[i].Name);
            }
        }
    }

    private void PatchApplications(CurrentProject project)
    {
        Note(project, "[INFO] set application runnables for SWC");
        Note(project, "[INFO] set application runnables for COM");
        Note(project, "[INFO] set application runnables for BSW");
        var tasks = project.SystemSetting.Tasks;
        // Passes run in priority order and Unclassified lets only the first match win: a task with
        // runnables "X_runnable_10ms" and "Com_MainFunction" becomes SWC. A task already holding
        // one of the three values keeps it, and the final pass makes every task end as SWC, COM or
        // BSW.
        foreach (var t in tasks.Where(t => t.Runnables.Any(r => (r.ChildRunnable?.Name ?? "").Contains("_runnable_", StringComparison.Ordinal)
                && (r.ChildRunnable?.Name ?? "").EndsWith("ms", StringComparison.Ordinal))))
            if (Unclassified(t)) t.Application = "SWC";
        foreach (var t in tasks.Where(t => t.Runnables.Any(r => (r.ChildRunnable?.Name ?? "").StartsWith("Com_MainFunction", StringComparison.Ordinal))))
            if (Unclassified(t)) t.Application = "COM";
        // Any runnable name with an underscore qualifies here, so this pass and the fallback below
        // both give BSW.
        foreach (var t in tasks.Where(t => t.Runnables.Any(r => (r.ChildRunnable?.Name ?? "").Contains('_'))))
            if (Unclassified(t)) t.Application = "BSW";
        foreach (var t in tasks)
            if (Unclassified(t)) t.Application = "BSW";

        static bool Unclassified(OsTask t) => t.Application is not ("SWC" or "BSW" or "COM");
    }

    private void PatchCrossProcessorTask(CurrentProject project)
    {
        var tasks = project.SystemSetting.Tasks;
        // Nothing is chained unless the VDSO task exists; OS_1B1 is preferred and OS_1C1 is the
        // fallback.
        var vdso = tasks.FirstOrDefault(t => t.Name == "OS_1D2_Chain_VDSO_1of10_5ms_Task");
        if (vdso == null)
            return;
        var t1b1 = tasks.FirstOrDefault(t => t.Name == "OS_1B1_5ms_Task")
            ?? tasks.FirstOrDefault(t => t.Name == "OS_1C1_5ms_Task");
        if (t1b1 == null)
            return;
        // A new OsTaskChained takes the scalar settings of the found task; the runnable objects
        // themselves are shared, not copied.
        var chained = new OsTaskChained
        {
            Id = t1b1.Id, IdOnProcessor = t1b1.IdOnProcessor, Name = t1b1.Name, Priority = t1b1.Priority,
            BudgetRuntime = t1b1.BudgetRuntime, OnDoubleActivation = t1b1.OnDoubleActivation,
            IsPseudoPeriodic = t1b1.IsPseudoPeriodic, IsCooperative = t1b1.IsCooperative,
            Application = t1b1.Application, Core = t1b1.Core, Timer = t1b1.Timer,
            Ignore = t1b1.Ignore, PduReference = t1b1.PduReference, HpSlot = t1b1.HpSlot, Threshold = t1b1.Threshold,
        };
        foreach (var r in t1b1.Runnables)
            chained.Runnables.Add(r);
        // ModuloCalls 1 links the copy to the VDSO task as its single parent.
        chained.Parent.Add(new ParentTask { ModuloCalls = 1, Task = vdso });
        // The copy is appended at the end of the list but keeps the old Id, so Id-based checks
        // such as the uC1/uC2 split still hold.
        tasks.Remove(t1b1);
        tasks.Add(chained);
        // Logged only, so unlike Note lines it does not reach the project description.
        _log($"[INFO] chained {chained.Name} to {vdso.Name}");
    }

    private void ConfigTasks(CurrentProject project)
    {
        var settings = project.SystemSetting;
        var tasks = settings.Tasks;
        for (int i = tasks.Count - 1; i >= 0; i--)
        {
            var task = tasks[i];
            var name = task.Name ?? "";
            switch (name)
            {
                // This task was already flagged Ignore in PatchTasks by the "_FrJobList_5ms_Task"
                // match, yet it still gets the chain timer.
                case "OS_5Q1_FrJobList_5ms_Task":
                    UpdateChainTimer(project, name);
                    break;
                case "OS_2Q1_1000ms_Task":
                    settings.SyncTask = task;
                    Note(project, "[INFO] sync task flag to " + name);
                    break;
                case "OS_5Q1_UGW_1ms_Task":
                case "OS_Degradation_Task":
                case "OS_5Q1_UGW_HighPrio_1ms_Task":
                case "OS_0B1_CG270_TaskOutp":
                    task.IsPseudoPeriodic = true;
                    Note(project, "[INFO] pseudo periodic flag to " + name);
                    break;
                case "OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task":
                    UpdateChainTimer(project, name);
                    task.PduReference = true;
                    Note(project, "[INFO] pdu reference flag to " + name);
                    break;
            }
            // Job1 with the 1of5 chain suffix is already handled in the switch above, so it is
            // kept out of this generic match.
            if (name != "OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task"
                && (IsChainedSyncJob(name) || IsPlainSyncJob(name)))
                UpdateChainTimer(project, name);
        }
    }

    /// <summary>
    /// Accepts a single character between prefix and suffix in the range 2 to 7:
    /// "OS_5Q1_FrSyncnJob3_Chain_1of5_5ms_Task" matches, Job8 fails the range and Job12 fails the
    /// length.
    /// </summary>
    private static bool IsChainedSyncJob(string name)
        => name.StartsWith("OS_5Q1_FrSyncnJob", StringComparison.Ordinal)
           && name.EndsWith("_Chain_1of5_5ms_Task", StringComparison.Ordinal)
           && name.Length == "OS_5Q1_FrSyncnJobN_Chain_1of5_5ms_Task".Length
           && name["OS_5Q1_FrSyncnJob".Length] is >= '2' and <= '7';

    /// <summary>
    /// The template length leaves exactly two characters after the prefix, parsed as 1 to 10:
    /// "OS_5Q1_FrSyncnJob07_5ms_Task" matches, "OS_5Q1_FrSyncnJob7_5ms_Task" is one character short
    /// and fails.
    /// </summary>
    private static bool IsPlainSyncJob(string name)
        => name.StartsWith("OS_5Q1_FrSyncnJob", StringComparison.Ordinal)
           && name.EndsWith("_5ms_Task", StringComparison.Ordinal)
           && name.Length == "OS_5Q1_FrSyncnJobNN_5ms_Task".Length
           && int.TryParse(name.AsSpan("OS_5Q1_FrSyncnJob".Length, 2), out var n) && n is >= 1 and <= 10;

    private void UpdateChainTimer(CurrentProject project, string taskName)
    {
        Note(project, "[INFO] update timer for chained tasks to " + taskName);
        var settings = project.SystemSetting;
        // Relies on FlxRay_Timer at index 1 from SetTimer; with fewer timers nothing changes,
        // though the note is already written.
        if (settings.Timers.Count < 2)
            return;
        var timer = settings.Timers[1];
        var all = settings.Tasks.ToList();
        // Seeds are tasks whose name contains taskName as a substring, plus chained tasks with a
        // parent whose name contains it.
        var found = all.Where(t =>
            (t.Name ?? "").Contains(taskName, StringComparison.Ordinal) ||
            (t as OsTaskChained)?.Parent.Any(p => (p.Task?.Name ?? "").Contains(taskName, StringComparison.Ordinal)) == true).ToList();
        // Breadth-first walk down the chain: each round sets the timer, then collects chained
        // tasks whose parent DisplayName contains a member's DisplayName. The set admits each task
        // once, so the loop ends when a round adds nothing; for A, B chained to A and C chained to
        // B, rounds hold A, then B, then C, then none.
        var result = new HashSet<OsTask>(found);
        while (found.Count > 0)
        {
            foreach (var task in found)
                task.Timer = timer;
            var next = new List<OsTask>();
            foreach (var member in found)
                foreach (var t in all)
                    if (t is OsTaskChained c && c.Parent.Any(p => (p.Task?.DisplayName ?? "").Contains(member.DisplayName, StringComparison.Ordinal))
                        && result.Add(t))
                        next.Add(t);
            found = next;
        }
    }

    /// <summary>
    /// File names that may be built by joining stage-A files whose names hold the marker;
    /// Service_Mapping.csv and Entity_Mapping.csv have no entry and are never joined.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ConcatenatedFrom = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["eth_pdus.csv"] = "VLAN",
        ["can_pdus.csv"] = "CAN",
        ["hssl_pdus.csv"] = "HSSL",
        ["flxray_pdus.csv"] = "FlexRay",
        ["lin_pdus.csv"] = "LIN",
    };

    /// <summary>Returns the stage-A file, or else the concatenation of all
    /// stage-A CSV files whose name holds the protocol marker.</summary>
    private string? StageAFileOrConcatenated(string fileName)
    {
        var direct = _inputs.StageAFile(fileName);
        // A directly named stage-A file always wins over concatenation.
        if (direct != null)
            return direct;
        var stageA = _inputs.StageAResults;
        if (string.IsNullOrEmpty(stageA) || !ConcatenatedFrom.TryGetValue(fileName, out var marker))
            return null;
        // Searches all subfolders; ordinal sorting makes the join order independent of file-system
        // enumeration.
        var files = Directory.EnumerateFiles(stageA, "*.csv", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).Contains(marker, StringComparison.Ordinal))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        if (files.Count == 0)
            return null;
        // Written to the output directory under the requested name, replacing any earlier file of
        // that name.
        var concatenated = Path.Combine(_inputs.OutputDirectory, fileName);
        // Files are joined line by line in ordinal path order, so a last line without a newline
        // does not merge into the next file. Only the first file's header row is kept.
        File.WriteAllLines(concatenated, files.SelectMany((f, i) => File.ReadLines(f).Skip(i == 0 ? 0 : 1)));
        _log($"[INFO] {fileName} concatenated from {files.Count} file(s)");
        return concatenated;
    }

    private void ImportPdus(CurrentProject project, string fileName, string protocol)
    {
        var path = StageAFileOrConcatenated(fileName);
        if (path == null)
        {
            // A missing source only warns, so the run continues without that protocol.
            Warn($"{fileName} not found in the stage-A results; {protocol} not imported");
            return;
        }
        var settings = project.SystemSetting;
        var pdus = new List<AbstractProtocolDataUnit>();
        switch (protocol)
        {
            case "HSSL":
                pdus.AddRange(new PduImporter { Project = project }.ImportToHssl(path));
                break;
            case "FLXRAY":
                pdus.AddRange(new PduImporter { Project = project }.ImportToFlexRay(new[] { path }));
                break;
            case "ETH":
                pdus.AddRange(new PduImporter { Project = project }.ImportToGeneric(path, BusType.Ethernet));
                break;
            case "CAN":
                pdus.AddRange(new PduImporter { Project = project }.ImportToGeneric(path, BusType.Can));
                break;
            case "LIN":
                pdus.AddRange(new PduImporter { Project = project }.ImportToGeneric(path, BusType.Lin));
                break;
            case "SERVICE":
                pdus.AddRange(new PduImporter { Project = project }.ImportToGeneric(path, BusType.Service));
                break;
            case "ENTITY":
                // Entity mapping feeds event chain replacements instead of PDUs and returns before
                // the PDU numbering below.
                settings.EventChainReplacements.AddRange(new EventChainReplacementImporter { Project = project }.ImportFromFiles(new[] { path }));
                return;
            // An unknown protocol is skipped without a warning.
            default:
                return;
        }
        // New Ids continue from the current count: with 12 PDUs present, three new ones get 12, 13
        // and 14.
        int id = settings.TimedPdus.Count;
        var newBuses = new HashSet<AbstractBus>();
        foreach (var pdu in pdus)
        {
            pdu.Id = id++;
            // Buses still at Id -1 are gathered in a set, so a bus shared by several new PDUs is
            // registered once.
            if (pdu.Bus is { Id: -1 } bus)
                newBuses.Add(bus);
        }
        foreach (var bus in newBuses)
        {
            // Each new bus takes the current bus count as its Id; with two buses present, new ones
            // get 2 and 3.
            bus.Id = settings.DataBuses.Count;
            settings.DataBuses.Add(bus);
        }
        settings.TimedPdus.AddRange(pdus);
    }

    /// <summary>Assigns the unallocated processing entities of each PDU to a
    /// task on the same processor as its MoFFrm_uC entity.</summary>
    private void PatchHssl(CurrentProject project)
    {
        var tasks = project.SystemSetting.Tasks;
        foreach (var pdu in project.SystemSetting.TimedPdus)
        {
            // The list is built once per PDU; the Task == null filter is lazy, so entities
            // assigned during the loop are skipped when reached.
            var pending = pdu.ProcessingEntities.OfType<RunnableProcessingEntity>().ToList();
            foreach (var pe in pending.Where(e => e.Task == null))
            {
                var runnableName = pe.OsRunnable?.Name ?? "";
                if (runnableName.Length == 0)
                    continue;
                var tasksByRunnable = tasks
                    .Where(t => !t.Ignore && t.Runnables.Any(r => (r.ChildRunnable?.Name ?? "").Contains(runnableName, StringComparison.Ordinal)))
                    .ToList();
                // The first entity whose runnable contains MoFFrm_uC anchors the processor choice;
                // without an allocated anchor the PDU is left as it is.
                var allocationAnchor = pending.FirstOrDefault(e => (e.OsRunnable?.Name ?? "").Contains("MoFFrm_uC", StringComparison.Ordinal));
                if (allocationAnchor?.Task == null)
                    continue;
                // Side and candidate are both decided by comparing task Ids with _taskCountUc1, so
                // the chosen task comes from the anchor's processor.
                bool onUc1 = allocationAnchor.Task.Id <= _taskCountUc1;
                var task = tasksByRunnable.FirstOrDefault(c => onUc1 ? c.Id <= _taskCountUc1 : c.Id > _taskCountUc1);
                // The task found through the current entity's runnable name goes to the first
                // non-anchor entity, and only while that entity has no task, so each PDU gets at
                // most one assignment here.
                var target = pending.FirstOrDefault(e => !(e.OsRunnable?.Name ?? "").Contains("MoFFrm_uC", StringComparison.Ordinal));
                if (task != null && target != null && target.Task == null)
                    target.Task = task;
            }
        }
    }

    private void ImportChains(CurrentProject project)
    {
        var graphMlImporter = new GraphMlImporter { Project = project };
        List<GraphML> graphs;
        // A given LAH sheet takes precedence over any GraphML folder.
        var lah = _inputs.Explicit("lah");
        if (lah != null)
        {
            // The LAH sheet supersedes the per-chain files of the stage-A run.
            if (_inputs.EventChainFolder() is { } chainFolder)
                _log($"[INFO] event chains come from {Path.GetFileName(lah)}; the chain folder {chainFolder} is not read");
            // Missing helper files only warn; the builder then receives null for them.
            var busPduSig = _inputs.StageAFile("bus_pdu_sig.csv");
            if (busPduSig == null)
                Warn("no bus_pdu_sig.csv in the stage-A results; FlexRay/Ethernet ends of the event chains stay unresolved");
            var entityMapping = _inputs.StageAFile("Entity_Mapping.csv");
            if (entityMapping == null)
                Warn("no Entity_Mapping.csv in the stage-A results; no entity replacements applied to the event chains");
            graphs = new LahEventChainBuilder(_log).Build(
                new LahInputs(lah, busPduSig, entityMapping, _inputs.LahColumns)).ToList();
            // Built chains are also written as GraphML into a platform-named folder in the output
            // directory.
            var lahChainFolder = Path.Combine(_inputs.OutputDirectory, StageAArtifact.EventChainFolderName(_inputs.Platform));
            var written = LahEventChainBuilder.WriteGraphMl(graphs, lahChainFolder);
            _log($"[INFO] {written.Count} event chain file(s) written to {lahChainFolder}");
        }
        else if (_inputs.EventChainFolder() is { } chainFolder)
        {
            // Reads only the top folder, in ordinal file order.
            graphs = Directory.EnumerateFiles(chainFolder, "*.graphml")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(graphMlImporter.LoadGraphML)
                .ToList();
        }
        else
        {
            Warn("no LAH sheet given and no eventchain_" + _inputs.Platform.ToUpperInvariant()
                + " folder in the stage-A results; no event chains imported");
            return;
        }
        // Both sources converge here, so chains from either path are imported the same way.
        graphMlImporter.ImportEventChains(graphs);
    }

    /// <summary>Sets the measured flag of the first FrJobList 5 ms task in the
    /// exported *.meas to whether the job-list measurement runnable exists.</summary>
    private void PatchMeas(string measPath)
    {
        var meas = JObject.Parse(File.ReadAllText(measPath));
        // Without a tasks object the file is left untouched.
        if (meas["tasks"] is not JObject tasks)
            return;
        foreach (var task in tasks.Properties().Select(p => p.Value).OfType<JObject>())
        {
            // A missing name casts to null and is tested as empty; the break limits the change to
            // the first matching task.
            if ((((string)task["name"]) ?? "").Contains("_FrJobList_5ms_", StringComparison.Ordinal))
            {
                task["measured"] = _xcpNew;
                break;
            }
        }
        // The whole document is written back, replacing the exported file.
        File.WriteAllText(measPath, meas.ToString());
    }

    /// <summary>Writes the commissioning thresholds into the exported
    /// measurement config.</summary>
    private void ApplyThresholds(string measPath)
    {
        // An absent thresholds file only warns, but a named file that does not exist stops the
        // run.
        if (_inputs.ThresholdsFile == null)
        {
            Warn("no TAConfig.json given; the exporter's default threshold stands");
            return;
        }
        if (!File.Exists(_inputs.ThresholdsFile))
            throw new FileNotFoundException("The thresholds file was not found.", _inputs.ThresholdsFile);
        var thresholds = JObject.Parse(File.ReadAllText(_inputs.ThresholdsFile));
        var meas = JObject.Parse(File.ReadAllText(measPath));
        // The global value replaces the top-level threshold as a copy, leaving the parsed
        // thresholds document unchanged.
        if (thresholds["GlobalThreshold"] is { } global)
            meas["threshold"] = global.DeepClone();
        // Entries without a name or TaskThreshold are dropped; two entries with the same name make
        // ToDictionary throw.
        var taskThresholds = (thresholds["tasks"] as JArray ?? new JArray())
            .OfType<JObject>()
            .Where(t => t["name"] != null && t["TaskThreshold"] != null)
            .ToDictionary(t => (string)t["name"]!, t => t["TaskThreshold"]!, StringComparer.Ordinal);
        if (meas["tasks"] is JObject tasks)
            foreach (var task in tasks.Properties().Select(p => p.Value).OfType<JObject>())
                if (taskThresholds.TryGetValue((string)task["name"] ?? "", out var threshold))
                    task["threshold"] = threshold.DeepClone();
        File.WriteAllText(measPath, meas.ToString());
    }

    /// <summary>
    /// Local time and the release tag prefix every stage line.
    /// </summary>
    private void Step(string stage, string message)
        => _log($"{DateTime.Now:HH:mm:ss,ff} [PRJ][{stage}][{_inputs.Release}] {message}");

    private void Note(CurrentProject project, string line)
    {
        // Each note goes both into the saved project description and the log; Warn writes to the
        // log and the warning list instead.
        project.Description += line + Environment.NewLine;
        _log(line);
    }

    private void Warn(string message)
    {
        _warnings.Add(message);
        _log("[WARNING] " + message);
    }

}
