/*
 * Builds a test service container the way the framework's module loader would, on a PostgreSQL
 * database whose connection string comes from an environment variable or a local default. Build
 * registers logging, the messaging DbContext and one shared event queue, then runs the caller's
 * registrations and three modules' ConfigureServices. The database is created at most once per
 * process. RecordingHandler puts each handled event into that shared queue; FailingHandler always
 * throws.
 */
using System.Collections.Concurrent;
using Fake.EventBus.Distributed;
using Fake.Messaging.EntityFrameworkCore;
using Fake.Modularity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.EventBus.Messaging.Tests;

/// <summary>Builds the container as the framework's module loader would, on the test database.</summary>
internal static class TestHost
{
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("FAKE_MESSAGING_DB")
        ?? "Host=localhost;Username=fake;Password=fake;Database=fake_messaging";

    /// <summary>
    /// Lazy runs EnsureCreated only on first access, even across parallel tests; its result, true
    /// only when the database was just created, is not used.
    /// </summary>
    private static readonly Lazy<bool> DatabaseCreated = new(() =>
    {
        using var context = new MessagingDbContext(
            new DbContextOptionsBuilder<MessagingDbContext>().UseNpgsql(ConnectionString).Options);
        return context.Database.EnsureCreated();
    });

    public static ServiceProvider Build(Action<IServiceCollection>? configure = null, bool physicalBus = true)
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddDbContext<MessagingDbContext>(options => options.UseNpgsql(ConnectionString))
            .AddSingleton<ConcurrentQueue<Event>>();
        // With physicalBus false, something else must register IPhysicalDistributedEventBus, or
        // PhysicalBus will throw.
        if (physicalBus)
        {
            services.AddSingleton<IPhysicalDistributedEventBus, InMemoryPhysicalDistributedEventBus>();
        }

        // Caller registrations go in before any module configures services.
        configure?.Invoke(services);
        var context = new ServiceConfigurationContext(services);
        new FakeEventBusModule().ConfigureServices(context);
        new FakeMessagingEntityFrameworkCoreModule().ConfigureServices(context);
        new FakeEventBusMessagingModule().ConfigureServices(context);
        // Touching Value ensures the schema exists before any test resolves the DbContext.
        _ = DatabaseCreated.Value;
        // ValidateScopes makes resolving scoped services such as the DbContext from the root
        // provider throw.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    /// <summary>
    /// Throws InvalidCastException if configure registered a different bus type.
    /// </summary>
    public static InMemoryPhysicalDistributedEventBus PhysicalBus(IServiceProvider provider) =>
        (InMemoryPhysicalDistributedEventBus)provider.GetRequiredService<IPhysicalDistributedEventBus>();
}

public class OrderPaid : IntegrationEvent
{
    public decimal Amount { get; init; }
}

public class OrderShipped : IntegrationEvent
{
    public string? Carrier { get; init; }
}

/// <summary>Keeps each event it handles in the container's queue.</summary>
public class RecordingHandler<TEvent>(ConcurrentQueue<Event> received) : IEventHandler<TEvent> where TEvent : Event
{
    public Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default)
    {
        received.Enqueue(@event);
        return Task.CompletedTask;
    }
}

public class FailingHandler<TEvent> : IEventHandler<TEvent> where TEvent : Event
{
    /// <summary>
    /// Always throws, so tests can exercise how a handler failure is handled.
    /// </summary>
    public Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("handler broke");
}
