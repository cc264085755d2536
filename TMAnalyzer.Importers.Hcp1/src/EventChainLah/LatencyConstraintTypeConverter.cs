/*
 * CsvHelper converters turn cell text into a constraint kind, a numeric data age and a flag.
 * LahLine.From then builds sender and receiver nodes from one record and copies its remaining
 * fields. LahSanitizer rewrites bus and SWC names and marker values on a record before that step.
 * Its FlexRay and Ethernet rewrites read a signal-to-bus-to-PDU map that only Init fills from a
 * semicolon-separated file, so Init must run before Sanitize or those rewrites never fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TMAnalyzer.Importers.Hcp1.EventChainLah
{
    public class LatencyConstraintTypeConverter : CsvHelper.TypeConversion.DefaultTypeConverter
    {
        public override object? ConvertFromString(string? text, CsvHelper.IReaderRow row, CsvHelper.Configuration.MemberMapData memberMapData)
        {
            // Matching is exact and case-sensitive. Any other text, including null or differently
            // spaced labels, falls back to plain Latency.
            return text switch
            {
                "age (backward)" => GraphMLEventChainExtension.LatencyConstraintType.LatencyAndAge,
                "reaction (forward)" => GraphMLEventChainExtension.LatencyConstraintType.LatencyAndReaction,
                _ => GraphMLEventChainExtension.LatencyConstraintType.Latency
            };
        }
    }

    public class DataAgeConverter : CsvHelper.TypeConversion.DefaultTypeConverter
    {
        /// <summary>
        /// Captures the first unsigned decimal number anywhere in the text, so "max 12.5 ms" yields
        /// 12.5; no sign or exponent is captured.
        /// </summary>
        private static readonly Regex DataAgeRegex = new Regex(@"(?<time>\d+(\.\d+)?)");

        public override object? ConvertFromString(string? text, CsvHelper.IReaderRow row, CsvHelper.Configuration.MemberMapData memberMapData)
        {
            // NaN remains the result for null, blank or digit-free text, so callers can tell a
            // missing age from zero.
            double result = double.NaN;
            if (!string.IsNullOrWhiteSpace(text))
            {
                var match = DataAgeRegex.Match(text);
                if (match.Success && match.Groups["time"].Success)
                {
                    // Invariant culture keeps "." as the decimal separator whatever the machine
                    // locale is.
                    result = double.Parse(match.Groups["time"].Value, System.Globalization.NumberStyles.Float, 
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return result;
        }
    }

    public class PreventDataLossConverter : CsvHelper.TypeConversion.DefaultTypeConverter
    {
        public override object? ConvertFromString(string? text, CsvHelper.IReaderRow row, CsvHelper.Configuration.MemberMapData memberMapData)
        {
            // Only the exact text "True" gives true; "true", "1", blank and null all give false.
            return text == "True";
        }
    }

    public record LahNode(string Name, string Swc, GraphMLEventChainExtension.NodeType Type, int Id, string Description)
    {
        public static LahNode Parse(string name, string swc, string signal, List<string> eventChains, HashSet<string> replacements,
            int id)
        {
            // The cases are tested in priority order: replacement SWC, non-empty name, event-chain
            // SWC, then signal. If none matches, the node stays SwEvent with an empty name.
            var type = GraphMLEventChainExtension.NodeType.SwEvent;
            var nodeName = string.Empty;
            if (replacements.Contains(swc))
            {
                // A SWC listed in replacements wins even when a name is also given, and the node
                // is named after the SWC.
                nodeName = swc;
                type = GraphMLEventChainExtension.NodeType.Placeholder;
            }
            else if (name != string.Empty)
            {
                type = GraphMLEventChainExtension.NodeType.SwcEvent;
                nodeName = name;
            }
            else if (eventChains.Contains(swc))
            {
                type = GraphMLEventChainExtension.NodeType.EventChainEvent;
                nodeName = swc;
            }
            else if (signal != string.Empty)
            {
                nodeName = signal;
                type = GraphMLEventChainExtension.NodeType.SignalEvent;
            }

            // Example: swc "ECU1" with name "Rx" gives "ECU1 (Rx)", while a blank name gives just
            // "ECU1".
            var description = swc + (!string.IsNullOrWhiteSpace(name) ?
                " (" + name + ")" : string.Empty);

            return new LahNode(nodeName, swc, type, id, description);
        }
    }

    public record SyncRestriction(double Value, TMAnalyzer.Model.EventChain.RestrictionRelation Relation);

    public record LahLine(string ChainName, LahNode Sender, LahNode Receiver, GraphMLEventChainExtension.LatencyConstraintType Ltc,
        string Signal, double ExecutionTimeUpperBound, double ExecutionTimeLowerBound, double DataAge,
        bool IsPreventDataLoss, SyncRestriction StimulusSync, SyncRestriction ResponseSync, string RequirementId)
    {
        public static LahLine From(LahRecord record, List<string> eventChains, HashSet<string> replacements)
        {
            // Both endpoints get the same record.SignalName, so either can become a SignalEvent
            // when its earlier cases fail. Node ids come from SenderKey and ReceiverKey.
            var sender = LahNode.Parse(record.SenderRnb, record.SenderSwc, record.SignalName, eventChains, replacements, record.SenderKey);
            var receiver = LahNode.Parse(record.ReceiverRnb, record.ReceiverSwc, record.SignalName, eventChains, replacements, record.ReceiverKey);
            // Each sync width is paired with its own relation; no value is checked or converted
            // here.
            var stimulusSync = new SyncRestriction(record.StimulusSyncWidth, record.StimulusSyncRelation);
            var responseSync =  new SyncRestriction(record.ResponseSyncWidth, record.ResponseSyncRelation);
            
            
            return new LahLine(record.ChainName, sender, receiver, record.LatencyConstraintType, 
                record.SignalName, record.EventChainExecTimeUpperBound, record.EventChainExecTimeLowerBound, 
                record.DataAge, record.PreventDataLoss, 
                stimulusSync, responseSync, record.Requirement);
        }
    }

    public class LahSanitizer
    {
        
        // Table 3-1 BUS_k_n mapping
        private static readonly Dictionary<string, string> BusNameLah2Nip = new()
        {
            { "CAN FD_01", "HCP1_CANFD01"},
            { "CAN FD_02", "HCP1_CANFD02"},
            { "CAN FD_03", "HCP1_CANFD03"},
            { "CAN FD_04", "HCP1_CANFD04"},
            { "CAN FD_05", "HCP1_CANFD05"},
            { "CAN FD_07", "HCP1_CANFD07"},
            { "CAN FD_08", "HCP1_CANFD08"},
            { "LIN_01", "HCP1_LIN01"},
            { "LIN_02", "HCP1_LIN02"},
            { "LIN_03", "HCP1_LIN03"}
        };

        /// <summary>
        /// Signal name maps to bus name, which maps to PDU name; Init rebuilds it.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _signalToPduMap =  new();
        
        public void Init(string busPduSigFile, Action<string>? log=null)
        {
            // Cleared first so that calling Init again does not merge entries from an earlier
            // file.
            _signalToPduMap = [];
            // A blank or missing path leaves the map empty without any error.
            if (string.IsNullOrWhiteSpace(busPduSigFile) || !System.IO.File.Exists(busPduSigFile))
                return;
            // Skip(1) drops the header row. lineIdx counts data rows from zero, so the logged
            // number counts data rows starting at 1.
            foreach (var (line, lineIdx) in System.IO.File.ReadLines(busPduSigFile).Skip(1).Select((it, idx) => (it, idx)))
            {
                var split = line.Split(';');
                // Rows with fewer than three fields are skipped, and fields after the third are
                // ignored.
                if (split.Length < 3)
                    continue;
                var bus = split[0];
                var pdu = split[1];
                // PDUs whose name contains "_SOK" (case-sensitive) are excluded from the map.
                if (pdu.Contains("_SOK"))
                    continue;
                var sig = split[2];
                if (sig == "NO SIGNALS")
                    continue;
                if (!_signalToPduMap.TryGetValue(sig, out var busToPduMap))
                    _signalToPduMap[sig] = busToPduMap = [];

                // The first PDU seen for a signal and bus pair is kept. Later ones are dropped and
                // reported only when a log callback is supplied.
                var succeeded = busToPduMap.TryAdd(bus, pdu);
                
                if (!succeeded && log != null)
                    log($"Duplicate Bus,PDU,Signal. \"{line}\" at line {lineIdx+1} ");
            }
        }
        
        /// <summary>
        /// Mutates the given record and returns the same instance. The table rename runs before the
        /// FlexRay and Ethernet checks, so a renamed SWC no longer matches those literals.
        /// </summary>
        public LahRecord Sanitize(LahRecord record)
        {
            // Replace the name of the SWC/ECU/Flexray/PSI5/Ethernet/CanFd
            // They should be the same, only the BUS_k_n name is different caused by another guideline for the IVS name
            // In practice, it will be better to change the nip system instead.
            if (BusNameLah2Nip.TryGetValue(record.SenderSwc, out var senderSwc))
                record.SenderSwc = senderSwc;

            if (BusNameLah2Nip.TryGetValue(record.ReceiverSwc, out var receiverSwc))
                record.ReceiverSwc = receiverSwc;

            // resolve flexray bus name
            if (record.SenderSwc == "FlexRay")
                record.SenderSwc = ResolveFlexRay(record.SignalName) ?? record.SenderSwc;
            // If ResolveFlexRay finds no bus, the literal "FlexRay" stays in place.
            if (record.ReceiverSwc == "FlexRay")
                record.ReceiverSwc  = ResolveFlexRay(record.SignalName) ?? record.ReceiverSwc;

            // For ETH sanitizer
            if (record.SenderSwc == "Ethernet"  && _signalToPduMap.ContainsKey(record.SignalName))
                record.SenderSwc = "VLAN_FAS";

            // The rewrite only needs the signal to appear in the map under any bus; it does not
            // check for a bus called VLAN_FAS.
            if (record.ReceiverSwc == "Ethernet"  && _signalToPduMap.ContainsKey(record.SignalName))
                record.ReceiverSwc = "VLAN_FAS";
            
            // For PSI5 sanitizer. Add that cause Design Check Project CrossBusCom doesn't check
            // CanFdLinPsi5 -> CanFdLinPsi5 although it can send both directions
            // hardcode for now
            if (record.SenderSwc == "PSI5" && record.SignalName == "")
                record.SignalName = "RHS_VehHei";
            
            // The signal name is filled only when it is exactly empty, so an existing signal is
            // never overwritten.
            if (record.ReceiverSwc == "PSI5" && record.SignalName == "")
                record.SignalName = "RHS_VehHei";
            
            
            // for t_prevent_data_loss
            if (record.SenderRnb == "PreventDataLoss")
            {
                // The marker is cleared so LahNode.Parse does not treat it as a node name. Either
                // side sets the flag, and nothing here resets it to false.
                record.SenderRnb = "";
                record.PreventDataLoss = true;
            }
            
            if (record.ReceiverRnb == "PreventDataLoss")
            {
                record.ReceiverRnb = "";
                record.PreventDataLoss = true;
            }
            
            return record;
        }

        // Force an arbitrary flexray bus, will cause error on the other flex ray bus. 
        // hardcode for now
        private string? ResolveFlexRay(string signal)
        {
            // A signal missing from the map, including every signal when Init was never called,
            // gives null.
            if (!_signalToPduMap.TryGetValue(signal, out var busToPduMap))
                return null;
            // Bus names are matched case-insensitively on the substring "flexray".
            var flexRayBusses = busToPduMap.Keys.Where(it => it.ToLower().Contains("flexray")).ToList();
            switch (flexRayBusses.Count)
            {
                case 1: return flexRayBusses[0];
                // With two or more buses, the first one containing "_a" (lowercased) is chosen.
                // Example: "FlexRay_A" and "FlexRay_B" give "FlexRay_A". With no "_a" match, the
                // first bus in dictionary order is used.
                case >=2:
                    return flexRayBusses.FirstOrDefault(it => it.ToLower().Contains("_a")) ?? flexRayBusses[0];
            }

            // Reached only when the signal has no FlexRay bus at all.
            return null;
        }
        
    }
}
