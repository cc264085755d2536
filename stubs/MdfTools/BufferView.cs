// Replacement for the MdfTools MDF 4 reader (not on NuGet): the samples of one channel. See
// Mdf4File.cs.
using System.Runtime.InteropServices;

namespace MdfTools.Shared.Data.Base;

/// <summary>The decoded samples of one channel.</summary>
public sealed class BufferView<TChannel>(TChannel channel, double[] samples)
{
    public TChannel Channel { get; } = channel;

    /// <summary>The samples, seen as values of <typeparamref name="T"/> (double for the decoded values).</summary>
    public Span<T> GetSpan<T>() where T : struct => MemoryMarshal.Cast<double, T>(samples.AsSpan());
}
