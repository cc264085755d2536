using System;
using System.Collections.Generic;
using System.Linq;
using MdfTools.Shared.Data.Base;
using MdfTools.V4;

namespace TMAnalyzer.Importers.Hcp1.Mdf;

/// <summary>
/// A single occurrence of a channel in an MDF-4 file.
/// </summary>
/// <remarks>
/// The same channel name can occur in several measurements (typically one per task),
/// which is why <see cref="MdfReader.ChannelsDb" /> maps each name to a list of these
/// rather than to a single one. The <see cref="Handle" /> is opaque, and only valid
/// for the <see cref="MdfReader" /> that produced it.
/// </remarks>
public sealed class MdfChannelRef
{
    /// <summary>
    /// The channel name, as recorded in the file.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The measurement the channel belongs to (<see cref="MdfTools.V4.Mdf4Channel.SourcePath" />),
    /// which is how the same channel name is told apart from itself across measurements.
    /// </summary>
    public string? SourcePath { get; init; }

    /// <summary>
    /// The number of raw samples the channel group holds.
    /// </summary>
    public required long SampleCount { get; init; }

    /// <summary>
    /// The underlying MdfTools.NET channel handle; see <see cref="MdfReader" />.
    /// </summary>
    internal object Handle { get; init; } = null!;

    /// <inheritdoc />
    public override string ToString() => $"{Name} [{SourcePath}] n={SampleCount}";
}

/// <summary>
/// Reads channels from an MDF-4 file as <see cref="MdfSignal" />s.
/// </summary>
public sealed class MdfReader : IDisposable
{
    private readonly Mdf4File _file;
    private readonly Dictionary<string, List<MdfChannelRef>> _channelsDb;

    private MdfReader(Mdf4File file)
    {
        _file = file;
        // Ordinal comparison: channel names that differ only in case stay separate.
        _channelsDb = new Dictionary<string, List<MdfChannelRef>>(StringComparer.Ordinal);
        foreach (Mdf4Channel channel in file.Channels)
        {
            // Unnamed channels cannot be looked up by name, so they are not indexed.
            if (channel.Name is null)
            {
                continue;
            }

            if (!_channelsDb.TryGetValue(channel.Name, out var occurrences))
            {
                // One list per name keeps every occurrence, in file order.
                _channelsDb[channel.Name] = occurrences = new List<MdfChannelRef>();
            }

            occurrences.Add(new MdfChannelRef
            {
                Name = channel.Name,
                SourcePath = channel.SourcePath,
                SampleCount = (long)channel.ChannelGroup.SampleCount,
                Handle = channel
            });
        }
    }

    /// <summary>
    /// Opens the given MDF-4 file for reading.
    /// </summary>
    public static MdfReader Open(string path) => new(Mdf4File.Open(path));

    /// <summary>
    /// Every channel name, mapped to each of its occurrences in the file (see
    /// <see cref="MdfChannelRef" />).
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<MdfChannelRef>> ChannelsDb =>
        _channelsDb.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<MdfChannelRef>)kv.Value,
            StringComparer.Ordinal);

    /// <summary>
    /// Whether the file has at least one channel with the given name.
    /// </summary>
    public bool Contains(string name) => _channelsDb.ContainsKey(name);

    /// <summary>
    /// Every occurrence of the named channel across the whole file, or an empty list when
    /// it does not occur at all (see <see cref="ChannelsDb" />).
    /// </summary>
    public IReadOnlyList<MdfChannelRef> Occurrences(string name) =>
        _channelsDb.TryGetValue(name, out var occurrences) ? occurrences : Array.Empty<MdfChannelRef>();

    /// <summary>
    /// Reads every occurrence of the named channels (see <see cref="Read" />), optionally
    /// cropped to <paramref name="window" />.
    /// </summary>
    public IReadOnlyList<MdfSignal> Select(
        IEnumerable<string> names, TimeWindow? window = null)
    {
        List<MdfChannelRef> channels = names.SelectMany(Occurrences).ToList();
        return Read(channels, window);
    }

    /// <summary>
    /// Reads the given channels together with their channel groups' time-stamp channels,
    /// optionally cropped to <paramref name="window" />. A time-stamp channel shared by
    /// several requested channels is read once.
    /// </summary>
    /// <remarks>
    /// The returned signals follow the order of <paramref name="channels" />.
    /// </remarks>
    public IReadOnlyList<MdfSignal> Read(
        IReadOnlyList<MdfChannelRef> channels, TimeWindow? window = null)
    {
        if (channels.Count == 0)
        {
            return Array.Empty<MdfSignal>();
        }

        var requested = channels.Select(c => (Mdf4Channel)c.Handle).ToList();
        // Master time channels are added so each group's time stamps are sampled; Distinct removes
        // both repeated requests and masters shared by several channels.
        var toRead = requested.Concat(requested.Select(c => c.Master)).Distinct().ToList();

        // Keyed by channel handle, not by name, so occurrences with the same name stay apart.
        var byChannel = new Dictionary<Mdf4Channel, MdfSignal>();
        foreach (Mdf4Sampler sampler in Mdf4Sampler.CreateMany(toRead))
        {
            using (sampler)
            {
                BufferView<Mdf4Channel>? timeView = sampler.Buffers.FirstOrDefault(
                    b => b.Channel == b.Channel.ChannelGroup.MasterChannel);
                // A group with no master channel gets an empty time array.
                double[] time = timeView?.GetSpan<double>().ToArray() ?? Array.Empty<double>();

                foreach (BufferView<Mdf4Channel> view in sampler.Buffers)
                {
                    Mdf4Channel channel = view.Channel;
                    if (channel == channel.ChannelGroup.MasterChannel)
                    {
                        // Master channels serve only as time stamps and are never returned on
                        // their own, even when requested directly.
                        continue;
                    }

                    double[] samples = view.GetSpan<double>().ToArray();
                    (double[] windowTime, double[] windowSamples) = window is TimeWindow w
                        ? w.Apply(time, samples)
                        : (time, samples);

                    byChannel[channel] = new MdfSignal
                    {
                        Name = channel.Name!,
                        SourcePath = channel.SourcePath,
                        Timestamps = windowTime,
                        Samples = windowSamples
                    };
                }
            }
        }

        // Rebuilds the caller's order, including duplicates; requested channels that no sampler
        // produced, such as master channels, are left out.
        return requested.Where(byChannel.ContainsKey).Select(c => byChannel[c]).ToList();
    }

    /// <inheritdoc />
    public void Dispose() => _file.Dispose();
}
