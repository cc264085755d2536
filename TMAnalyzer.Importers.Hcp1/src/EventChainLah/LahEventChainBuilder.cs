/*
 * Reads a LAh requirement CSV and builds one GraphML event chain per chain name; WriteGraphMl then
 * saves the chains to disk. Build splits each parsed row into per-signal records, runs them
 * through a sanitizer that must be initialized first, keeps only functional requirement rows and
 * groups them by chain. ConvertToEventChain walks a group's rows in order, creating each entity
 * once as an In/Out node pair and joining sender Out to receiver In. Chain-wide constraints are
 * gathered across the rows, with later rows overriding earlier ones, and applied only after every
 * row has been read.
 */
using System.Xml;
using System.Xml.Serialization;
using graphml;
using GraphMLEventChainExtension;
using TMAnalyzer.Model.EventChain;

using static GraphMLEventChainExtension.NodeType;
using static GraphMLEventChainExtension.NodeEvent;
using static GraphMLEventChainExtension.EdgeType;
using static GraphMLEventChainExtension.EdgeRestrictionType;
using static GraphMLEventChainExtension.EdgeRestrictionCondition;
using static GraphMLEventChainExtension.EdgeTimeDifferenceRestrictionType;
using static GraphMLEventChainExtension.NodeExtension;
using static GraphMLEventChainExtension.EdgeExtension;
using static GraphMLEventChainExtension.GraphMLExtension;


namespace TMAnalyzer.Importers.Hcp1.EventChainLah;

/// <summary>
/// Turns a LAh file into one GraphML event chain per distinct chain name,
/// sanitizing entities against the BusPduSig file along the way.
/// </summary>
public class LahEventChainBuilder
{
	private readonly Action<string> _log;

	public LahEventChainBuilder(Action<string>? log = null)
	{
		// A no-op default lets every log call skip null checks.
		_log = log ?? (_ => { });
	}

	public IReadOnlyList<graphml.GraphML> Build(LahInputs inputs)
	{
		var sanitizer = new LahSanitizer();
		sanitizer.Init(inputs.BusPduSigFile, _log);

		var replacements = ReadReplacements(inputs.EntityMappingFile);

		var records = LahParser.Parse(inputs.LahFile, inputs.Columns)
			.SelectMany(it => it.SplitSignals())
			.Select(sanitizer.Sanitize)
			.ToList();

		// Names are taken from all sanitized records, before the functional-requirement filter
		// below.
		var eventChainNames = records.Select(it => it.ChainName).Distinct().ToList();

		// The match is exact and case-sensitive; rows of any other type add nothing to the graphs.
		var lines = records
			.Where(it => it.AnfTyp == "Funktionale Anf.")
			.Select(it => LahLine.From(it, eventChainNames, replacements))
			.ToList();

		// GroupBy keeps first-appearance order of chains and row order within each chain, which
		// decides which row's chain-wide values win.
		var ret = lines.GroupBy(it => it.ChainName).Select(group => ConvertToEventChain(group.Key, group)).ToList();

		_log($"[INFO] {ret.Count} event chain(s) from {lines.Count} functional requirement rows of {Path.GetFileName(inputs.LahFile)}");
		return ret;
	}

	/// <summary>
	/// Entity names listed in the entity mapping file, the first field of
	/// each line; empty when there is no such file.
	/// </summary>
	public static HashSet<string> ReadReplacements(string? entityMappingFile)
	{
		// A null, blank or missing path gives an empty set rather than an error.
		if (string.IsNullOrWhiteSpace(entityMappingFile) || !File.Exists(entityMappingFile))
			return [];

		// A line without ';' contributes whole, a blank line contributes an empty string, and
		// repeats collapse in the set.
		return File.ReadLines(entityMappingFile)
			.Select(it => it.Split(';')[0])
			.ToHashSet();
	}

	/// <summary>
	/// Writes every chain as `&lt;name&gt;.graphml`, the directory first cleared
	/// of previous runs' output. Duplicate chain names get a ` (n)` suffix.
	/// </summary>
	public static IReadOnlyList<string> WriteGraphMl(IEnumerable<graphml.GraphML> graphs, string folder)
	{
		Directory.CreateDirectory(folder);
		// Every .graphml file in the folder is removed, whether or not this code wrote it.
		foreach (var file in Directory.EnumerateFiles(folder, "*.graphml"))
			File.Delete(file);

		var serializer = new XmlSerializer(typeof(graphml.GraphML));
		var written = new List<string>();
		var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var graph in graphs)
		{
			var name = graph.GetName();
			foreach (var c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');

			var file = name + ".graphml";
			// Names are compared case-insensitively, so chains "X", "x" and "X" give "X.graphml",
			// "x (1).graphml" and "X (2).graphml"; names that match only after the '_' replacement
			// are caught here too.
			for (var n = 1; !used.Add(file); n++)
				file = $"{name} ({n}).graphml";

			var path = Path.Combine(folder, file);
			// FileMode.Create truncates an existing file; both usings end with each iteration, the
			// writer first, so it flushes before the stream closes.
			using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			// indented, without duplicate namespace declarations
			var settings = new XmlWriterSettings { Indent = true, NamespaceHandling = NamespaceHandling.OmitDuplicates };
			using var writer = XmlWriter.Create(stream, settings);
			serializer.Serialize(writer, graph);
			written.Add(path);
		}
		return written;
	}

	private graphml.GraphML ConvertToEventChain(string name, IEnumerable<LahLine> records)
	{
		var ret = new graphml.GraphML();

		ret.InitKeys();
		ret.SetName(name);

		// NaN marks a bound no row has set; later checks test for it.
		double executionTimeLowerBound = double.NaN, executionTimeUpperBound = double.NaN;
		string execTimeRequirement = string.Empty, execTimeDescription = string.Empty;

		RestrictionRelation stimulusRelation = default;
		double stimulusRelationValue = double.NaN;
		string stimulusRequirement = string.Empty, stimulusDescription = string.Empty;

		RestrictionRelation responseRelation = default;
		double responseRelationValue = double.NaN;
		string responseRequirement = string.Empty, responseDescription = string.Empty;

		// Maps (type, name, SWC, id) to the ids of that entity's In and Out nodes, so rows naming
		// the same entity share one node pair.
		var lookup = new Dictionary<(NodeType, string, string, int), (string, string)>();

		foreach (var record in records)
		{
			// Example: a row with bounds 10 and 20 gives "(10ms - 20ms)"; a later row with only
			// upper 30 keeps lower 10, sets upper 30 and replaces the text with "(30ms)".
			if (double.IsFinite(record.ExecutionTimeLowerBound))
			{
				executionTimeLowerBound = record.ExecutionTimeLowerBound;
				execTimeRequirement = record.RequirementId;
				execTimeDescription = Inv($"Event Chain Execution Time ({executionTimeLowerBound}ms - {record.ExecutionTimeUpperBound}ms)");
			}

			if (double.IsFinite(record.ExecutionTimeUpperBound))
			{
				executionTimeUpperBound = record.ExecutionTimeUpperBound;
				// Only an upper-only row sets the text here, so a row with both bounds keeps its
				// range wording.
				if (!double.IsFinite(record.ExecutionTimeLowerBound))
				{
					execTimeRequirement = record.RequirementId;
					execTimeDescription = Inv($"Event Chain Execution Time ({record.ExecutionTimeUpperBound}ms)");
				}
			}

			// The last row in the group with a relation decides the stimulus values; response
			// works the same way below.
			if (record.StimulusSync.Relation is not RestrictionRelation.None)
			{
				stimulusRelation = record.StimulusSync.Relation;
				stimulusRelationValue = record.StimulusSync.Value;
				stimulusRequirement = record.RequirementId;
				stimulusDescription = Inv($"Stimulus Syncronization ({RelationText(stimulusRelation)}{stimulusRelationValue}ms)");
			}

			if (record.ResponseSync.Relation is not RestrictionRelation.None)
			{
				responseRelation = record.ResponseSync.Relation;
				responseRelationValue = record.ResponseSync.Value;
				responseRequirement = record.RequirementId;
				responseDescription = Inv($"Response Syncronization ({RelationText(responseRelation)}{responseRelationValue}ms)");
			}

			// Rows lacking a sender or receiver add only chain-wide constraints.
			if (record.Sender.Type != NodeType.None && record.Receiver.Type != NodeType.None)
			{
				// the data flow leads from the sender's output to the receiver's input
				var (_, sender) = GetOrAdd(lookup, record.Sender, ret);
				var (receiver, _) = GetOrAdd(lookup, record.Receiver, ret);
				// An existing DataFlow edge between the pair is reused, so signals from several
				// rows collect on one edge; SingleOrDefault expects at most one.
				var edge = ret.GetConnections(sender, receiver).SingleOrDefault(it => it.GetEdgeType() is DataFlow) ?? ret.AddEdge(sender, receiver);
				edge.SetEdgeType(DataFlow);
				// The list is written back with SetSignals after adding; a repeated signal is
				// added again.
				var list = edge.GetSignals();
				list.Add(record.Signal);
				edge.SetSignals(list);

				if (record.Ltc is not LatencyConstraintType.None)
					edge.SetLatencyConstraintType(record.Ltc);

				// Each row with a data age adds its own restriction edge; these edges are never
				// reused.
				if (!double.IsNaN(record.DataAge))
				{
					edge = ret.AddEdge(sender, receiver);
					edge.SetEdgeType(Restriction);
					edge.SetRestrictionType(Time);
					edge.SetTime(record.DataAge);
					edge.SetEdgeRestrictionCondition(IncreaseOk);
					edge.SetEdgeRestrictionRelation(RestrictionRelation.End);
					edge.SetEdgeTimeDifferenceRestrictionType(Age);
					edge.SetRequirement(record.RequirementId);
					edge.SetDescription(Inv($"Data Age ({record.DataAge}ms): {record.Sender.Description} --> {record.Receiver.Description}"));
				}

				if (record.IsPreventDataLoss)
				{
					edge = ret.AddEdge(sender, receiver);
					edge.SetEdgeType(Restriction);
					edge.SetRestrictionType(PreventLoss);
					edge.SetEdgeRestrictionCondition(IncreaseOk);
					edge.SetRequirement(record.RequirementId);
					edge.SetDescription("Prevent Data Loss");
				}
			}
		}

		// Run after the loop so the first and last nodes reflect the whole graph. The upper bound
		// uses End and the lower bound Start, and both share one requirement and description.
		if (!double.IsNaN(executionTimeUpperBound))
			AddExecutionTimeEdges(ret, executionTimeUpperBound, RestrictionRelation.End, execTimeRequirement, execTimeDescription);

		if (!double.IsNaN(executionTimeLowerBound))
			AddExecutionTimeEdges(ret, executionTimeLowerBound, RestrictionRelation.Start, execTimeRequirement, execTimeDescription);

		if (stimulusRelation is not RestrictionRelation.None)
		{
			ret.SetStimulusRestrictionRelation(stimulusRelation);
			ret.SetStimulusRestrictionValue(stimulusRelationValue);
			ret.SetStimulusRequirement(stimulusRequirement);
			ret.SetStimulusDescription(stimulusDescription);
		}

		if (responseRelation is not RestrictionRelation.None)
		{
			ret.SetResponseRestrictionRelation(responseRelation);
			ret.SetResponseRestrictionValue(responseRelationValue);
			ret.SetResponseRequirement(responseRequirement);
			ret.SetResponseDescription(responseDescription);
		}

		return ret;
	}

	/// <summary>
	/// Invariant formatting prints 2.5 as "2.5" in any culture.
	/// </summary>
	private static string Inv(FormattableString text) => FormattableString.Invariant(text);

	/// <summary>
	/// End maps to no symbol, giving texts such as "(5ms)"; an unlisted value throws.
	/// </summary>
	private static string RelationText(RestrictionRelation relation) => relation switch
	{
		RestrictionRelation.None => string.Empty,
		RestrictionRelation.Start => ">=",
		RestrictionRelation.StartExclusive => ">",
		RestrictionRelation.End => string.Empty,
		RestrictionRelation.EndExclusive => "<",
		RestrictionRelation.Equal => "==",
		RestrictionRelation.Unequal => "!=",
		_ => throw new ArgumentOutOfRangeException(nameof(relation))
	};

	/// <summary>
	/// Links every first node to every last node, so 2 first and 3 last nodes give 6 edges per
	/// call.
	/// </summary>
	private static void AddExecutionTimeEdges(graphml.GraphML graph, double bound, RestrictionRelation relation, string? requirement, string? description)
	{
		// Materialized once, so the inner loop does not recompute it for each last node.
		var head = graph.GetFirstNodes().ToList();
		foreach (var last in graph.GetLastNodes())
		{
			foreach (var first in head)
			{
				var edge = graph.AddEdge(first, last);
				edge.SetEdgeType(Restriction);
				edge.SetRestrictionType(Time);
				edge.SetTime(bound);
				edge.SetEdgeRestrictionCondition(IncreaseOk);
				edge.SetEdgeRestrictionRelation(relation);
				edge.SetEdgeTimeDifferenceRestrictionType(GraphMLEventChainExtension.EdgeTimeDifferenceRestrictionType.Execution);
				edge.SetRequirement(requirement);
				edge.SetDescription(description);
			}
		}
	}

	/// <summary>
	/// Id is part of the key, so entities matching in type, name and SWC but not id get separate
	/// node pairs. A new pair is linked In to Out by a DataFlow edge.
	/// </summary>
	private static (Node In, Node Out) GetOrAdd(IDictionary<(NodeType, string, string, int), (string In, string Out)> dict, LahNode node, graphml.GraphML graph)
	{
		if (!dict.TryGetValue((node.Type, node.Name, node.Swc, node.Id), out var ids))
		{
			// Each node's id comes from NodeCount, which is read again after the In node has been
			// added.
			var nodeIn = CreateNode(node.Type, graph.NodeCount, node.Name, node.Swc, In);
			graph.AddNode(nodeIn);

			var nodeOut = CreateNode(node.Type, graph.NodeCount, node.Name, node.Swc, Out);
			graph.AddNode(nodeOut);

			var edge = graph.AddEdge(nodeIn, nodeOut);
			edge.SetEdgeType(DataFlow);

			dict[(node.Type, node.Name, node.Swc, node.Id)] = (nodeIn.Id, nodeOut.Id);
			return (nodeIn, nodeOut);
		}

		// A cached pair is rebuilt from its stored ids.
		return (graph.GetNode(ids.In), graph.GetNode(ids.Out));
	}

	private static Node CreateNode(NodeType type, int count, string name, string busName, NodeEvent ev)
	{
		var ret = new Node($"n{count}");
		ret.SetName(name);
		// SyncBlock entities are stored with node type None.
		ret.SetNodeType(type is SyncBlock ? NodeType.None : type);
		ret.SetNodeEvent(ev);

		// Only Function nodes carry the SWC value, which is stored as their bus name.
		if (type is Function)
			ret.SetBusName(busName);

		return ret;
	}

}
