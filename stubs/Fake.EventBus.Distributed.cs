// Stand-in for the framework package Fake.EventBus.Distributed: integration events, the buses,
// the outbox publisher contract and the event bus metrics.
using System.Collections.Concurrent;

namespace Fake.EventBus.Distributed;

/// <summary>An event that crosses service boundaries.</summary>
public abstract class IntegrationEvent : Event;

/// <summary>Gives the routing key an event type is sent under.</summary>
public interface IEventRoutingKeyResolver
{
    string Resolve(Type eventType);
}

/// <summary>Routes each event type under its type name.</summary>
public class EventRoutingKeyResolver : IEventRoutingKeyResolver
{
    public string Resolve(Type eventType) => eventType.Name;
}

/// <summary>The bus that application code publishes integration events to.</summary>
public interface IDistributedEventBus
{
    Task PublishAsync(IntegrationEvent @event, CancellationToken cancellationToken = default);
}

/// <summary>The bus that carries integration events over the wire (a broker's transport).</summary>
public interface IPhysicalDistributedEventBus
{
    Task PublishAsync(IntegrationEvent @event, CancellationToken cancellationToken = default);
}

/// <summary>Sends integration events stored in the outbox.</summary>
public interface IOutboxEventPublisher
{
    Task PublishPendingAsync(Guid transactionId, CancellationToken cancellationToken = default);

    Task<OutboxPublishOneResult> PublishOneAsync(Guid eventId, CancellationToken cancellationToken = default);
}

/// <summary>The outcome of sending one stored event.</summary>
public record OutboxPublishOneResult(bool Success, string? Message);

/// <summary>Counts outbox dispatches, keyed "source:eventType".</summary>
public record EventBusMetricsSnapshot(
    IReadOnlyDictionary<string, long> OutboxDispatched,
    IReadOnlyDictionary<string, long> OutboxDispatchFailed);

/// <summary>Counts outbox dispatch outcomes per event type and source.</summary>
public sealed class EventBusMetrics
{
    private readonly ConcurrentDictionary<string, long> _dispatched = new();
    private readonly ConcurrentDictionary<string, long> _dispatchFailed = new();

    public void RecordOutboxDispatched(string eventType, string source) =>
        _dispatched.AddOrUpdate($"{source}:{eventType}", 1, static (_, count) => count + 1);

    public void RecordOutboxDispatchFailed(string eventType, string source) =>
        _dispatchFailed.AddOrUpdate($"{source}:{eventType}", 1, static (_, count) => count + 1);

    public EventBusMetricsSnapshot GetSnapshot() =>
        new(new Dictionary<string, long>(_dispatched), new Dictionary<string, long>(_dispatchFailed));
}
