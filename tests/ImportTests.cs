using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp1.Tests;

public sealed class ImportTests : TempDirectoryTest
{
    internal static ImportResult Import(string mdf, IReadOnlyDictionary<string, string>? options = null, string? workingDirectory = null) =>
        new Hcp1Importer().Import(new ImportRequest
        {
            InputFiles = [mdf],
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(mdf)!,
            Options = options ?? new Dictionary<string, string>()
        }, new Progress<ImportProgressInfo>(), CancellationToken.None);

    /// <summary>The header fields and task rows of a data_N.bin file.</summary>
    internal static (uint Magic, uint Version, Dictionary<int, long[][]> Tasks) ReadBin(string path)
    {
        using var input = new BinaryReader(File.OpenRead(path));
        Assert.Equal(0UL, input.ReadUInt64());
        uint magic = input.ReadUInt32(), version = input.ReadUInt32(), taskBytes = input.ReadUInt32();
        input.ReadUInt32();
        input.ReadBytes((int)input.ReadUInt32());
        input.ReadInt32();
        input.ReadBytes(8 * (int)input.ReadUInt32());
        var tasks = new Dictionary<int, long[][]>();
        for (long end = input.BaseStream.Position + taskBytes; input.BaseStream.Position < end;)
        {
            int id = (int)input.ReadUInt32();
            var rows = Enumerable.Range(0, (int)input.ReadUInt32()).Select(_ => new long[4]).ToArray();
            for (int column = 0; column < 4; column++)
                foreach (long[] row in rows)
                    row[column] = input.ReadInt64();
            tasks[id] = rows;
        }
        return (magic, version, tasks);
    }

    [Fact]
    public void ImportsATwoProcessorRecordingIntoHyperperiodFiles()
    {
        var recording = TestRecording.TwoProcessors();
        (string mdf, _) = recording.Write(_dir);

        var request = new ImportRequest { InputFiles = [mdf], WorkingDirectory = _dir };
        Assert.True(new Hcp1Importer().CanImport(request));
        Assert.False(new Hcp1Importer().CanImport(new ImportRequest { InputFiles = [Path.ChangeExtension(mdf, ".meas")] }));
        ImportResult result = Import(mdf);

        Assert.True(result.BinFiles.Count >= 2, string.Join("\n", result.Warnings));
        Assert.All(result.BinFiles, f => Assert.StartsWith(Path.Combine(_dir, "out", "data_"), f));
        var (magic, version, tasks) = ReadBin(result.BinFiles[0]);
        Assert.Equal(0x1234u, magic);
        Assert.Equal(2u, version);
        Assert.Equal([1, 2, 3, 4], tasks.Keys.Order());
        // ten 1 ms jobs a 10 ms hyperperiod, each its recorded 50 us, 1 ms apart
        long[][] oneMs = tasks[1];
        Assert.Equal(10, oneMs.Length);
        Assert.All(oneMs, row => Assert.Equal(5_000, row[2]));
        Assert.All(oneMs.Skip(1).Zip(oneMs), p => Assert.Equal(100_000, p.First[3] - p.Second[3]));
        Assert.All(oneMs.Skip(1).Zip(oneMs), p => Assert.Equal(1, p.First[0] - p.Second[0]));
        // uC2's tasks are moved onto uC1's clock: its 1 ms task runs with uC1's, its 5 ms task at 0.5 ms past the 10 ms boundary, 1.3 ms into the hyperperiod that starts with the sync chain's root at 9.2 ms
        Assert.Equal(oneMs.Select(r => r[3]), tasks[4].Select(r => r[3]));
        Assert.Equal(oneMs[0][3] + 130_000, tasks[3][0][3]);
        Assert.Equal(2, tasks[3].Length);
        // the sync task's window holds one 1 ms job, which is cut out of its runtime
        Assert.Equal(25_000, Assert.Single(tasks[2])[2]);
    }

    [Fact]
    public void ARecordingShorterThanAHyperperiodStopsTheImport()
    {
        (string mdf, _) = TestRecording.TwoProcessors(durationMs: 15).Write(_dir);

        var error = Assert.Throws<InvalidOperationException>(() => Import(mdf));
        Assert.Equal("No complete hyperperiod could be formed; the recording may be too short.", error.Message);
    }
}
