// Stand-in for the framework package Fake.Messaging.EntityFrameworkCore: the messaging tables,
// the EF Core outbox store and the module that registers the store, the dispatcher and the unit
// of work manager.
using System.Data.Common;
using System.Transactions;
using Fake.Modularity;
using Fake.UnitOfWork;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.Messaging.EntityFrameworkCore;

/// <summary>The inbox and outbox tables.</summary>
public class MessagingDbContext(DbContextOptions<MessagingDbContext> options) : DbContext(options)
{
    public DbSet<InboxMessage> InboxMessages => Set<InboxMessage>();

    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
}

/// <summary>A received message; several rows may share one MessageId.</summary>
public class InboxMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid MessageId { get; init; }
    public MessageKind Kind { get; init; }
    public string? TypeName { get; init; }
    public string Body { get; init; } = string.Empty;
    public MessageInboxState State { get; private set; }
    public string? Error { get; private set; }
    public DateTime? ProcessedTime { get; private set; }

    public void MarkAsConsuming() => State = MessageInboxState.Consuming;

    public void MarkAsSucceeded() => MarkAs(MessageInboxState.Succeeded, null);

    public void MarkAsFailed(string error) => MarkAs(MessageInboxState.Failed, error);

    public void MarkAsNoHandler(string error) => MarkAs(MessageInboxState.NotFound, error);

    private void MarkAs(MessageInboxState state, string? error)
    {
        State = state;
        Error = error;
        ProcessedTime = DateTime.UtcNow;
    }
}

/// <summary>Writes outbox rows through MessagingDbContext, inside the caller's transaction.</summary>
public class EfCoreMessageOutboxStore : IMessageOutboxStore
{
    private readonly MessagingDbContext _context;

    public EfCoreMessageOutboxStore(MessagingDbContext context)
    {
        _context = context;
    }

    public async Task EnqueueInTransactionAsync(MessageEnvelope envelope, DbTransaction transaction, CancellationToken cancellationToken = default)
    {
        if (_context.Database.CurrentTransaction?.GetDbTransaction() != transaction)
        {
            await _context.Database.UseTransactionAsync(transaction, cancellationToken);
        }

        await AddAsync(envelope, cancellationToken);
    }

    public async Task EnqueueInTransactionAsync(MessageEnvelope envelope, Transaction transaction, CancellationToken cancellationToken = default)
    {
        // The connection enlists in the transaction that is ambient when it opens.
        using var scope = new TransactionScope(transaction, TransactionScopeAsyncFlowOption.Enabled);
        await AddAsync(envelope, cancellationToken);
        scope.Complete();
    }

    public Task<OutboxMessage?> FindAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        return _context.OutboxMessages.FindAsync([messageId], cancellationToken).AsTask();
    }

    private Task AddAsync(MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        _context.OutboxMessages.Add(OutboxMessage.From(envelope));
        return _context.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>Registers the EF Core outbox store, the outbox dispatcher and the unit of work manager.</summary>
public class FakeMessagingEntityFrameworkCoreModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddScoped<IMessageOutboxStore, EfCoreMessageOutboxStore>();
        context.Services.TryAddScoped<OutboxDispatcher>();
        context.Services.TryAddSingleton<IUnitOfWorkManager, UnitOfWorkManager>();
    }
}
