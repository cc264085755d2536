/*
 * Runs Hcp1ProjectGenerator end to end on inputs built here. Model writes minimal AMALTHEA files:
 * tasks with a priority, a periodic stimulus and runnable calls. Inputs adds two such models,
 * stage-A CSVs, a chain folder and a threshold file. Each test reloads the generated project with
 * ProjectFileService and checks tasks, timers, PDUs, event chains and the warnings. The first test
 * also parses the written .meas and imports a simulated recording against it through ImportTests,
 * so generator and importer must agree on the .meas format.
 */
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using TMAnalyzer.Core.Functions;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp1.Project;
using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Importers.Hcp1.Tests;

public sealed class GeneratorTests : TempDirectoryTest
{
    /// <summary>
    /// The xsi namespace is needed for the xsi:type attributes that mark runnable calls and
    /// periodic stimuli.
    /// </summary>
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>An AMALTHEA model: tasks with priority, periodic stimulus and runnable calls.</summary>
    internal static string Model(string path, params (string Name, int Prio, double PeriodMs, string[] Runnables)[] tasks)
    {
        XNamespace am = "http://app4mc.eclipse.org/amalthea/2.0.0";
        // Each task refers to its stimulus by the name Timer_{period}ms. Stimuli are written once
        // per distinct period, with the recurrence in microseconds: a 5 ms period gives the value
        // 5000 in unit us.
        new XDocument(new XElement(am + "Amalthea", new XAttribute(XNamespace.Xmlns + "am", am), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XElement("swModel", tasks.Select(t => new XElement("tasks",
                new XAttribute("name", t.Name), new XAttribute("priority", t.Prio), new XAttribute("stimuli", $"Timer_{t.PeriodMs}ms?type=PeriodicStimulus"),
                new XElement("activityGraph", t.Runnables.Select(r => new XElement("items",
                    new XAttribute(Xsi + "type", "am:RunnableCall"), new XAttribute("runnable", r + "?type=Runnable"))))))),
            new XElement("stimuliModel", tasks.Select(t => t.PeriodMs).Distinct().Select(p => new XElement("stimuli",
                new XAttribute(Xsi + "type", "am:PeriodicStimulus"), new XAttribute("name", $"Timer_{p}ms"),
                new XElement("recurrence", new XAttribute("value", p * 1000), new XAttribute("unit", "us"))))))).Save(path);
        return path;
    }

    /// <summary>Release inputs of two processors with the stage-A results of a HCP platform.</summary>
    internal static Hcp1ProjectInputs Inputs(string dir)
    {
        // The uC1 tasks cover the roles asserted later: the 1000 ms sync task, an ignored shutdown
        // task, the COM job list, the chained FlexRay PDU reference, a pseudo-periodic task and
        // the VDSO chain parent. MoFFrm_uC1_Tx sends PDU_Torque, and Swc_Torque_Rx is called on
        // both processors.
        string uc1 = Model(Path.Combine(dir, "uC1.amxmi"),
            ("OS_1ms_Task", 10, 1, ["Swc_A_runnable_1ms", "MoFFrm_uC1_Tx"]),
            ("OS_2Q1_1000ms_Task", 5, 1000, ["rba_Distab_JobList_Timealyzer_Proc"]),
            ("OS_Core0_Shutdown_Task", 1, 1000, ["EcuM_Shutdown"]),
            ("OS_5Q1_FrJobList_5ms_Task", 7, 5, ["Com_MainFunctionTx", "Swc_Torque_Rx"]),
            ("OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task", 8, 5, ["FrIf_JobList"]),
            ("OS_5Q1_FrSyncnJob03_5ms_Task", 8, 5, ["FrIf_Job03"]),
            ("OS_5Q1_UGW_1ms_Task", 9, 1, ["Ugw_Route", "Swc_Torque_Rx"]),
            ("OS_1D2_Chain_VDSO_1of10_5ms_Task", 6, 5, ["Vdso_Main"]));
        // OS_1C1_5ms_Task is expected to become chained to uC1's VDSO task; BswM_MainFunction
        // sends the CAN PDU.
        string uc2 = Model(Path.Combine(dir, "uC2.amxmi"),
            ("OS_1ms_Task_uC2", 10, 1, ["MoFFrm_uC2_Rx", "Swc_Torque_Rx"]),
            ("OS_10ms_Task_uC2", 5, 10, ["BswM_MainFunction"]),
            ("OS_1C1_5ms_Task", 6, 5, ["Swc_B_runnable_5ms"]));

        string stageA = Directory.CreateDirectory(Path.Combine(dir, "results")).FullName;
        // The stage-A CSVs are ';'-separated with a Bus;Pdu;Runnable header; PDU_Torque has a
        // sending and a receiving runnable.
        File.WriteAllText(Path.Combine(stageA, "hssl_pdus.csv"),
            "Bus;Pdu;Runnable\nHSSL_uC1_uC2;PDU_Torque;MoFFrm_uC1_Tx\nHSSL_uC1_uC2;PDU_Torque;Swc_Torque_Rx\n");
        // no flxray_pdus.csv: the FlexRay CSVs are joined; the first one's last line has no newline
        File.WriteAllText(Path.Combine(stageA, "FlexRay_A.csv"), "Bus;Pdu;Runnable\nFR_A;PDU_Speed;FrIf_JobList");
        // The joined file checked later has one header and one line per row, so the first file's
        // missing final newline must not merge two rows.
        File.WriteAllText(Path.Combine(stageA, "FlexRay_B.csv"), "Bus;Pdu;Runnable\nFR_A;PDU_Yaw;FrIf_Job03\n");
        // No lin, eth or Service_Mapping file is written, which gives the three warnings the first
        // test expects.
        File.WriteAllText(Path.Combine(stageA, "can_pdus.csv"), "Bus;Pdu;Runnable\nCAN_1;PDU_Door;BswM_MainFunction\n");
        // Entity_Mapping.csv has no header and holds entity;replacement pairs; this gives the
        // single replacement Swc_Torque_Rx.
        File.WriteAllText(Path.Combine(stageA, "Entity_Mapping.csv"), "Swc_Torque;Swc_Torque_Rx\n");
        string chains = Directory.CreateDirectory(Path.Combine(stageA, "eventchain_HCP")).FullName;
        // The chain graph carries only its name as data; the project is expected to load it as the
        // event chain named Torque.
        File.WriteAllText(Path.Combine(chains, "Torque.graphml"),
            """<graphml xmlns="http://graphml.graphdrawing.org/xmlns"><graph id="G"><data key="name">Torque</data><node id="n0" /><node id="n1" /><edge id="e0" source="n0" target="n1" /></graph></graphml>""");
        string thresholds = Path.Combine(dir, "TAConfig.json");
        // Global threshold 1.4; OS_1ms_Task overrides it with 1.2, and the "Unknown" entry names
        // no model task and has no threshold.
        File.WriteAllText(thresholds, """{ "GlobalThreshold": 1.4, "tasks": [ { "name": "OS_1ms_Task", "TaskThreshold": 1.2 }, { "name": "Unknown" } ] }""");
        // The project file is named after the first three arguments, giving R1_Oem_hcp.json in the
        // out folder.
        return new Hcp1ProjectInputs("R1", "Oem", "hcp", uc1, uc2, stageA, thresholds, Path.Combine(dir, "out"), "1.0");
    }

    [Fact]
    public void GeneratesTheProjectAndTheMeasFromTheReleaseInputs()
    {
        var log = new List<string>();
        // log.Add collects every line the generator logs, for the chaining check at the end.
        Hcp1ProjectOutput output = Hcp1ProjectGenerator.Generate(Inputs(_dir), log.Add);

        Assert.Equal(Path.Combine(_dir, "out", "R1_Oem_hcp.json"), output.ProjectPath);
        Assert.Equal(["lin_pdus.csv not found in the stage-A results; LIN not imported",
                      "eth_pdus.csv not found in the stage-A results; ETH not imported",
                      "Service_Mapping.csv not found in the stage-A results; SERVICE not imported"], output.Warnings);

        CurrentProject project = ProjectFileService.LoadFromJson(output.ProjectPath, _dir);
        SystemSetting settings = project.SystemSetting;
        // Single makes a lookup fail if a name is missing or appears twice in the reloaded
        // project.
        OsTask Task(string name) => settings.Tasks.Single(t => t.Name == name);
        Assert.Equal(["uC1", "uC2"], settings.Processors.Select(p => p.Name));
        Assert.Equal(["OS_Timer", "FlxRay_Timer"], settings.Timers.Select(t => t.Name));
        Assert.True(Task("OS_Core0_Shutdown_Task").Ignore);
        string[] Applied(string application) => settings.Tasks.Where(t => t.Application == application).Select(t => t.Name!).Order().ToArray();
        Assert.Equal(["OS_1C1_5ms_Task", "OS_1ms_Task"], Applied("SWC"));
        Assert.Equal(["OS_5Q1_FrJobList_5ms_Task"], Applied("COM"));
        // The SWC and COM tasks make three, so every other task, ignored ones included, is
        // expected to be BSW.
        Assert.Equal(settings.Tasks.Count - 3, Applied("BSW").Length);
        Assert.Equal("OS_2Q1_1000ms_Task", settings.SyncTask?.Name);
        // After the JSON reload, SyncTask must be the very object in Tasks, not an equal copy.
        Assert.Same(Task("OS_2Q1_1000ms_Task"), settings.SyncTask);
        Assert.True(Task("OS_5Q1_UGW_1ms_Task").IsPseudoPeriodic);
        Assert.True(Task("OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task").PduReference);
        // The uC2 task comes back as OsTaskChained, and its one parent is the same object as the
        // uC1 VDSO task.
        var chained = Assert.IsType<OsTaskChained>(Task("OS_1C1_5ms_Task"));
        Assert.Same(Task("OS_1D2_Chain_VDSO_1of10_5ms_Task"), Assert.Single(chained.Parent).Task);
        Assert.Equal(["OS_5Q1_FrJobList_5ms_Task", "OS_5Q1_FrSyncnJob03_5ms_Task", "OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task"],
            settings.Tasks.Where(t => t.Timer?.Name == "FlxRay_Timer").Select(t => t.Name).Order());
        Assert.Equal("OS_Timer", Task("OS_1C1_5ms_Task").Timer?.Name);

        // PDU ids follow the order HSSL, FlexRay (file A before B), CAN; buses follow the same
        // order.
        Assert.Equal(["PDU_Torque", "PDU_Speed", "PDU_Yaw", "PDU_Door"], settings.TimedPdus.OrderBy(p => p.Id).Select(p => p.Name));
        Assert.Equal(["HSSL_uC1_uC2", "FR_A", "CAN_1"], settings.DataBuses.OrderBy(b => b.Id).Select(b => b.Name));
        Assert.Equal(["Bus;Pdu;Runnable", "FR_A;PDU_Speed;FrIf_JobList", "FR_A;PDU_Yaw;FrIf_Job03"], File.ReadLines(Path.Combine(_dir, "out", "flxray_pdus.csv")));
        // the receiver called by a task of each processor (and by an ignored one) goes to the one on the sender's processor
        Assert.Equal(["OS_1ms_Task", "OS_5Q1_UGW_1ms_Task"], settings.TimedPdus[0].ProcessingEntities.Select(e => e.Task?.Name));
        Assert.Equal("Swc_Torque_Rx", Assert.Single(settings.EventChainReplacements).Replacement);
        Assert.Equal("Torque", Assert.Single(settings.EventChains).Graph.Get("name"));

        JObject meas = JObject.Parse(File.ReadAllText(output.MeasPath));
        // The .meas keeps its tasks as an object of named properties; only the values are
        // searched, by their name field.
        var tasks = ((JObject)meas["tasks"]!).Properties().Select(p => (JObject)p.Value).ToList();
        JObject MeasTask(string name) => tasks.Single(t => (string?)t["name"] == name);
        // ignored tasks are not measured, but the job list is where the model has the runnable that measures it
        Assert.False((bool)MeasTask("OS_Core0_Shutdown_Task")["measured"]!);
        Assert.True(Task("OS_5Q1_FrJobList_5ms_Task").Ignore);
        Assert.True((bool)MeasTask("OS_5Q1_FrJobList_5ms_Task")["measured"]!);
        // The global threshold is written at the top level; OS_1ms_Task gets its own 1.2, and a
        // task not in TAConfig.json gets no threshold key.
        Assert.Equal(1.4, (double)meas["threshold"]!);
        Assert.Equal(1.2, (double)MeasTask("OS_1ms_Task")["threshold"]!);
        Assert.Null(MeasTask("OS_1ms_Task_uC2")["threshold"]);
        // sync and pdu_reference hold project task ids, so they must match the ids in the reloaded
        // project.
        Assert.Equal(Task("OS_2Q1_1000ms_Task").Id, (int)meas["sync"]!);
        Assert.Equal(Task("OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task").Id, (int)meas["pdu_reference"]!);
        // Every model period (1, 5, 10 and 1000 ms) divides 1000, and the longest is also 1000.
        Assert.Equal(1000, (double)meas["hyperperiod_length"]!);
        // The parents are written in compact form as [parent id, 1, 0] triples, the same shape
        // HyperperiodTaskInfo takes in AnalysisTests.
        Assert.Equal($"[[{Task("OS_1D2_Chain_VDSO_1of10_5ms_Task").Id},1,0]]", MeasTask("OS_1C1_5ms_Task")["parents"]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("%TASK_PRELUDE_uC2%OS_1ms_Task_uC2%CNT%", (string?)MeasTask("OS_1ms_Task_uC2")["activation_counter"]);
        // the chained copy keeps its parent's period and its own processor
        JObject c1 = MeasTask("OS_1C1_5ms_Task");
        // The chained task is on uC2 (proc 1), while its 5 ms period equals its uC1 parent's.
        Assert.Equal((5.0, 1, "uC2"), ((double)c1["period"]!, (int)c1["proc"]!, (string?)c1["device"]));
        Assert.Contains(log, l => l.Contains("[INFO] chained OS_1C1_5ms_Task to OS_1D2_Chain_VDSO_1of10_5ms_Task"));

        // a recording of the measured tasks imports against the generated .meas: the sync task's
        // first job is cropped away and its next one starts the hyperperiods, so 4 s give one
        var recording = new TestRecording
        {
            DurationMs = 4050, HyperperiodMs = 1000,
            Tasks = [new SimTask(1, "OS_1ms_Task", 0, 0, 10, 1, 5_000, PhaseMs: 0.2),
                     new SimTask(2, "OS_2Q1_1000ms_Task", 0, 0, 5, 1000, 30_000, PhaseMs: 0.1),
                     new SimTask(3, "OS_5Q1_FrSyncnJob1_Chain_1of5_5ms_Task", 0, 0, 8, 5, 20_000, PhaseMs: 0.5),
                     new SimTask(4, "OS_1ms_Task_uC2", 1, 1, 10, 1, 4_000, PhaseMs: 0.2),
                     new SimTask(5, "OS_1D2_Chain_VDSO_1of10_5ms_Task", 0, 0, 6, 5, 10_000, PhaseMs: 1),
                     new SimTask(6, "OS_1C1_5ms_Task", 1, 1, 6, 5, 10_000, PhaseMs: 1.3)]
        };
        (string mdf, _) = recording.Write(Path.Combine(_dir, "rec"));
        // The generated .meas is handed to the importer through its "meas" option.
        ImportResult result = ImportTests.Import(mdf, new Dictionary<string, string> { ["meas"] = output.MeasPath });
        var (_, _, rows) = ImportTests.ReadBin(Assert.Single(result.BinFiles));
        // With one 1000 ms hyperperiod and a 5 ms period, the chained task is expected to have
        // 1000 / 5 = 200 rows whose third column is 10_000, the value given to it in the
        // recording.
        Assert.Equal(200, rows[Task("OS_1C1_5ms_Task").Id].Count(r => r[2] == 10_000));
    }

    [Fact]
    public void OnlyTheNamedSyncJobsGoOnTheFlexRayTimer()
    {
        // Of the five FlexRay sync jobs, only Job2_Chain and Job10 are expected on the FlexRay
        // timer; Job8_Chain, Job11 and Job3 are not.
        string model = Model(Path.Combine(_dir, "uC1.amxmi"),
            ("OS_5Q1_FrSyncnJob2_Chain_1of5_5ms_Task", 8, 5, []), ("OS_5Q1_FrSyncnJob8_Chain_1of5_5ms_Task", 8, 5, []),
            ("OS_5Q1_FrSyncnJob10_5ms_Task", 8, 5, []), ("OS_5Q1_FrSyncnJob11_5ms_Task", 8, 5, []), ("OS_5Q1_FrSyncnJob3_5ms_Task", 8, 5, []));
        // Only the uC1 model is given: uC2, the stage-A folder and the thresholds are null, and
        // the last optional argument is left out.
        var inputs = new Hcp1ProjectInputs("R1", "Oem", "hcp", model, null!, null!, null!, Path.Combine(_dir, "out"));

        Hcp1ProjectOutput output = Hcp1ProjectGenerator.Generate(inputs);

        CurrentProject project = ProjectFileService.LoadFromJson(output.ProjectPath, _dir);
        Assert.Equal(["OS_5Q1_FrSyncnJob10_5ms_Task", "OS_5Q1_FrSyncnJob2_Chain_1of5_5ms_Task"],
            project.SystemSetting.Tasks.Where(t => t.Timer?.Name == "FlxRay_Timer").Select(t => t.Name).Order());
        // nothing but the uC1 model: a warning for each missing input
        Assert.Equal(["no uC2 Amalthea model given; the project covers uC1 only",
                      "hssl_pdus.csv not found in the stage-A results; HSSL not imported",
                      "flxray_pdus.csv not found in the stage-A results; FLXRAY not imported",
                      "can_pdus.csv not found in the stage-A results; CAN not imported",
                      "lin_pdus.csv not found in the stage-A results; LIN not imported",
                      "eth_pdus.csv not found in the stage-A results; ETH not imported",
                      "Service_Mapping.csv not found in the stage-A results; SERVICE not imported",
                      "Entity_Mapping.csv not found in the stage-A results; ENTITY not imported",
                      "no LAH sheet given and no eventchain_HCP folder in the stage-A results; no event chains imported",
                      "no TAConfig.json given; the exporter's default threshold stands"], output.Warnings);
        Assert.Equal(["uC1"], project.SystemSetting.Processors.Select(p => p.Name));

        // A uC2 path that names no file throws FileNotFoundException, while a null uC2 only gives
        // a warning.
        var missing = Assert.Throws<FileNotFoundException>(() => Hcp1ProjectGenerator.Generate(inputs with { AmaltheaUc2 = Path.Combine(_dir, "none.amxmi") }));
        Assert.Equal("The uC2 Amalthea model was not found.", missing.Message);
    }

    [Fact]
    public void ALahSheetReplacesTheChainFolder()
    {
        Hcp1ProjectInputs inputs = Inputs(_dir);
        // LahTests.Sheet writes an LAH sheet and its bus_pdu_sig file; the latter is copied into
        // the stage-A results.
        var lah = LahTests.Sheet(_dir);
        File.Copy(lah.BusPduSigFile, Path.Combine(inputs.StageAResults, "bus_pdu_sig.csv"));
        var log = new List<string>();

        Hcp1ProjectOutput output = Hcp1ProjectGenerator.Generate(inputs with { Artifacts = new Dictionary<string, string> { ["lah"] = lah.LahFile } }, log.Add);

        // The graphs come from the sheet and are written to the output's eventchain_HCP folder;
        // the Torque chain from the stage-A folder is absent.
        Assert.Equal(["Brake.graphml", "Steer.graphml"], Directory.GetFiles(Path.Combine(inputs.OutputDirectory, "eventchain_HCP")).Select(Path.GetFileName).Order());
        CurrentProject project = ProjectFileService.LoadFromJson(output.ProjectPath, _dir);
        Assert.Equal(["Brake", "Steer"], project.SystemSetting.EventChains.Select(g => g.Graph.Get("name")).Order());
        // The generator logs that the stage-A chain folder is skipped, with that folder's full
        // path.
        Assert.Contains(log, l => l.EndsWith("the chain folder " + Path.Combine(inputs.StageAResults, "eventchain_HCP") + " is not read"));
    }
}
