// Builds the container through the three modules, as the framework's module loader would, and
// runs the module's main flow against PostgreSQL, printing each result.
using System.Text.Json;
using System.Transactions;
using Fake.EventBus;
using Fake.EventBus.Distributed;
using Fake.EventBus.Messaging;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Fake.Modularity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// Registers the EF Core context on PostgreSQL, using FAKE_MESSAGING_DB when it is set and the
// local default otherwise. The in-memory physical bus is a singleton, so the instance read back
// later is the one that was published to. The printing handler is registered for OrderPaid.
var services = new ServiceCollection()
    .AddLogging()
    .AddDbContext<MessagingDbContext>(options => options.UseNpgsql(
        Environment.GetEnvironmentVariable("FAKE_MESSAGING_DB")
        ?? "Host=localhost;Username=fake;Password=fake;Database=fake_messaging"))
    .AddSingleton<IPhysicalDistributedEventBus, InMemoryPhysicalDistributedEventBus>()
    .AddTransient<IEventHandler<OrderPaid>, PrintingHandler>();
var context = new ServiceConfigurationContext(services);
// The three modules add to the same collection through the context, in this order. The shown
// modules register with TryAdd, so an earlier registration of a service stays in place.
foreach (var module in new FakeModule[] { new FakeEventBusModule(), new FakeMessagingEntityFrameworkCoreModule(), new FakeEventBusMessagingModule() })
{
    module.ConfigureServices(context);
}

using var provider = services.BuildServiceProvider();
// The cast works only because the interface is registered to this concrete type as a singleton; it
// gives access to Published.
var physicalBus = (InMemoryPhysicalDistributedEventBus)provider.GetRequiredService<IPhysicalDistributedEventBus>();
using (var scope = provider.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
    // EnsureCreated creates the tables from the model when the database has none, and changes
    // nothing otherwise.
    db.Database.EnsureCreated();

    // Two events written inside one EF Core transaction, then sent together.
    var store = scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
    // Both enqueues take db, so their rows join this transaction. After the commit, its
    // TransactionId picks out exactly these two events to send.
    await using var transaction = await db.Database.BeginTransactionAsync();
    await store.EnqueueIntegrationEventAsync(new OrderPaid { Amount = 42 }, db, scope.ServiceProvider);
    await store.EnqueueIntegrationEventAsync(new OrderShipped { Carrier = "post" }, db, scope.ServiceProvider);
    await transaction.CommitAsync();
    await scope.ServiceProvider.GetRequiredService<IOutboxEventPublisher>().PublishPendingAsync(transaction.TransactionId);
    foreach (var sent in physicalBus.Published)
    {
        // Serializing with the runtime type writes Amount or Carrier. With the static type
        // IntegrationEvent only Id would appear.
        Console.WriteLine($"Physical bus received {sent.GetType().Name}: {JsonSerializer.Serialize(sent, sent.GetType())}");
    }
}

// One event published through IDistributedEventBus inside a TransactionScope, then sent by id.
var refunded = new OrderPaid { Amount = -5 };
// Async flow lets the ambient transaction follow the await into the bus. Without Complete(),
// disposal rolls the row back and nothing is stored.
using (var ambient = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
{
    await provider.GetRequiredService<IDistributedEventBus>().PublishAsync(refunded);
    ambient.Complete();
}

using (var scope = provider.CreateScope())
{
    // Sent by the event's Id in a new scope. A second call for the same Id would report Success
    // false, since the row is already sent.
    var result = await scope.ServiceProvider.GetRequiredService<IOutboxEventPublisher>().PublishOneAsync(refunded.Id);
    Console.WriteLine($"PublishOneAsync: {result}");
}

// The snapshot is typed object, and JsonSerializer writes its runtime type, so the dispatch counts
// appear.
var snapshot = provider.GetRequiredService<IMessagingDashboardMetricsProvider>().GetSnapshot();
Console.WriteLine($"Dashboard metrics: {JsonSerializer.Serialize(snapshot)}");

// One received event reprocessed with the local handler.
var inboxEntry = new InboxMessage
{
    MessageId = Guid.NewGuid(),
    Kind = MessageKind.EventBus,
    TypeName = typeof(OrderPaid).FullName,
    Body = JsonSerializer.Serialize(new OrderPaid { Amount = 9 }),
};
using (var scope = provider.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
    db.InboxMessages.Add(inboxEntry);
    // The row must be saved before reprocessing, which looks it up by MessageId in the database.
    await db.SaveChangesAsync();
    var result = await scope.ServiceProvider.GetRequiredService<IMessagingInboxLocalReprocessor>().ReprocessAsync(inboxEntry.MessageId);
    Console.WriteLine($"ReprocessAsync: {result}");
}

/// <summary>
/// Id comes from Event as a new Guid. The init setters let JSON deserialization fill Amount.
/// </summary>
public class OrderPaid : IntegrationEvent
{
    public decimal Amount { get; init; }
}

public class OrderShipped : IntegrationEvent
{
    public string? Carrier { get; init; }
}

public class PrintingHandler : IEventHandler<OrderPaid>
{
    /// <summary>
    /// The non-generic IEventHandler call reaches this method through the interface's default
    /// implementation, which casts the event to OrderPaid.
    /// </summary>
    public Task HandleAsync(OrderPaid @event, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"Handler got OrderPaid {@event.Id} for {@event.Amount}");
        return Task.CompletedTask;
    }
}
