/*
 * Builds a minimal MDF 4.10 file in a memory stream and writes it to disk once. Block appends each
 * block at the next 8-byte boundary and returns its absolute offset, which later blocks store as
 * links. Because a link can only point to a block that is already written, groups and channels are
 * written in reverse order and each one links to the one written before it. The HD's link to the
 * first DG is patched in at the end.
 */
using System.Text;

namespace TMAnalyzer.Importers.Hcp1.Tests;

/// <summary>One channel of a test recording; integer channels are written as 32-bit unsigned.</summary>
public sealed record MdfTestChannel(string Name, double[] Values, bool Integer = true);

/// <summary>One channel group: a master time channel (s) and its channels, recorded by one source.</summary>
public sealed record MdfTestGroup(string Source, double[] Time, params MdfTestChannel[] Channels);

/// <summary>
/// Writes small ASAM MDF 4.10 files for the tests: ID, HD, and per group a DG with one CG, its CNs
/// (a float64 master time channel first), TX names, an SI source and one DT block.
/// </summary>
public static class Mdf4Writer
{
    public static void Write(string path, IEnumerable<MdfTestGroup> groups)
    {
        var file = new MemoryStream();
        var id = new byte[64];
        // The 64-byte ID block holds the identification text and, at offset 28, the version number
        // 410.
        Encoding.ASCII.GetBytes("MDF     4.10    TestWrit").CopyTo(id, 0);
        BitConverter.GetBytes((ushort)410).CopyTo(id, 28);
        file.Write(id);
        // The HD's six links start zeroed. The first one, the data group link at hd + 24, is only
        // known once every DG has been written.
        long hd = Block(file, "##HD", new long[6], new byte[32]);

        long nextDg = 0;
        foreach (MdfTestGroup group in groups.Reverse())
        {
            long si = Block(file, "##SI", [Text(file, group.Source), 0, 0], new byte[8]);
            // A record is an 8-byte time followed by 4 bytes for each integer channel and 8 for
            // each float channel. For example, two integers and one float give 8 + 4 + 4 + 8 = 24.
            int recordBytes = 8 + group.Channels.Sum(c => c.Integer ? 4 : 8);
            var records = new MemoryStream();
            for (int i = 0; i < group.Time.Length; i++)
            {
                records.Write(BitConverter.GetBytes(group.Time[i]));
                foreach (MdfTestChannel channel in group.Channels)
                    records.Write(channel.Integer ? BitConverter.GetBytes((uint)channel.Values[i]) : BitConverter.GetBytes(channel.Values[i]));
            }
            long dt = Block(file, "##DT", [], records.ToArray());

            long nextCn = 0;
            int offset = recordBytes;
            // Offsets count back from the record's end, so the first channel lands right after the
            // time. With a record size of 24, the float goes at 16 and the integers at 12 and 8.
            foreach (MdfTestChannel channel in group.Channels.Reverse())
            {
                offset -= channel.Integer ? 4 : 8;
                nextCn = Channel(file, nextCn, Text(file, channel.Name), 0, 0, (byte)(channel.Integer ? 0 : 4), offset, channel.Integer ? 32 : 64);
            }
            // The master CN is written last and heads the list: channel type 2 with sync type 1
            // marks the time master, a float64 at offset 0.
            long master = Channel(file, nextCn, Text(file, "time"), 2, 1, 4, 0, 64);

            var cgData = new byte[32];
            // The CG data holds the cycle count at byte 8 and the record size at byte 24.
            BitConverter.GetBytes((ulong)group.Time.Length).CopyTo(cgData, 8);
            BitConverter.GetBytes((uint)recordBytes).CopyTo(cgData, 24);
            long cg = Block(file, "##CG", [0, master, 0, si, 0, 0], cgData);
            nextDg = Block(file, "##DG", [nextDg, cg, dt, 0], new byte[8]);
        }
        file.Position = hd + 24;
        file.Write(BitConverter.GetBytes(nextDg));
        File.WriteAllBytes(path, file.ToArray());
    }

    private static long Channel(MemoryStream file, long next, long name, byte type, byte sync, byte dataType, int byteOffset, int bits)
    {
        var data = new byte[72];
        (data[0], data[1], data[2]) = (type, sync, dataType);
        BitConverter.GetBytes((uint)byteOffset).CopyTo(data, 4);
        BitConverter.GetBytes((uint)bits).CopyTo(data, 8);
        return Block(file, "##CN", [next, 0, name, 0, 0, 0, 0, 0], data);
    }

    private static long Text(MemoryStream file, string text) => Block(file, "##TX", [], Encoding.UTF8.GetBytes(text + "\0"));

    /// <summary>
    /// Writes the id, 4 reserved bytes, the total length (24 + 8 per link + data length), the link
    /// count, the links and the data. A TX block for "time" therefore has a length of 24 + 5 = 29.
    /// </summary>
    private static long Block(MemoryStream file, string id, long[] links, byte[] data)
    {
        file.Position = file.Length;
        while (file.Position % 8 != 0)
            file.WriteByte(0);
        long at = file.Position;
        file.Write(Encoding.ASCII.GetBytes(id));
        file.Write(new byte[4]);
        file.Write(BitConverter.GetBytes((ulong)(24 + 8 * links.Length + data.Length)));
        file.Write(BitConverter.GetBytes((ulong)links.Length));
        foreach (long link in links)
            file.Write(BitConverter.GetBytes(link));
        file.Write(data);
        return at;
    }
}
