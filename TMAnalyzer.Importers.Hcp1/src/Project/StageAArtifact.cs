namespace TMAnalyzer.Importers.Hcp1.Project;

/// <summary>
/// A HCP1 stage-A input required to produce a measurement. <c>eventchains</c> is a folder
/// (<c>eventchain_&lt;PLATFORM&gt;</c>); the rest are individual files.
/// </summary>
public sealed record StageAArtifact(string Key, string Label, bool IsFolder = false, bool IsInput = false)
{
    public const string EventChainsKey = "eventchains";
    public const string LahKey = "lah";
    /// <summary>Signal bus map CSV (bus / frame / PDU / signal).</summary>
    public const string BusPduSigName = "bus_pdu_sig.csv";

    public static readonly IReadOnlyList<StageAArtifact> All =
    [
        new StageAArtifact("hssl_pdus.csv", "HSSL PDUs"),
        new StageAArtifact("flxray_pdus.csv", "FlexRay PDUs"),
        new StageAArtifact("can_pdus.csv", "CAN PDUs"),
        new StageAArtifact("lin_pdus.csv", "LIN PDUs"),
        new StageAArtifact("eth_pdus.csv", "Ethernet PDUs"),
        new StageAArtifact("Service_Mapping.csv", "Service mapping"),
        new StageAArtifact("Entity_Mapping.csv", "Entity mapping"),
        new StageAArtifact(BusPduSigName, "Bus/PDU/signal list"),
        new StageAArtifact(LahKey, "LAH sheet (.csv)", IsInput: true),
        new StageAArtifact(EventChainsKey, "Event chains (folder)", IsFolder: true),
    ];

    public static string EventChainFolderName(string platform) =>
        "eventchain_" + platform.ToUpperInvariant();

    /// <summary>Maps each known stage-A artifact to its absolute path, or <c>null</c> if absent.</summary>
    public static Dictionary<string, string?> Locate(string? folder, string platform)
    {
        // Keys match case-sensitively, so lookups must use the exact casing in All.
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Every key is seeded with null first, so callers get the full key set even when the
        // folder is missing or blank.
        foreach (var a in All) result[a.Key] = null;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return result;

        foreach (var a in All)
        {
            // The LAH sheet is supplied by the caller, so it stays null in the result even when a
            // file named "lah" sits in the folder.
            if (a.IsInput) continue; // never present in the folder; provided by the caller
            // The event chains entry is looked up by platform folder name, so "hcp" resolves to
            // eventchain_HCP, never to a folder named after its key.
            var path = Path.Combine(folder, a.IsFolder ? EventChainFolderName(platform) : a.Key);
            if (a.IsFolder ? Directory.Exists(path) : File.Exists(path))
                result[a.Key] = path;
        }
        return result;
    }
}
