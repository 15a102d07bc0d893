/*
 * Tests the inbox reprocessor and the inbox envelope factory in a container built by TestHost.
 * Each test stores InboxMessage rows in one scope and reprocesses them by MessageId in a fresh
 * scope, so every step gets its own MessagingDbContext. It then checks the returned
 * MessageInboxReprocessResult and, for handlers that record, the events queued in the
 * ConcurrentQueue<Event> resolved from the provider.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.EventBus.Messaging.Tests;

public class InboxTests
{
    [Fact]
    public void CreateInboxEnvelope_routes_by_the_stored_type_name()
    {
        var id = Guid.NewGuid();

        // The inbox envelope takes the stored full type name as given and builds the event-bus
        // destination from that name.
        var envelope = EventBusMessageFactory.CreateInboxEnvelope(id, "Shop.OrderPaid", "{}");

        Assert.Equal(MessageDestinations.ForEventBus("Shop.OrderPaid"), envelope.Destination);
        // A rebuilt inbox envelope has no transaction id, because it does not come from an outbox
        // write.
        Assert.Equal((id, MessageKind.EventBus, "Shop.OrderPaid", "{}", (string?)null),
            (envelope.MessageId, envelope.Kind, envelope.TypeName, envelope.Body, envelope.TransactionId));
        Assert.Equal("Shop.OrderPaid", envelope.Headers["fake-event-type"]);
    }

    /// <summary>
    /// OrderShipped has both a keyed non-generic recording handler and a typed failing handler. Its
    /// success shows that the keyed handler was chosen and the typed one never ran. OrderPaid has
    /// only a typed handler, which is used.
    /// </summary>
    [Fact]
    public async Task Reprocess_runs_keyed_handlers_first_and_generic_ones_otherwise()
    {
        using var provider = TestHost.Build(services => services
            .AddTransient<IEventHandler<OrderPaid>, RecordingHandler<OrderPaid>>()
            .AddKeyedTransient<IEventHandler, RecordingHandler<OrderShipped>>(typeof(OrderShipped))
            .AddTransient<IEventHandler<OrderShipped>, FailingHandler<OrderShipped>>());
        var paid = await StoreAsync(provider, typeof(OrderPaid).FullName, JsonSerializer.Serialize(new OrderPaid { Amount = 5 }));
        var shippedEvent = new OrderShipped();
        var shipped = await StoreAsync(provider, typeof(OrderShipped).FullName, JsonSerializer.Serialize(shippedEvent));

        Assert.Equal(new MessageInboxReprocessResult(true, MessageInboxState.Succeeded), await ReprocessAsync(provider, paid));
        Assert.Equal(new MessageInboxReprocessResult(true, MessageInboxState.Succeeded), await ReprocessAsync(provider, shipped));

        // The queue holds the events in reprocess order: paid first, with Amount 5 rebuilt from
        // the body, then shipped, whose Id survives the JSON round trip.
        var received = provider.GetRequiredService<ConcurrentQueue<Event>>().ToList();
        Assert.Equal(5, Assert.IsType<OrderPaid>(received[0]).Amount);
        Assert.Equal(shippedEvent.Id, Assert.IsType<OrderShipped>(received[1]).Id);
    }

    [Fact]
    public async Task Reprocess_records_missing_handlers_bad_bodies_and_handler_failures()
    {
        // Only OrderPaid gets a handler, keyed by its type, and that handler fails.
        using var provider = TestHost.Build(services => services
            .AddKeyedTransient<IEventHandler, FailingHandler<OrderPaid>>(typeof(OrderPaid)));
        var failing = await StoreAsync(provider, typeof(OrderPaid).FullName, "{}");
        var unhandled = await StoreAsync(provider, typeof(OrderShipped).FullName, "{}");
        var badBody = await StoreAsync(provider, typeof(OrderPaid).FullName, "not json");
        var unknown = await StoreAsync(provider, "Nowhere.VanishedEvent", "{}");

        // Each case maps to a different state. A handler that throws gives Failed with its
        // message. A type with no handler gives NotFound. A body that is not JSON gives Failed. A
        // type name no loaded type matches gives Ok false, leaves the entry Pending, and names the
        // type in Error.
        Assert.Equal(new MessageInboxReprocessResult(false, MessageInboxState.Failed, "handler broke"), await ReprocessAsync(provider, failing));
        Assert.Equal(MessageInboxState.NotFound, (await ReprocessAsync(provider, unhandled)).ResultState);
        Assert.Equal(MessageInboxState.Failed, (await ReprocessAsync(provider, badBody)).ResultState);
        var result = await ReprocessAsync(provider, unknown);
        Assert.Equal((false, MessageInboxState.Pending), (result.Ok, result.ResultState));
        Assert.Contains("Nowhere.VanishedEvent", result.Error);
        // An unknown MessageId throws rather than returning a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReprocessAsync(provider, Guid.NewGuid()));
    }

    /// <summary>
    /// Saves the row and returns its MessageId, not its row Id, because the reprocessor looks
    /// entries up by MessageId.
    /// </summary>
    private static async Task<Guid> StoreAsync(IServiceProvider provider, string? typeName, string body)
    {
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
        var entry = new InboxMessage { MessageId = Guid.NewGuid(), Kind = MessageKind.EventBus, TypeName = typeName, Body = body };
        context.InboxMessages.Add(entry);
        await context.SaveChangesAsync();
        return entry.MessageId;
    }

    /// <summary>
    /// Each call opens a new scope, so the reprocessor reads the row through a context that has not
    /// already tracked it.
    /// </summary>
    private static async Task<MessageInboxReprocessResult> ReprocessAsync(IServiceProvider provider, Guid messageId)
    {
        using var scope = provider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMessagingInboxLocalReprocessor>().ReprocessAsync(messageId);
    }
}
