/*
 * Writes integration events into the outbox store inside the caller's open transaction, which is
 * either an EF Core database transaction or an ambient System.Transactions one, and tags each
 * envelope with that transaction's id as text. The publisher later passes that id to the
 * dispatcher to send every pending event of the transaction. It can also dispatch one stored event
 * by its id and turn the outcome into a success flag and message, recording metrics under the
 * "manual" source.
 */
using System.Text.Json;
using Fake.EventBus;
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fake.EventBus.Messaging;

public static class MessagingOutboxExtensions
{
    public static async Task EnqueueIntegrationEventAsync(
        this IMessageOutboxStore store,
        Event @event,
        Microsoft.EntityFrameworkCore.DbContext dbContext,
        IEventRoutingKeyResolver routingKeyResolver,
        CancellationToken cancellationToken = default)
    {
        // Throws when no EF Core transaction is open, so an envelope is never enqueued outside the
        // caller's unit of work.
        var transaction = dbContext.Database.CurrentTransaction
            ?? throw new InvalidOperationException(
                "当前 DbContext 没有活动事务。请在 BeginTransaction 内调用此方法，或使用 TransactionScope。");
        var envelope = EventBusMessageFactory.Create(
            @event,
            routingKeyResolver,
            transaction.TransactionId.ToString());
        // The underlying DbTransaction goes to the store with the envelope so the outbox write can
        // join the caller's transaction.
        await store.EnqueueInTransactionAsync(
            envelope,
            transaction.GetDbTransaction(),
            cancellationToken);
    }

    public static async Task EnqueueIntegrationEventAsync(
        this IMessageOutboxStore store,
        Event @event,
        IEventRoutingKeyResolver routingKeyResolver,
        CancellationToken cancellationToken = default)
    {
        // This only checks that an ambient transaction exists; the grouping id comes from
        // AmbientTransactionId.Current, not from the transaction object.
        if (System.Transactions.Transaction.Current is null)
        {
            throw new InvalidOperationException(
                "没有检测到环境事务。请在 TransactionScope 内调用此方法，或使用 DbContext 重载。");
        }

        var envelope = EventBusMessageFactory.Create(
            @event,
            routingKeyResolver,
            AmbientTransactionId.Current.ToString());
        await store.EnqueueInTransactionAsync(
            envelope,
            System.Transactions.Transaction.Current,
            cancellationToken);
    }

    /// <summary>
    /// Resolves the routing key resolver from the container and delegates to the DbContext
    /// overload, so an open DbContext transaction is still required.
    /// </summary>
    public static Task EnqueueIntegrationEventAsync(
        this IMessageOutboxStore store,
        Event @event,
        Microsoft.EntityFrameworkCore.DbContext dbContext,
        IServiceProvider services,
        CancellationToken cancellationToken = default)
    {
        return store.EnqueueIntegrationEventAsync(
            @event,
            dbContext,
            services.GetRequiredService<IEventRoutingKeyResolver>(),
            cancellationToken);
    }

}

public class OutboxEventPublisher : IOutboxEventPublisher
{
    private readonly IMessageOutboxStore _outboxStore;
    private readonly OutboxDispatcher _dispatcher;
    private readonly EventBusMetrics _metrics;
    private readonly ILogger<OutboxEventPublisher> _logger;

    public OutboxEventPublisher(
        IMessageOutboxStore outboxStore,
        OutboxDispatcher dispatcher,
        EventBusMetrics metrics,
        ILogger<OutboxEventPublisher> logger)
    {
        _outboxStore = outboxStore;
        _dispatcher = dispatcher;
        _metrics = metrics;
        _logger = logger;
    }

    public Task PublishPendingAsync(Guid transactionId, CancellationToken cancellationToken = default)
    {
        // The Guid is turned into text to match the string key that enqueueing stored from the
        // transaction id.
        return _dispatcher.DispatchByTransactionAsync(transactionId.ToString(), cancellationToken);
    }

    public async Task<OutboxPublishOneResult> PublishOneAsync(
        Guid eventId,
        CancellationToken cancellationToken = default)
    {
        var record = await _outboxStore.FindAsync(eventId, cancellationToken);
        // A missing record and a record of another kind both throw the same not-found error
        // instead of returning a failed result.
        if (record is null || record.Kind != MessageKind.EventBus)
        {
            throw new InvalidOperationException($"Outbox event {eventId} was not found.");
        }

        // The short type name is computed before dispatch so that both the success and failure
        // metrics carry it.
        var eventType = EventBusMessageFactory.ShortTypeName(record.TypeName);
        try
        {
            var published = await _dispatcher.DispatchOneAsync(eventId, cancellationToken);
            // A false result is returned without logging or recording metrics.
            if (!published)
            {
                return new OutboxPublishOneResult(false, "Event was skipped (already in progress or not in a publishable state).");
            }

            _metrics.RecordOutboxDispatched(eventType, "manual");
            return new OutboxPublishOneResult(true, null);
        }
        catch (Exception ex)
        {
            // Dispatch exceptions are logged and returned as a failed result carrying the
            // exception message, so this method throws only when the lookup fails.
            _logger.LogError(ex, "Outbox dispatch failed for event {EventId}", eventId);
            _metrics.RecordOutboxDispatchFailed(eventType, "manual");
            return new OutboxPublishOneResult(false, ex.Message);
        }
    }
}
