namespace TMAnalyzer.Importers.Hcp1.Project;

/// <summary>What <c>hcp1 project</c> produces: paths to a native project and its measurement.</summary>
public sealed record Hcp1ProjectOutput(
    string ProjectPath,
    string MeasPath,
    IReadOnlyList<string> Warnings);
