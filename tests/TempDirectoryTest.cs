namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>A test class whose tests each get a temporary folder, removed afterwards.</summary>
public abstract class TempDirectoryTest : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("hcp1-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);
}
