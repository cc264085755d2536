// Stand-in for the host application's GraphML event-chain library (namespaces graphml and
// GraphMLEventChainExtension): a GraphML document that XmlSerializer writes and reads, whose Set*
// extensions store each value as a data entry of its graph, node or edge and whose Get* read it back.
using System.Globalization;
using System.Xml.Serialization;
using GraphMLEventChainExtension;
using TMAnalyzer.Model.EventChain;

namespace graphml
{
    [XmlRoot("graphml", Namespace = Xmlns)]
    public class GraphML
    {
        public const string Xmlns = "http://graphml.graphdrawing.org/xmlns";

        [XmlElement("key")] public List<Key> Keys { get; set; } = new();
        [XmlElement("graph")] public Graph Graph { get; set; } = new();

        [XmlIgnore] public int NodeCount => Graph.Nodes.Count;
    }

    public class Key
    {
        [XmlAttribute("id")] public string Id { get; set; } = "";
        [XmlAttribute("for")] public string For { get; set; } = "";
        [XmlAttribute("attr.name")] public string Name { get; set; } = "";
        [XmlAttribute("attr.type")] public string Type { get; set; } = "string";
    }

    public class Data
    {
        [XmlAttribute("key")] public string Key { get; set; } = "";
        [XmlText] public string Value { get; set; } = "";
    }

    /// <summary>A graph, node or edge: something that carries data entries.</summary>
    public abstract class Element
    {
        [XmlElement("data")] public List<Data> Data { get; set; } = new();

        public string? Get(string key) => Data.FirstOrDefault(d => d.Key == key)?.Value;

        public void Set(string key, string? value)
        {
            Data.RemoveAll(d => d.Key == key);
            Data.Add(new Data { Key = key, Value = value ?? "" });
        }
    }

    public class Graph : Element
    {
        [XmlAttribute("id")] public string Id { get; set; } = "G";
        [XmlAttribute("edgedefault")] public string EdgeDefault { get; set; } = "directed";
        [XmlElement("node")] public List<Node> Nodes { get; set; } = new();
        [XmlElement("edge")] public List<Edge> Edges { get; set; } = new();
    }

    public class Node : Element
    {
        public Node()
        {
        }

        public Node(string id) => Id = id;

        [XmlAttribute("id")] public string Id { get; set; } = "";
    }

    public class Edge : Element
    {
        [XmlAttribute("id")] public string Id { get; set; } = "";
        [XmlAttribute("source")] public string Source { get; set; } = "";
        [XmlAttribute("target")] public string Target { get; set; } = "";
    }
}

namespace GraphMLEventChainExtension
{
    using graphml;

    public enum NodeType { None, SyncBlock, Function, SwEvent, Placeholder, SwcEvent, EventChainEvent, SignalEvent }

    public enum NodeEvent { In, Out }

    public enum EdgeType { DataFlow, Restriction }

    public enum EdgeRestrictionType { Time, PreventLoss }

    public enum EdgeRestrictionCondition { IncreaseOk }

    public enum EdgeTimeDifferenceRestrictionType { Age, Execution }

    public enum LatencyConstraintType { None, Latency, LatencyAndAge, LatencyAndReaction, Age }

    internal static class Keys
    {
        public static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }

    public static class NodeExtension
    {
        public static void SetName(this Node node, string name) => node.Set("nodeName", name);
        public static void SetNodeType(this Node node, NodeType type) => node.Set("nodeType", type.ToString());
        public static void SetNodeEvent(this Node node, NodeEvent ev) => node.Set("nodeEvent", ev.ToString());
        public static void SetBusName(this Node node, string busName) => node.Set("busName", busName);
    }

    public static class EdgeExtension
    {
        public static EdgeType GetEdgeType(this Edge edge) => Enum.Parse<EdgeType>(edge.Get("edgeType") ?? nameof(EdgeType.DataFlow));
        public static void SetEdgeType(this Edge edge, EdgeType type) => edge.Set("edgeType", type.ToString());

        /// <summary>The signals carried by a data flow edge, stored ';'-separated.</summary>
        public static List<string> GetSignals(this Edge edge) =>
            (edge.Get("signals") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();

        public static void SetSignals(this Edge edge, List<string> signals) => edge.Set("signals", string.Join(";", signals));
        public static void SetLatencyConstraintType(this Edge edge, LatencyConstraintType type) => edge.Set("latencyConstraintType", type.ToString());
        public static void SetRestrictionType(this Edge edge, EdgeRestrictionType type) => edge.Set("restrictionType", type.ToString());
        public static void SetTime(this Edge edge, double time) => edge.Set("time", Keys.Text(time));
        public static void SetEdgeRestrictionCondition(this Edge edge, EdgeRestrictionCondition condition) => edge.Set("restrictionCondition", condition.ToString());
        public static void SetEdgeRestrictionRelation(this Edge edge, RestrictionRelation relation) => edge.Set("restrictionRelation", relation.ToString());
        public static void SetEdgeTimeDifferenceRestrictionType(this Edge edge, EdgeTimeDifferenceRestrictionType type) => edge.Set("timeDifferenceRestrictionType", type.ToString());
        public static void SetRequirement(this Edge edge, string? requirement) => edge.Set("requirement", requirement);
        public static void SetDescription(this Edge edge, string? description) => edge.Set("description", description);
    }

    public static class GraphMLExtension
    {
        private static readonly (string For, string[] Names)[] KeyNames =
        [
            ("graph", ["name", "stimulusRestrictionRelation", "stimulusRestrictionValue", "stimulusRequirement", "stimulusDescription",
                       "responseRestrictionRelation", "responseRestrictionValue", "responseRequirement", "responseDescription"]),
            ("node", ["nodeName", "nodeType", "nodeEvent", "busName"]),
            ("edge", ["edgeType", "signals", "latencyConstraintType", "restrictionType", "time", "restrictionCondition",
                      "restrictionRelation", "timeDifferenceRestrictionType", "requirement", "description"])
        ];

        /// <summary>Declares the data keys of the event-chain extension.</summary>
        public static void InitKeys(this GraphML graph)
        {
            graph.Keys = KeyNames.SelectMany(k => k.Names.Select(name => new Key { Id = name, For = k.For, Name = name })).ToList();
        }

        public static void SetName(this GraphML graph, string name) => graph.Graph.Set("name", name);
        public static string GetName(this GraphML graph) => graph.Graph.Get("name") ?? "";

        public static void AddNode(this GraphML graph, Node node) => graph.Graph.Nodes.Add(node);

        public static Node GetNode(this GraphML graph, string id) => graph.Graph.Nodes.Single(n => n.Id == id);

        public static Edge AddEdge(this GraphML graph, Node from, Node to)
        {
            var edge = new Edge { Id = $"e{graph.Graph.Edges.Count}", Source = from.Id, Target = to.Id };
            graph.Graph.Edges.Add(edge);
            return edge;
        }

        public static IEnumerable<Edge> GetConnections(this GraphML graph, Node from, Node to) =>
            graph.Graph.Edges.Where(e => e.Source == from.Id && e.Target == to.Id).ToList();

        /// <summary>The nodes no data flow enters.</summary>
        public static IEnumerable<Node> GetFirstNodes(this GraphML graph) =>
            graph.Graph.Nodes.Where(n => !DataFlows(graph).Any(e => e.Target == n.Id)).ToList();

        /// <summary>The nodes no data flow leaves.</summary>
        public static IEnumerable<Node> GetLastNodes(this GraphML graph) =>
            graph.Graph.Nodes.Where(n => !DataFlows(graph).Any(e => e.Source == n.Id)).ToList();

        private static IEnumerable<Edge> DataFlows(GraphML graph) => graph.Graph.Edges.Where(e => e.GetEdgeType() == EdgeType.DataFlow);

        public static void SetStimulusRestrictionRelation(this GraphML graph, RestrictionRelation relation) => graph.Graph.Set("stimulusRestrictionRelation", relation.ToString());
        public static void SetStimulusRestrictionValue(this GraphML graph, double value) => graph.Graph.Set("stimulusRestrictionValue", Keys.Text(value));
        public static void SetStimulusRequirement(this GraphML graph, string requirement) => graph.Graph.Set("stimulusRequirement", requirement);
        public static void SetStimulusDescription(this GraphML graph, string description) => graph.Graph.Set("stimulusDescription", description);
        public static void SetResponseRestrictionRelation(this GraphML graph, RestrictionRelation relation) => graph.Graph.Set("responseRestrictionRelation", relation.ToString());
        public static void SetResponseRestrictionValue(this GraphML graph, double value) => graph.Graph.Set("responseRestrictionValue", Keys.Text(value));
        public static void SetResponseRequirement(this GraphML graph, string requirement) => graph.Graph.Set("responseRequirement", requirement);
        public static void SetResponseDescription(this GraphML graph, string description) => graph.Graph.Set("responseDescription", description);
    }
}
