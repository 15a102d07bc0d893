/*
 * Sends stored event bus envelopes onward through the physical distributed event bus. CanPublish
 * claims the destinations that MessageDestinations marks as event bus ones. PublishAsync rebuilds
 * the IntegrationEvent from TypeName and the JSON body, then hands it to
 * IPhysicalDistributedEventBus.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Fake.EventBus.Messaging;

/// <summary>事件总线去往 Integration 的设施传输（路由 MessageDestinations.KindEventBus）。</summary>
public class EventBusPhysicalMessageTransport : IPhysicalMessageTransport
{
    private readonly IPhysicalDistributedEventBus _physicalBus;
    private readonly ILogger<EventBusPhysicalMessageTransport> _logger;

    public EventBusPhysicalMessageTransport(
        IPhysicalDistributedEventBus physicalBus,
        ILogger<EventBusPhysicalMessageTransport> logger)
    {
        _physicalBus = physicalBus;
        _logger = logger;
    }

    public bool CanPublish(string destination)
    {
        return MessageDestinations.IsEventBus(destination);
    }

    public async Task PublishAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // TypeName is required because it is the only input used to choose the CLR type for
        // deserialization.
        if (string.IsNullOrWhiteSpace(envelope.TypeName))
        {
            throw new InvalidOperationException($"EventBus envelope {envelope.MessageId} missing TypeName.");
        }

        var eventType = IntegrationEventTypeResolver.Resolve(envelope.TypeName);
        // A null body result or one that is not an IntegrationEvent fails here instead of being
        // published, and resolver errors propagate unchanged.
        var @event = (JsonSerializer.Deserialize(envelope.Body, eventType) as IntegrationEvent)
            ?? throw new InvalidOperationException($"Failed to deserialize EventBus message {envelope.MessageId} as {envelope.TypeName}.");

        _logger.LogDebug("Publishing EventBus message {MessageId} ({EventType}) via physical bus",
            envelope.MessageId, eventType.Name);
        await _physicalBus.PublishAsync(@event, cancellationToken);
    }
}
