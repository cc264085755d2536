using TMAnalyzer.Model.ProjectSettings;
using TMAnalyzer.Model.SystemSettings.Bus;

namespace TMAnalyzer.Importers.Hcp1.Parsers;

/// <summary>
/// Reads the stage-A PDU lists (<c>hssl_pdus.csv</c>, <c>flxray_pdus.csv</c>, <c>can_pdus.csv</c>,
/// <c>lin_pdus.csv</c>, <c>eth_pdus.csv</c>, <c>Service_Mapping.csv</c>). Each is <c>;</c>-separated
/// with a header row:
/// <code>
/// Bus;Pdu;Runnable
/// HSSL_uC1_uC2;PDU_Torque;MoFFrm_uC1_Tx
/// HSSL_uC1_uC2;PDU_Torque;Swc_Torque_Rx
/// </code>
/// One row per runnable that sends or receives the PDU; the rows with the same bus and PDU make one
/// PDU. A row repeating the header is skipped. A bus already in the project is reused; a new one is
/// returned with id -1 for the caller to add. A runnable called by exactly one task of the project is
/// allocated to that task; the others stay unallocated.
/// </summary>
public sealed class PduImporter
{
    public required CurrentProject Project { get; init; }

    public List<AbstractProtocolDataUnit> ImportToHssl(string path) => Import([path], BusType.Hssl);

    public List<AbstractProtocolDataUnit> ImportToFlexRay(string[] paths) => Import(paths, BusType.FlexRay);

    public List<AbstractProtocolDataUnit> ImportToGeneric(string path, BusType type) => Import([path], type);

    private List<AbstractProtocolDataUnit> Import(IEnumerable<string> paths, BusType type)
    {
        var buses = new Dictionary<string, AbstractBus>(StringComparer.Ordinal);
        var pdus = new Dictionary<(string Bus, string Pdu), AbstractProtocolDataUnit>();
        foreach (var path in paths)
        {
            var lines = File.ReadLines(path).ToList();
            foreach (var line in lines.Skip(1).Where(l => l != lines[0] && !string.IsNullOrWhiteSpace(l)))
            {
                var fields = line.Split(';');
                if (fields.Length < 3)
                    throw new InvalidDataException($"{Path.GetFileName(path)}: \"{line}\" does not have the columns Bus;Pdu;Runnable.");
                var (busName, pduName, runnable) = (fields[0].Trim(), fields[1].Trim(), fields[2].Trim());
                if (!buses.TryGetValue(busName, out var bus))
                    buses[busName] = bus = Project.SystemSetting.DataBuses.FirstOrDefault(b => b.Name == busName && b.Type == type)
                                           ?? new DataBus { Id = -1, Name = busName, Type = type };
                if (!pdus.TryGetValue((busName, pduName), out var pdu))
                    pdus[(busName, pduName)] = pdu = new ProtocolDataUnit { Name = pduName, Bus = bus };
                var callers = Project.SystemSetting.Tasks
                    .Where(t => t.Runnables.Any(r => r.ChildRunnable?.Name == runnable))
                    .Take(2).ToList();
                pdu.ProcessingEntities.Add(new RunnableProcessingEntity
                {
                    OsRunnable = new() { Name = runnable },
                    Task = callers.Count == 1 ? callers[0] : null
                });
            }
        }
        return pdus.Values.ToList();
    }
}
