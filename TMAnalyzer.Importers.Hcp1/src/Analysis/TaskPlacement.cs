namespace TMAnalyzer.Importers.Hcp1.Analysis;
/// <summary>
/// Placement of a task: on which core it runs and with which priority.
/// </summary>
public readonly record struct TaskPlacement(int Core, int Priority);
