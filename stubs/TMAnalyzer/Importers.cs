// Stand-in for the host application's importer contracts (TMAnalyzer.Core, TMAnalyzer.Core.Importers):
// only the members this importer and its window use.
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Core
{
    /// <summary>The layout of the binary files an importer writes.</summary>
    public enum BinReaderType
    {
        MechatronicsNet15
    }

    /// <summary>An importer of measurements into hyperperiod binary files.</summary>
    public interface IMeasurementImporter
    {
        string Name { get; }
        IReadOnlyCollection<string> SupportedExtensions { get; }
        bool CanImport(ImportRequest request);
        ImportResult Import(ImportRequest request, IProgress<ImportProgressInfo> progress, CancellationToken cancellationToken);
    }
}

namespace TMAnalyzer.Core.Importers
{
    public sealed class ImportRequest
    {
        public IReadOnlyList<string> InputFiles { get; init; } = [];
        public string WorkingDirectory { get; init; } = "";
        public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();
    }

    public sealed class ImportResult
    {
        public IReadOnlyList<string> BinFiles { get; init; } = [];
        public BinReaderType ReaderType { get; init; }
        public IReadOnlyList<string> Warnings { get; init; } = [];
    }

    public sealed record ImportProgressInfo(double Percent, string Message);

    public enum ImporterUiFramework
    {
        Avalonia
    }

    /// <summary>What the host hands to an importer's window: its owner window and the policies folder.</summary>
    public interface IImporterHost
    {
        object? OwnerWindow { get; }
        string PoliciesPath { get; }
    }

    /// <summary>An importer with a window of its own, which the host opens.</summary>
    public interface IImporterUi
    {
        string Title { get; }
        string Glyph { get; }
        ImporterUiFramework Framework { get; }
        string? RequiredLicenseProject { get; }
        Task<string?> RunAsync(IImporterHost host, CancellationToken cancellationToken);
    }
}
