// Stand-in for the broker transport module's physical bus, which is a server's client and is not
// rebuilt here: it keeps every event it is handed, so a caller can see what was sent.
using System.Collections.Concurrent;

namespace Fake.EventBus.Distributed;

/// <summary>A physical bus that keeps the published events in memory.</summary>
public class InMemoryPhysicalDistributedEventBus : IPhysicalDistributedEventBus
{
    public ConcurrentQueue<IntegrationEvent> Published { get; } = new();

    public Task PublishAsync(IntegrationEvent @event, CancellationToken cancellationToken = default)
    {
        Published.Enqueue(@event);
        return Task.CompletedTask;
    }
}
