/*
 * Tests how a LAH sheet in CSV is read into records and turned into one GraphML event chain per
 * chain name. Sheet writes the sheet, a bus/PDU/signal list and an entity mapping into the test
 * directory. The builder test builds the graphs from those files, writes them and reads the
 * GraphML back through the Data helper. The other tests check that the layout comes from the
 * header, how single cells are read, and which file FindInFolder picks for a platform.
 */
using System.Xml.Linq;
using TMAnalyzer.Importers.Hcp1.EventChainLah;
using TMAnalyzer.Model.EventChain;

namespace TMAnalyzer.Importers.Hcp1.Tests;

public sealed class LahTests : TempDirectoryTest
{
    /// <summary>
    /// Every GraphML element carries this namespace, so each Element and Elements lookup has to be
    /// qualified with it or it finds nothing.
    /// </summary>
    private static readonly XNamespace G = "http://graphml.graphdrawing.org/xmlns";

    /// <summary>
    /// Sixteen semicolon-separated column names in the layout Sheet uses; the folder test also
    /// writes it as the content of every candidate file.
    /// </summary>
    internal const string Header = "Chain Name;Anf._Typ;Sender SWC;Sender Runnable;Signal Name;Receiver SWC;Receiver Runnable;" +
        "Event Chain Execution Time;Data Age;Latency Constraint Type;Prevent Data Loss;Sender Surrogate Key;Receiver Surrogate Key;" +
        "Stimulus Synchronization;Response Synchronization;Requirement";

    /// <summary>A LAH sheet with its bus/PDU/signal list and entity mapping.</summary>
    internal static LahInputs Sheet(string dir)
    {
        string lah = Path.Combine(dir, "LAH_HCP.csv");
        // Three functional rows and one informative row form the Brake chain; the informative
        // REQ-4 row leads to no nodes in the built graph. The Steer row has a quoted cell that
        // holds two signals on separate lines.
        File.WriteAllText(lah, string.Join("\n",
            Header,
            "Brake;Funktionale Anf.;SWC_Sensor;R_Read;BrakePedal;SWC_Ctrl;R_Ctrl;2 - 5 ms;;age (backward);;1;2;<=3ms;;REQ-1",
            "Brake;Funktionale Anf.;SWC_Ctrl;R_Ctrl;BrakeCmd;FlexRay;;;10 ms;;;2;3;;;REQ-2",
            "Brake;Funktionale Anf.;SWC_Ctrl;R_Ctrl;BrakeLight;SWC_Light;PreventDataLoss;;;;;2;4;;;REQ-3",
            "Brake;Informative Anf.;SWC_Ctrl;R_Ctrl;Ignored;SWC_Other;R_Other;;;;;2;9;;;REQ-4",
            "Steer;Funktionale Anf.;Ethernet;;\"SteerAngle\nSteerRate\";Swc_Torque;R_Steer;250 µs;;;;5;6;;;REQ-5") + "\n");
        string busPduSig = Path.Combine(dir, "bus_pdu_sig.csv");
        // BrakeCmd is carried on FlexRay_A, which becomes the FlexRay end in the age edge's
        // description.
        File.WriteAllText(busPduSig, "Bus;Pdu;Signal\nFlexRay_A;PDU_Brake;BrakeCmd\nVLAN_12;PDU_Steer;SteerAngle\n");
        string entities = Path.Combine(dir, "Entity_Mapping.csv");
        // Swc_Torque is listed here, so the Steer graph names its receiver after it with
        // Placeholder nodes.
        File.WriteAllText(entities, "Swc_Torque;Swc_Torque_Rx\n");
        return new LahInputs(lah, busPduSig, entities);
    }

    /// <summary>
    /// Returns the text of the first data child whose key attribute matches, or null if there is
    /// none, so an absent key compares as null.
    /// </summary>
    private static string? Data(XElement element, string key) =>
        element.Elements(G + "data").FirstOrDefault(d => (string?)d.Attribute("key") == key)?.Value;

    [Fact]
    public void BuildsOneGraphMlEventChainPerChain()
    {
        var graphs = new LahEventChainBuilder().Build(Sheet(_dir));
        // WriteGraphMl writes one file per built graph into the chains folder and returns the
        // paths it wrote.
        var written = LahEventChainBuilder.WriteGraphMl(graphs, Path.Combine(_dir, "chains"));

        // The names are sorted before comparing, so the order in which the files are written does
        // not matter.
        Assert.Equal(["Brake.graphml", "Steer.graphml"], written.Select(Path.GetFileName).Order());
        XElement brake = XDocument.Load(Path.Combine(_dir, "chains", "Brake.graphml")).Root!.Element(G + "graph")!;
        Assert.Equal("Brake", Data(brake, "name"));
        var nodes = brake.Elements(G + "node").ToDictionary(n => (string)n.Attribute("id")!);
        string Node(string id) => $"{Data(nodes[id], "nodeName")}/{Data(nodes[id], "nodeType")}/{Data(nodes[id], "nodeEvent")}";
        // an In and an Out node per entity: the sensor, the controller, the FlexRay signal and the light's signal
        Assert.Equal(["R_Read/SwcEvent/In", "R_Read/SwcEvent/Out", "R_Ctrl/SwcEvent/In", "R_Ctrl/SwcEvent/Out",
                      "BrakeCmd/SignalEvent/In", "BrakeCmd/SignalEvent/Out", "BrakeLight/SignalEvent/In", "BrakeLight/SignalEvent/Out"],
            nodes.Keys.Select(Node));

        // Each edge is paired with the name/event text of its source and target, so the assertions
        // can pick edges by their endpoints.
        var edges = brake.Elements(G + "edge").Select(e => (From: Data(nodes[(string)e.Attribute("source")!], "nodeName") + "/" + Data(nodes[(string)e.Attribute("source")!], "nodeEvent"),
            To: Data(nodes[(string)e.Attribute("target")!], "nodeName") + "/" + Data(nodes[(string)e.Attribute("target")!], "nodeEvent"), Edge: e)).ToList();
        // The first row's "age (backward)" cell becomes LatencyAndAge on the data flow edge from
        // the sensor to the controller.
        var flow = Assert.Single(edges, e => e.From == "R_Read/Out" && e.To == "R_Ctrl/In" && Data(e.Edge, "edgeType") == "DataFlow");
        Assert.Equal("BrakePedal", Data(flow.Edge, "signals"));
        Assert.Equal("LatencyAndAge", Data(flow.Edge, "latencyConstraintType"));
        var age = Assert.Single(edges, e => Data(e.Edge, "timeDifferenceRestrictionType") == "Age");
        // The "10 ms" Data Age of the REQ-2 row is written as the time 10, in milliseconds.
        Assert.Equal(("R_Ctrl/Out", "BrakeCmd/In", "10", "REQ-2"), (age.From, age.To, Data(age.Edge, "time"), Data(age.Edge, "requirement")));
        // the FlexRay end is the bus that carries the signal
        Assert.Equal("Data Age (10ms): SWC_Ctrl (R_Ctrl) --> FlexRay_A", Data(age.Edge, "description"));
        var loss = Assert.Single(edges, e => Data(e.Edge, "restrictionType") == "PreventLoss");
        Assert.Equal(("R_Ctrl/Out", "BrakeLight/In", "REQ-3"), (loss.From, loss.To, Data(loss.Edge, "requirement")));
        // the execution time runs from the chain's first node to each of its last ones, as an upper and a lower bound
        var execution = edges.Where(e => Data(e.Edge, "timeDifferenceRestrictionType") == "Execution").ToList();
        // The "2 - 5 ms" cell gives two bounds, and the chain has two last nodes, so 2 × 2 = 4
        // execution edges.
        Assert.Equal(4, execution.Count);
        Assert.All(execution, e => Assert.Equal("R_Read/In", e.From));
        Assert.Equal(["BrakeCmd/Out", "BrakeLight/Out"], execution.Select(e => e.To).Distinct().Order());
        Assert.Equal(["2", "5"], execution.Select(e => Data(e.Edge, "time")).Distinct().Order());
        Assert.All(execution, e => Assert.Equal("Event Chain Execution Time (2ms - 5ms)", Data(e.Edge, "description")));
        // The "<=3ms" stimulus cell gives the relation LessEqualThan and the value 3.
        Assert.Equal(RestrictionRelation.LessEqualThan, Enum.Parse<RestrictionRelation>(Data(brake, "stimulusRestrictionRelation")!));
        Assert.Equal(("3", "Stimulus Syncronization (3ms)"), (Data(brake, "stimulusRestrictionValue"), Data(brake, "stimulusDescription")));

        XElement steer = XDocument.Load(Path.Combine(_dir, "chains", "Steer.graphml")).Root!.Element(G + "graph")!;
        // the Ethernet end is named by its two signals, the entity of the mapping becomes a placeholder
        Assert.Equal(["SteerAngle/SignalEvent", "SteerAngle/SignalEvent", "SteerRate/SignalEvent", "SteerRate/SignalEvent",
                      "Swc_Torque/Placeholder", "Swc_Torque/Placeholder"],
            steer.Elements(G + "node").Select(n => $"{Data(n, "nodeName")}/{Data(n, "nodeType")}").Order());
        // "250 µs" is written as 0.25 ms. OfType drops the null time of edges that have no time
        // key.
        Assert.Equal(["0.25"], steer.Elements(G + "edge").Select(e => Data(e, "time")).OfType<string>().Distinct());
    }

    [Fact]
    public void TheSheetLayoutComesFromItsHeader()
    {
        string lah = Path.Combine(_dir, "aliases.csv");
        // other column order, an alias, a comma as delimiter and no optional columns
        File.WriteAllText(lah, " anforderungstyp ,Chain Name,Sender SWC,Sender Runnable,Signal Name,Receiver SWC,Receiver Runnable," +
            "Event Chain Execution Time,Data Age,Latency Constraint Type,Prevent Data Loss\n" +
            "Funktionale Anf.,C1,S,R1,Sig,T,R2,1.5 s,age 12.5 ms,reaction (forward),True\n" +
            "Funktionale Anf.,C1,S,R1,Sig,T,R2,,,Age,true\n");

        var records = LahParser.Parse(lah);

        var (first, second) = (records[0], records[1]);
        Assert.Equal(("C1", "Funktionale Anf."), (first.ChainName, first.AnfTyp));
        // "1.5 s" is read as 1500 ms and "age 12.5 ms" as 12.5.
        Assert.Equal((1500.0, 12.5, true), (first.EventChainExecTimeUpperBound, first.DataAge, first.PreventDataLoss));
        Assert.Equal(GraphMLEventChainExtension.LatencyConstraintType.LatencyAndReaction, first.LatencyConstraintType);
        // An empty Data Age cell gives NaN, and the missing Sender Surrogate Key column gives -1.
        Assert.Equal((double.NaN, false, -1), (second.DataAge, second.PreventDataLoss, second.SenderKey));
        Assert.Equal(GraphMLEventChainExtension.LatencyConstraintType.Latency, second.LatencyConstraintType);
        // Lists the column index of each field in the Header's order, with -1 for absent columns.
        // Chain Name is the second column here, so it comes first as 1; the type column is first,
        // so it comes second as 0.
        Assert.Equal("1:0:2:3:4:5:6:7:8:9:10:-1:-1:-1:-1:-1", LahColumns.FromHeader(LahParser.ReadHeader(lah)).ToString());

        File.WriteAllText(lah, "Chain Name;Anf._Typ;Sender SWC;Sender Runnable;Signal Name;Receiver SWC;Receiver Runnable;Event Chain Execution Time;Latency Constraint Type;Prevent Data Loss\n");
        // The missing required column stops the parse, and the message names it along with the
        // header that was found.
        var missing = Assert.Throws<InvalidDataException>(() => LahParser.Parse(lah));
        Assert.StartsWith("LAH sheet has no \"Data Age\" column; header: Chain Name, Anf._Typ,", missing.Message);
    }

    [Fact]
    public void ExecutionTimesSyncsAndSignalsAreReadFromTheirCells()
    {
        var record = new LahRecord { EventChainExecTime = "500 µs - 2 ms", StimulusSync = "3ms", ResponseSync = "> 1.5 ms" };
        // The setter splits the range into its bounds in milliseconds and stores the cell
        // normalized, with the µs value converted and the spaces inside each value dropped.
        Assert.Equal((0.5, 2.0), (record.EventChainExecTimeLowerBound, record.EventChainExecTimeUpperBound));
        Assert.Equal("0.5ms - 2ms", record.EventChainExecTime);
        // a sync without relation is an upper bound
        Assert.Equal((RestrictionRelation.LessEqualThan, 3.0), (record.StimulusSyncRelation, record.StimulusSyncWidth));
        Assert.Equal(">1.5ms", record.ResponseSync);
        Assert.Equal(RestrictionRelation.NotEqualTo, new LahRecord { StimulusSync = "!= 2ms" }.StimulusSyncRelation);
        Assert.Equal(RestrictionRelation.None, new LahRecord { StimulusSync = "n/a" }.StimulusSyncRelation);
        Assert.Equal(250.0, new LahRecord { EventChainExecTime = "0.25 s" }.EventChainExecTimeUpperBound);
        // A number without a unit is rejected with an ArgumentException.
        Assert.Equal("can't parse unit from 5", Assert.Throws<ArgumentException>(() => new LahRecord { EventChainExecTime = "5" }).Message);

        // SplitSignals makes one record per non-empty line of the signal cell and copies the other
        // fields, such as ChainName, to each of them.
        Assert.Equal(["a", "b", "c"], new LahRecord { SignalName = "a\r\nb\n\nc", ChainName = "C" }.SplitSignals().Select(r => r.SignalName));
        Assert.All(new LahRecord { SignalName = "a\nb", ChainName = "C" }.SplitSignals(), r => Assert.Equal("C", r.ChainName));
    }

    [Fact]
    public void TheSheetOfAPlatformIsFoundInItsFolder()
    {
        // The candidates are an archived copy, a copy with a differently cased name and extension,
        // a name starting with "~$", and the sheet of another platform.
        foreach (string file in new[] { "old/Archiv/LAH_PPE.csv", "run/lah_ppe.CSV", "~$LAH_PPE.csv", "LAH_PPC.csv" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, file))!);
            File.WriteAllText(Path.Combine(_dir, file), Header);
        }
        // Only the copy under run is expected, even though the archived copy has the same name.
        Assert.Equal(Path.Combine(_dir, "run", "lah_ppe.CSV"), LahParser.FindInFolder(_dir, "ppe"));
        Assert.Null(LahParser.FindInFolder(_dir, "XY"));
        // A folder that does not exist gives null rather than an exception.
        Assert.Null(LahParser.FindInFolder(Path.Combine(_dir, "none"), "PPE"));
    }
}
