// Stand-in for the framework package Fake.Messaging: envelopes, destinations, the outbox store
// contract, the outbox dispatcher and the transports it sends through.
using System.Data.Common;
using System.Text.Json;
using System.Transactions;
using Fake.Messaging.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Fake.Messaging;

public enum MessageKind
{
    Event,
    EventBus,
}

public enum MessageInboxState
{
    Pending,
    Consuming,
    Succeeded,
    Failed,
    NotFound,
}

public enum OutboxMessageStatus
{
    Pending,
    Processing,
    Sent,
    Failed,
}

/// <summary>A message with where it goes and how to read its body.</summary>
public class MessageEnvelope
{
    public Guid MessageId { get; init; }
    public string Destination { get; init; } = string.Empty;
    public MessageKind Kind { get; init; }
    public string Body { get; init; } = string.Empty;
    public string? TypeName { get; init; }
    public string? TransactionId { get; init; }
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
}

/// <summary>Destinations are "kind:name"; event-bus ones have the kind "eventbus".</summary>
public static class MessageDestinations
{
    public const string KindEventBus = "eventbus";

    public static string ForEventBus(string routingKey) => $"{KindEventBus}:{routingKey}";

    public static bool IsEventBus(string destination) =>
        destination.StartsWith(KindEventBus + ":", StringComparison.Ordinal);
}

/// <summary>Writes envelopes into the outbox inside the caller's transaction.</summary>
public interface IMessageOutboxStore
{
    Task EnqueueInTransactionAsync(MessageEnvelope envelope, DbTransaction transaction, CancellationToken cancellationToken = default);

    Task EnqueueInTransactionAsync(MessageEnvelope envelope, Transaction transaction, CancellationToken cancellationToken = default);

    Task<OutboxMessage?> FindAsync(Guid messageId, CancellationToken cancellationToken = default);
}

/// <summary>An outbox row: a stored envelope and the outcome of sending it.</summary>
public class OutboxMessage
{
    public Guid Id { get; set; }
    public string Destination { get; set; } = string.Empty;
    public MessageKind Kind { get; set; }
    public string Body { get; set; } = string.Empty;
    public string? TypeName { get; set; }
    public string? TransactionId { get; set; }
    public string Headers { get; set; } = "{}";
    public OutboxMessageStatus Status { get; set; }
    public string? Error { get; set; }

    public static OutboxMessage From(MessageEnvelope envelope) => new()
    {
        Id = envelope.MessageId,
        Destination = envelope.Destination,
        Kind = envelope.Kind,
        Body = envelope.Body,
        TypeName = envelope.TypeName,
        TransactionId = envelope.TransactionId,
        Headers = JsonSerializer.Serialize(envelope.Headers),
    };

    public MessageEnvelope ToEnvelope() => new()
    {
        MessageId = Id,
        Destination = Destination,
        Kind = Kind,
        Body = Body,
        TypeName = TypeName,
        TransactionId = TransactionId,
        Headers = JsonSerializer.Deserialize<Dictionary<string, string>>(Headers)!,
    };
}

/// <summary>Sends an envelope to one kind of destination.</summary>
public interface IPhysicalMessageTransport
{
    bool CanPublish(string destination);

    Task PublishAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends stored outbox rows through the transport that takes their destination, and keeps each
/// row's outcome.
/// </summary>
public class OutboxDispatcher
{
    private readonly MessagingDbContext _context;
    private readonly IEnumerable<IPhysicalMessageTransport> _transports;

    public OutboxDispatcher(MessagingDbContext context, IEnumerable<IPhysicalMessageTransport> transports)
    {
        _context = context;
        _transports = transports;
    }

    /// <summary>Sends every pending row of one transaction; the first failure stops the rest.</summary>
    public async Task DispatchByTransactionAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        var messages = await _context.OutboxMessages
            .Where(m => m.TransactionId == transactionId && m.Status == OutboxMessageStatus.Pending)
            .ToListAsync(cancellationToken);
        foreach (var message in messages)
        {
            await SendAsync(message, cancellationToken);
        }
    }

    /// <summary>Sends one row; false when it is missing, already sent or in progress.</summary>
    public async Task<bool> DispatchOneAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var message = await _context.OutboxMessages.FindAsync([messageId], cancellationToken);
        if (message is null || message.Status is OutboxMessageStatus.Sent or OutboxMessageStatus.Processing)
        {
            return false;
        }

        await SendAsync(message, cancellationToken);
        return true;
    }

    private async Task SendAsync(OutboxMessage message, CancellationToken cancellationToken)
    {
        message.Status = OutboxMessageStatus.Processing;
        await _context.SaveChangesAsync(cancellationToken);
        try
        {
            var transport = _transports.FirstOrDefault(t => t.CanPublish(message.Destination))
                ?? throw new InvalidOperationException($"No transport publishes to {message.Destination}.");
            await transport.PublishAsync(message.ToEnvelope(), cancellationToken);
            message.Status = OutboxMessageStatus.Sent;
            message.Error = null;
        }
        catch (Exception exception)
        {
            message.Status = OutboxMessageStatus.Failed;
            message.Error = exception.Message;
            throw;
        }
        finally
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
