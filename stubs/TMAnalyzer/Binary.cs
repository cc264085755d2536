// Stand-in for the host application's binary measurement import (TMAnalyzer.Core.Parser.Binary):
// reads the data_N.bin files in the format HyperperiodBinaryWriter documents, and packs an .amf.
using System.IO.Compression;
using Newtonsoft.Json;
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.ProjectSettings;

namespace TMAnalyzer.Core.Parser.Binary
{
    public class Importer
    {
        private const uint Magic = 0x00001234;
        private const uint Version = 2;

        /// <summary>
        /// Reads the task rows of every hyperperiod file. Each task id must be a task of the
        /// project; progress goes from 0 to 100.
        /// </summary>
        public Measurement ImportBinary(string[] binFiles, CurrentProject project, IProgress<float> progress,
            CancellationToken token, BinReaderType reader)
        {
            var taskIds = project.SystemSetting.Tasks.Select(t => t.Id).ToHashSet();
            var measurement = new Measurement();
            progress.Report(0);
            for (int i = 0; i < binFiles.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                using var input = new BinaryReader(File.OpenRead(binFiles[i]));
                input.ReadUInt64();
                if (input.ReadUInt32() != Magic)
                    throw new InvalidDataException($"{binFiles[i]} is not a hyperperiod file.");
                if (input.ReadUInt32() is var version && version != Version)
                    throw new InvalidDataException($"{binFiles[i]} has version {version}; {Version} is read.");
                uint taskBytes = input.ReadUInt32();
                input.ReadUInt32();
                input.ReadBytes((int)input.ReadUInt32());
                input.ReadInt32();
                input.ReadBytes(8 * (int)input.ReadUInt32());

                var tasks = new Dictionary<int, long[][]>();
                long end = input.BaseStream.Position + taskBytes;
                while (input.BaseStream.Position < end)
                {
                    int id = (int)input.ReadUInt32();
                    if (!taskIds.Contains(id))
                        throw new InvalidDataException($"{binFiles[i]}: task {id} is not in the project.");
                    var rows = new long[input.ReadUInt32()][];
                    for (int row = 0; row < rows.Length; row++)
                        rows[row] = new long[4];
                    for (int column = 0; column < 4; column++)
                        foreach (long[] row in rows)
                            row[column] = input.ReadInt64();
                    tasks[id] = rows;
                }
                measurement.Hyperperiods.Add(tasks);
                progress.Report(100f * (i + 1) / binFiles.Length);
            }
            return measurement;
        }
    }

    public static class AmfPackager
    {
        /// <summary>Writes the .amf: a zip of the bin files, the measurement (measurement.json) and the given files.</summary>
        public static void Pack(string[] binFiles, string amfPath, Measurement measurement, string policiesPath,
            string[] files, IProgress<float>? progress)
        {
            using ZipArchive zip = ZipFile.Open(amfPath, ZipArchiveMode.Create);
            string[] all = [.. binFiles, .. files];
            for (int i = 0; i < all.Length; i++)
            {
                zip.CreateEntryFromFile(all[i], Path.GetFileName(all[i]));
                progress?.Report(100f * (i + 1) / all.Length);
            }
            using var writer = new StreamWriter(zip.CreateEntry("measurement.json").Open());
            writer.Write(JsonConvert.SerializeObject(measurement, Formatting.Indented));
        }
    }
}
