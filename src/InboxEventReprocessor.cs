/*
 * Re-runs a stored inbox event against local handlers on demand and records the outcome on the
 * inbox row. The entry is looked up, its type is resolved and its body deserialized, and it is
 * then marked consuming. Handlers come from a fresh scope and run inside a non-transactional unit
 * of work. The entry is then marked succeeded, failed or no-handler, and it is saved after each
 * state change.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Fake.UnitOfWork;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fake.EventBus.Messaging;

public class InboxEventReprocessor : IMessagingInboxLocalReprocessor
{
    private readonly MessagingDbContext _context;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly ILogger<InboxEventReprocessor> _logger;

    public InboxEventReprocessor(
        MessagingDbContext context,
        IServiceScopeFactory scopeFactory,
        IUnitOfWorkManager unitOfWorkManager,
        ILogger<InboxEventReprocessor> logger)
    {
        _context = context;
        _scopeFactory = scopeFactory;
        _unitOfWorkManager = unitOfWorkManager;
        _logger = logger;
    }

    public async Task<MessageInboxReprocessResult> ReprocessAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // Several rows may share a MessageId, so only the latest by ProcessedTime is taken, and
        // only rows of the event bus kind qualify.
        var entry = await _context.InboxMessages
            .Where(e => e.MessageId == messageId && e.Kind == MessageKind.EventBus)
            .OrderByDescending(e => e.ProcessedTime)
            .FirstOrDefaultAsync(cancellationToken);

        // Only a missing entry throws; every later problem is returned as a failed result.
        if (entry is null)
        {
            throw new InvalidOperationException($"Inbox event {messageId} was not found.");
        }

        // A missing TypeName or an unresolvable type returns failure without changing or saving
        // the entry, so the row keeps its current state.
        if (string.IsNullOrWhiteSpace(entry.TypeName))
        {
            return new MessageInboxReprocessResult(Ok: false, Error: "Inbox entry missing TypeName.", ResultState: entry.State);
        }

        Type eventType;
        try
        {
            eventType = IntegrationEventTypeResolver.Resolve(entry.TypeName);
        }
        catch (Exception exception)
        {
            return new MessageInboxReprocessResult(Ok: false, Error: exception.Message, ResultState: entry.State);
        }

        IntegrationEvent @event;
        try
        {
            @event = JsonSerializer.Deserialize(entry.Body, eventType) as IntegrationEvent
                ?? throw new InvalidOperationException("Failed to deserialize inbox content as " + eventType.FullName + ".");
        }
        catch (Exception exception)
        {
            // Deserialization errors, including a null or non-IntegrationEvent result, are
            // persisted as Failed before returning.
            entry.MarkAsFailed(exception.Message);
            await _context.SaveChangesAsync(cancellationToken);
            return new MessageInboxReprocessResult(Ok: false, Error: exception.Message, ResultState: MessageInboxState.Failed);
        }

        // Consuming is saved before any handler runs, so the row shows work in progress while the
        // handlers execute.
        entry.MarkAsConsuming();
        await _context.SaveChangesAsync(cancellationToken);

        await using var scope = _scopeFactory.CreateAsyncScope();

        // Keyed registrations under the event type are preferred. Only when there are none are
        // IEventHandler<T> registrations for the closed type used, and those are filtered to ones
        // that also implement IEventHandler.
        var handlers = scope.ServiceProvider.GetKeyedServices<IEventHandler>(eventType).ToList();
        if (handlers.Count == 0)
        {
            var legacyType = typeof(IEventHandler<>).MakeGenericType(eventType);
            handlers = scope.ServiceProvider.GetServices(legacyType).OfType<IEventHandler>().ToList();
        }

        if (handlers.Count == 0)
        {
            var error = $"No IEventHandler registered for {eventType.FullName}.";
            // The row is marked as no-handler, yet the returned state is NotFound.
            entry.MarkAsNoHandler(error);
            await _context.SaveChangesAsync(cancellationToken);
            return new MessageInboxReprocessResult(Ok: false, Error: error, ResultState: MessageInboxState.NotFound);
        }

        try
        {
            // Handlers run in order inside one unit of work. An exception from any handler stops
            // the remaining handlers and skips CompleteAsync.
            using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkAttribute { IsTransactional = false, }))
            {
                foreach (var handler in handlers)
                {
                    await handler.HandleAsync(@event, cancellationToken);
                }

                await uow.CompleteAsync(cancellationToken);
            }

            entry.MarkAsSucceeded();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Inbox event {EventId} reprocessed locally by {HandlerCount} handler(s)", messageId, handlers.Count);
            return new MessageInboxReprocessResult(Ok: true, ResultState: MessageInboxState.Succeeded);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Inbox local reprocess failed for event {EventId}", messageId);
            // This path also catches CompleteAsync errors and a failure while saving the succeeded
            // state.
            entry.MarkAsFailed(exception.Message);
            await _context.SaveChangesAsync(cancellationToken);
            return new MessageInboxReprocessResult(Ok: false, Error: exception.Message, ResultState: MessageInboxState.Failed);
        }
    }
}
