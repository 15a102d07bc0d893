/*
 * Builds MessageEnvelope instances of the event bus kind, either from a live Event object or from
 * stored inbox content, and trims dotted type names to their last segment. Both builders set the
 * same three ordinal-keyed headers and route through MessageDestinations.ForEventBus, and TypeName
 * is what later code uses to resolve the CLR type again.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging;
using System.Text.Json;

namespace Fake.EventBus.Messaging;

/// <summary>事件总线 EventEnvelope JSON 与消息中心 MessageEnvelope 双向转换。</summary>
public static class EventBusMessageFactory
{
    /// <summary>
    /// The routing key is resolved from the runtime type, and the body is serialized with that
    /// runtime type so that subclass properties are kept; MessageId reuses the event Id.
    /// </summary>
    public static MessageEnvelope Create(Event @event, IEventRoutingKeyResolver routingKeyResolver, string? transactionId = null)
    {
        var eventType = @event.GetType();
        var routingKey = routingKeyResolver.Resolve(eventType);
        var body = JsonSerializer.Serialize(@event, eventType);

        return new MessageEnvelope
        {
            MessageId = @event.Id,
            Destination = MessageDestinations.ForEventBus(routingKey),
            Kind = MessageKind.EventBus,
            Body = body,
            TypeName = eventType.FullName,
            TransactionId = transactionId,
            Headers = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["fake-event-id"] = @event.Id.ToString(),
                ["fake-event-type"] = eventType.FullName ?? eventType.Name,
                ["fake-message-kind"] = MessageKind.EventBus.ToString(),
            },
        };
    }

    /// <summary>
    /// Unlike Create, the destination is built from the type name itself rather than from a
    /// resolved routing key, and TransactionId stays unset.
    /// </summary>
    public static MessageEnvelope CreateInboxEnvelope(Guid eventId, string eventTypeName, string content)
    {
        return new MessageEnvelope
        {
            MessageId = eventId,
            Destination = MessageDestinations.ForEventBus(eventTypeName),
            Kind = MessageKind.EventBus,
            Body = content,
            TypeName = eventTypeName,
            Headers = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["fake-event-id"] = eventId.ToString(),
                ["fake-event-type"] = eventTypeName,
                ["fake-message-kind"] = MessageKind.EventBus.ToString(),
            },
        };
    }

    public static string ShortTypeName(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return string.Empty;
        }

        var lastDot = typeName.LastIndexOf('.');
        // Example: "A.B.OrderPaid" gives "OrderPaid", and a name without dots is returned
        // unchanged.
        return lastDot >= 0 ? typeName[(lastDot + 1)..] : typeName;
    }
}
