using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TMAnalyzer.Importers.Hcp1
{
    public sealed record Hyperperiod(
        Dictionary<int, long[][]> Tasks,
        long[] CycleCounters,
        Dictionary<int, long[]> Checkpoints,
        long[] FlexRayOffsets,
        long DiffHyperperiod);

    /// <summary>
    /// Binary Format Specification for Hyperperiod data files (version 2).
    ///
    /// The file begins with 8 zero bytes followed by the payload (offsets relative to the payload):
    /// [0-3]   Magic:            0x00001234 (little-endian UInt32)
    /// [4-7]   Version:          UInt32, currently 2
    /// [8-11]  Task Buffer Size: UInt32, byte length of the serialized Tasks section
    /// [12-15] Cp Buffer Size:   UInt32, byte length of the serialized Checkpoints section
    /// [16-19] Cycle Count:      UInt32, number of cycle counters
    /// [20+]   Cycle Counters:   Array of Int8/sbyte
    /// [+4]    Diff Hyperperiod: Int32 (ticks between this hyperperiod's start and the previous start plus one nominal hyperperiod)
    /// [+4]    FlexRay Count:    UInt32, number of FlexRay offsets
    /// [+8*n]  FlexRay Offsets:  Array of Int64
    /// [+]     Tasks Data:       Key-Value pairs (DictKeyVal format)
    /// [+]     Checkpoints Data: Key-Value pairs (DictKeyVal format)
    ///
    /// Key-Value Pair Format (Dictionary Serialization):
    /// [+4]       Key:          The integer key of the dictionary element
    /// [+4]       Length:       The number of entries
    /// [+]        Values:       The 64-bit integers of the entries
    ///
    /// Task Information Format (in Tasks section, ordered by key):
    /// Key:    Task ID / PDU ID (UInt32)
    /// Length: Number of Int64[4] rows (UInt32)
    /// Values: 4*Length Int64, written column by column (all [0] values first, then all [1] values, ...)
    /// Each task info row contains:
    /// [0] Activation Counter
    /// [1] Start Tick
    /// [2] Runtime
    /// [3] Activation Tick (timestamp)
    ///
    /// Checkpoint Information Format (in Checkpoints section):
    /// Key:   Checkpoint ID (Int32)
    /// Value: Array of Int64 with checkpoint times, one per reference PDU activation
    /// The array length corresponds to the number of reference PDU activations in this hyperperiod.
    /// </summary>
    public static class HyperperiodBinaryWriter
    {
        public const uint Magic = 0x00001234;
        public const uint Version = 2;

        /// <summary>
        /// Writes the hyperperiods as data_0.bin, data_1.bin, ... into the
        /// given directory.
        /// </summary>
        /// <returns>Paths of the files that were written, in output order</returns>
        public static IReadOnlyList<string> WriteAll(
            IReadOnlyList<Hyperperiod> hyperperiods,
            string directory)
        {
            Directory.CreateDirectory(directory);

            var result = new List<string>(hyperperiods.Count);
            for (int i = 0; i < hyperperiods.Count; i++)
            {
                // File names follow list order, so data_i.bin is hyperperiods[i]; files already
                // there with the same name are overwritten.
                var path = Path.Combine(directory, $"data_{i}.bin");
                using var stream = File.Create(path);
                Write(hyperperiods[i], stream);
                result.Add(path);
            }
            return result;
        }

        public static void Write(Hyperperiod hyperperiod, Stream stream)
        {
            // Both sections are serialized first because their byte lengths go into the header
            // ahead of the data.
            byte[] tasksData = TasksToBytes(hyperperiod.Tasks);
            byte[] checkpointData = CheckpointsToBytes(hyperperiod.Checkpoints);

            // leaveOpen keeps the caller's stream open when the writer is disposed; WriteAll
            // closes its file itself.
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

            // Eight zero bytes come before the payload, so the offsets in the specification start
            // at byte 8 of the file.
            writer.Write((ulong)0);
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write((uint)tasksData.Length);
            writer.Write((uint)checkpointData.Length);

            writer.Write((uint)hyperperiod.CycleCounters.Length);
            foreach (long counter in hyperperiod.CycleCounters)
                writer.Write((sbyte)counter);

            // Truncated to 32 bits; the file cannot hold deviations outside the Int32 range.
            writer.Write((int)hyperperiod.DiffHyperperiod);

            writer.Write((uint)hyperperiod.FlexRayOffsets.Length);
            foreach (long offset in hyperperiod.FlexRayOffsets)
                writer.Write(offset);

            writer.Write(tasksData);
            writer.Write(checkpointData);
        }

        internal static byte[] TasksToBytes(IReadOnlyDictionary<int, long[][]> tasks)
        {
            using var dataStream = new MemoryStream();
            using var writer = new BinaryWriter(dataStream);

            // Keys are written in ascending order so the output does not depend on dictionary
            // order.
            foreach (var id in tasks.Keys.OrderBy(id => id))
            {
                var rows = tasks[id];
                writer.Write((uint)id);
                writer.Write((uint)rows.Length);
                // Column-major: all four columns must exist in every row, or the inner index
                // throws.
                for (int column = 0; column < 4; column++)
                    foreach (var row in rows)
                        writer.Write(row[column]);
            }

            writer.Flush();
            return dataStream.ToArray();
        }

        internal static byte[] CheckpointsToBytes(IReadOnlyDictionary<int, long[]> checkpoints)
        {
            using var dataStream = new MemoryStream();
            using var writer = new BinaryWriter(dataStream);

            // Checkpoint ids go out in dictionary enumeration order and are not sorted, unlike
            // tasks.
            foreach (var (id, cpData) in checkpoints)
            {
                writer.Write(id);
                // The length is written as a signed Int32 here, while the task section writes an
                // unsigned UInt32.
                writer.Write(cpData.Length);
                foreach (long val in cpData)
                    writer.Write(val);
            }

            writer.Flush();
            return dataStream.ToArray();
        }
    }
}
