// Replacement for the MdfTools MDF 4 reader (not on NuGet), written from the calls in
// TMAnalyzer.Importers.Hcp1/src/Mdf/MdfReader.cs. It reads ASAM MDF 4 files: the ID, HD, DG, CG,
// CN, TX, SI, DT and DL blocks, the master time channel, and little-endian integer and float
// channels (no conversions, no compressed DZ blocks, no big-endian or variable-length channels).
using System.Text;

namespace MdfTools.V4;

/// <summary>An open MDF 4 file: its channel groups and channels, read when it is opened.</summary>
public sealed class Mdf4File : IDisposable
{
    private readonly FileStream _stream;
    private readonly BinaryReader _reader;
    private readonly List<Mdf4Channel> _channels = new();

    private Mdf4File(string path)
    {
        _stream = File.OpenRead(path);
        _reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
        if (Encoding.ASCII.GetString(_reader.ReadBytes(8)) != "MDF     ")
            throw new InvalidDataException($"{path} is not an MDF file.");
        _stream.Position = 28;
        ushort version = _reader.ReadUInt16();
        if (version < 400)
            throw new InvalidDataException($"{path} is MDF version {version}; only MDF 4 is read.");

        Mdf4Block hd = ReadBlock(64, "##HD");
        for (long dgAt = hd.Links[0]; dgAt != 0;)
        {
            Mdf4Block dg = ReadBlock(dgAt, "##DG");
            var group = new Mdf4DataGroup(this, dg.Links[2], dg.Data[0]);
            for (long cgAt = dg.Links[1]; cgAt != 0;)
            {
                Mdf4Block cg = ReadBlock(cgAt, "##CG");
                var channelGroup = new Mdf4ChannelGroup(group,
                    recordId: BitConverter.ToUInt64(cg.Data, 0),
                    sampleCount: BitConverter.ToUInt64(cg.Data, 8),
                    dataBytes: BitConverter.ToUInt32(cg.Data, 24),
                    invalidationBytes: BitConverter.ToUInt32(cg.Data, 28),
                    acquisitionSource: SourceName(cg.Links[3]));
                group.ChannelGroups.Add(channelGroup);
                for (long cnAt = cg.Links[1]; cnAt != 0;)
                {
                    Mdf4Block cn = ReadBlock(cnAt, "##CN");
                    var channel = new Mdf4Channel(channelGroup, Text(cn.Links[2]), SourceName(cn.Links[3]) ?? channelGroup.AcquisitionSource,
                        type: cn.Data[0], syncType: cn.Data[1], dataType: cn.Data[2], bitOffset: cn.Data[3],
                        byteOffset: BitConverter.ToUInt32(cn.Data, 4), bitCount: BitConverter.ToUInt32(cn.Data, 8));
                    channelGroup.Channels.Add(channel);
                    _channels.Add(channel);
                    cnAt = cn.Links[0];
                }
                cgAt = cg.Links[0];
            }
            dgAt = dg.Links[0];
        }
    }

    /// <summary>Opens the file and reads its structure; the samples are read by <see cref="Mdf4Sampler"/>.</summary>
    public static Mdf4File Open(string path) => new(path);

    /// <summary>Every channel of every channel group, in file order.</summary>
    public IEnumerable<Mdf4Channel> Channels => _channels;

    /// <summary>The bytes of the data blocks a DG links to: one DT, or a DL list of DTs, joined.</summary>
    internal byte[] ReadData(long at)
    {
        var data = new MemoryStream();
        while (at != 0)
        {
            Mdf4Block block = ReadBlock(at, null);
            switch (block.Id)
            {
                case "##DT":
                    data.Write(block.Data);
                    return data.ToArray();
                case "##DL":
                    long count = BitConverter.ToUInt32(block.Data, 4);
                    for (int i = 0; i < count; i++)
                        data.Write(ReadBlock(block.Links[1 + i], "##DT").Data);
                    at = block.Links[0];
                    break;
                default:
                    throw new NotSupportedException($"{block.Id} data blocks are not read.");
            }
        }
        return data.ToArray();
    }

    private Mdf4Block ReadBlock(long at, string? expected)
    {
        _stream.Position = at;
        string id = Encoding.ASCII.GetString(_reader.ReadBytes(4));
        if (expected != null && id != expected)
            throw new InvalidDataException($"Expected a {expected} block at {at}, found {id}.");
        _reader.ReadUInt32();
        long length = (long)_reader.ReadUInt64();
        long linkCount = (long)_reader.ReadUInt64();
        var links = new long[linkCount];
        for (int i = 0; i < linkCount; i++)
            links[i] = _reader.ReadInt64();
        byte[] data = _reader.ReadBytes((int)(length - 24 - 8 * linkCount));
        return new Mdf4Block(id, links, data);
    }

    /// <summary>The text of a TX block (or of an MD block's XML), null for a nil link.</summary>
    private string? Text(long at)
    {
        if (at == 0)
            return null;
        Mdf4Block tx = ReadBlock(at, null);
        return Encoding.UTF8.GetString(tx.Data).TrimEnd('\0');
    }

    /// <summary>The name of an SI block: its name text, else its path text.</summary>
    private string? SourceName(long at)
    {
        if (at == 0)
            return null;
        Mdf4Block si = ReadBlock(at, "##SI");
        return Text(si.Links[0]) ?? Text(si.Links[1]);
    }

    public void Dispose()
    {
        _reader.Dispose();
        _stream.Dispose();
    }

    private sealed record Mdf4Block(string Id, long[] Links, byte[] Data);
}

/// <summary>A data group: the data blocks shared by its channel groups, told apart by record id.</summary>
internal sealed class Mdf4DataGroup(Mdf4File file, long dataLink, int recordIdSize)
{
    public List<Mdf4ChannelGroup> ChannelGroups { get; } = new();

    /// <summary>Every record of the given channel group, without its record id.</summary>
    public List<ArraySegment<byte>> Records(Mdf4ChannelGroup group)
    {
        byte[] data = file.ReadData(dataLink);
        var records = new List<ArraySegment<byte>>();
        for (int at = 0; at < data.Length;)
        {
            ulong id = recordIdSize switch
            {
                0 => group.RecordId,
                1 => data[at],
                2 => BitConverter.ToUInt16(data, at),
                4 => BitConverter.ToUInt32(data, at),
                _ => BitConverter.ToUInt64(data, at)
            };
            at += recordIdSize;
            Mdf4ChannelGroup owner = ChannelGroups.FirstOrDefault(g => g.RecordId == id)
                ?? throw new InvalidDataException($"Record id {id} belongs to no channel group.");
            if (owner == group)
                records.Add(new ArraySegment<byte>(data, at, (int)group.RecordBytes));
            at += (int)owner.RecordBytes;
        }
        return records;
    }
}

/// <summary>A channel group: channels sampled together, one record per sample.</summary>
public sealed class Mdf4ChannelGroup
{
    internal Mdf4ChannelGroup(Mdf4DataGroup dataGroup, ulong recordId, ulong sampleCount, uint dataBytes,
        uint invalidationBytes, string? acquisitionSource)
    {
        DataGroup = dataGroup;
        RecordId = recordId;
        SampleCount = sampleCount;
        RecordBytes = dataBytes + invalidationBytes;
        AcquisitionSource = acquisitionSource;
    }

    internal Mdf4DataGroup DataGroup { get; }
    internal ulong RecordId { get; }
    internal uint RecordBytes { get; }
    internal string? AcquisitionSource { get; }
    internal List<Mdf4Channel> Channels { get; } = new();

    /// <summary>The number of records (samples) of the group.</summary>
    public ulong SampleCount { get; }

    /// <summary>The group's master (time) channel, null where it has none.</summary>
    public Mdf4Channel? MasterChannel => Channels.FirstOrDefault(c => c.IsMaster);
}

/// <summary>A channel of a channel group.</summary>
public sealed class Mdf4Channel
{
    private readonly byte _type, _syncType, _dataType, _bitOffset;
    private readonly uint _byteOffset, _bitCount;

    internal Mdf4Channel(Mdf4ChannelGroup group, string? name, string? sourcePath,
        byte type, byte syncType, byte dataType, byte bitOffset, uint byteOffset, uint bitCount)
    {
        ChannelGroup = group;
        Name = name;
        SourcePath = sourcePath;
        (_type, _syncType, _dataType, _bitOffset, _byteOffset, _bitCount) = (type, syncType, dataType, bitOffset, byteOffset, bitCount);
    }

    public string? Name { get; }

    /// <summary>The name of the channel's source (its SI block), else of its group's acquisition source.</summary>
    public string? SourcePath { get; }

    public Mdf4ChannelGroup ChannelGroup { get; }

    /// <summary>The master channel of this channel's group.</summary>
    public Mdf4Channel? Master => ChannelGroup.MasterChannel;

    /// <summary>A master channel (type 2 or 3) with time as its sync type.</summary>
    internal bool IsMaster => _type is 2 or 3 && _syncType == 1;

    /// <summary>The channel's value in one record, as a double.</summary>
    internal double Decode(ReadOnlySpan<byte> record)
    {
        ReadOnlySpan<byte> bytes = record.Slice((int)_byteOffset);
        switch (_dataType)
        {
            case 4 when _bitCount == 32:
                return BitConverter.ToSingle(bytes);
            case 4 when _bitCount == 64:
                return BitConverter.ToDouble(bytes);
            case 0 or 2 when _bitCount + _bitOffset <= 64:
                ulong raw = 0;
                int byteCount = (int)((_bitOffset + _bitCount + 7) / 8);
                for (int i = byteCount - 1; i >= 0; i--)
                    raw = (raw << 8) | bytes[i];
                raw >>= _bitOffset;
                if (_bitCount < 64)
                    raw &= (1UL << (int)_bitCount) - 1;
                // Signed integers are sign-extended from their bit count.
                if (_dataType == 2 && _bitCount < 64 && (raw >> (int)(_bitCount - 1) & 1) == 1)
                    return (long)(raw | ~((1UL << (int)_bitCount) - 1));
                return _dataType == 2 ? (long)raw : raw;
            default:
                throw new NotSupportedException($"Channel {Name}: data type {_dataType} with {_bitCount} bits is not read.");
        }
    }
}
