/*
 * Plugs the HCP1 import window into the importer host by showing it as a modal dialog and
 * returning the AMF path it produced.
 */
using Avalonia.Controls;
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp1.Avalonia;

public sealed class Hcp1ImporterUi : IImporterUi
{
    public string Title => "HCP1 generator and importer";
    public string Glyph => "⚙";
    public ImporterUiFramework Framework => ImporterUiFramework.Avalonia;
    public string? RequiredLicenseProject => null;

    public async Task<string?> RunAsync(IImporterHost host, CancellationToken cancellationToken)
    {
        var owner = (Window?)host.OwnerWindow;
        var window = new Hcp1ImportWindow(host.PoliciesPath);
        var result = await window.ShowDialog<bool?>(owner!);
        // A false or null dialog result returns null, so the host gets a path only after the
        // dialog closes with true.
        return result == true ? window.AmfPath : null;
    }
}
