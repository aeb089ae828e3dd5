/*
 * The queues between the event indexer and its hosted workers: an unbounded channel of operations
 * with one lock that workers hold while they read and batch. A channel that is not read in
 * parallel is created for a single reader.
 */
using System.Collections.Generic;
using System.Threading.Channels;
using Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;

internal abstract class EventIndexingChannel<T>
{
    private readonly Channel<T> _channel;

    protected EventIndexingChannel(bool parallel)
    {
        _channel = System.Threading.Channels.Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = !parallel });
    }

    public ChannelReader<T> Reader => _channel.Reader;

    public ChannelWriter<T> Writer => _channel.Writer;

    public object SyncObj { get; } = new();

    public void TrimExcess()
    {
    }
}

internal sealed class DirectEventIndexingChannel(bool parallel) : EventIndexingChannel<EventIndexingOperation>(parallel);

internal sealed class EventHubEventIndexingChannel(bool parallel) : EventIndexingChannel<EventIndexingOperation>(parallel);

internal static class ChannelWriterExtensions
{
    public static void TryWriteRange<T>(this ChannelWriter<T> writer, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            writer.TryWrite(item);
        }
    }
}
