// Replacement for the MdfTools MDF 4 reader (not on NuGet): reads the samples of the requested
// channels, one sampler per channel group. See Mdf4File.cs.
using MdfTools.Shared.Data.Base;

namespace MdfTools.V4;

/// <summary>The samples of the requested channels of one channel group, as doubles.</summary>
public sealed class Mdf4Sampler : IDisposable
{
    private Mdf4Sampler(BufferView<Mdf4Channel>[] buffers) => Buffers = buffers;

    /// <summary>One buffer per requested channel of the group, in request order.</summary>
    public BufferView<Mdf4Channel>[] Buffers { get; }

    /// <summary>Reads the given channels, grouped by channel group; each group's records are read once.</summary>
    public static Mdf4Sampler[] CreateMany(IEnumerable<Mdf4Channel> channels)
    {
        return channels.Where(c => c != null).Distinct().GroupBy(c => c.ChannelGroup).Select(group =>
        {
            List<ArraySegment<byte>> records = group.Key.DataGroup.Records(group.Key);
            return new Mdf4Sampler(group.Select(channel =>
                new BufferView<Mdf4Channel>(channel, records.Select(r => channel.Decode(r)).ToArray())).ToArray());
        }).ToArray();
    }

    public void Dispose()
    {
    }
}
