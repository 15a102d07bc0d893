/*
 * Tests the outbox path from end to end. The envelope factory turns events into envelopes, events
 * are enqueued in an EF Core transaction and published by transaction id, and events are published
 * inside an ambient TransactionScope and sent by id. The tests also cover the dispatch counters
 * and the physical message transport that rebuilds events from envelopes. Each test reads the
 * in-memory physical bus from TestHost to see exactly what went out.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Transactions;
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.EventBus.Messaging.Tests;

public class OutboxTests
{
    [Fact]
    public void Create_routes_by_the_routing_key_and_keeps_the_runtime_type()
    {
        using var provider = TestHost.Build();
        var resolver = provider.GetRequiredService<IEventRoutingKeyResolver>();
        // The event is typed as Event, so the assertions show that Create uses the runtime type:
        // the body still has Amount and TypeName is OrderPaid's full name.
        Event paid = new OrderPaid { Amount = 12.5m };

        var envelope = EventBusMessageFactory.Create(paid, resolver, "tx-1");

        Assert.Equal(MessageDestinations.ForEventBus(resolver.Resolve(typeof(OrderPaid))), envelope.Destination);
        Assert.Equal((paid.Id, MessageKind.EventBus, typeof(OrderPaid).FullName, "tx-1"),
            (envelope.MessageId, envelope.Kind, envelope.TypeName, envelope.TransactionId));
        Assert.Contains("\"Amount\":12.5", envelope.Body);
        Assert.Equal(paid.Id.ToString(), envelope.Headers["fake-event-id"]);
        Assert.Equal(typeof(OrderPaid).FullName, envelope.Headers["fake-event-type"]);
        // The kind header is the enum member's name, EventBus.
        Assert.Equal("EventBus", envelope.Headers["fake-message-kind"]);
    }

    [Fact]
    public void ShortTypeName_keeps_the_part_after_the_last_dot()
    {
        // Only the part after the last dot is kept; a name with no dot is returned whole, and null
        // gives an empty string.
        Assert.Equal("OrderPaid", EventBusMessageFactory.ShortTypeName("A.B.OrderPaid"));
        Assert.Equal("OrderPaid", EventBusMessageFactory.ShortTypeName("OrderPaid"));
        Assert.Equal(string.Empty, EventBusMessageFactory.ShortTypeName(null!));
    }

    [Fact]
    public async Task Events_enqueued_in_an_ef_transaction_are_published_together()
    {
        using var provider = TestHost.Build();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;
        var context = services.GetRequiredService<MessagingDbContext>();
        var store = services.GetRequiredService<IMessageOutboxStore>();
        var paid = new OrderPaid { Amount = 3 };
        var shipped = new OrderShipped { Carrier = "post" };

        // Enqueueing with no EF Core transaction open on the context throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.EnqueueIntegrationEventAsync(paid, context, services));
        await using (var transaction = await context.Database.BeginTransactionAsync())
        {
            await store.EnqueueIntegrationEventAsync(paid, context, services);
            await store.EnqueueIntegrationEventAsync(shipped, context, services);
            await transaction.CommitAsync();
            // Publishing runs after the commit and is keyed by this transaction's id, so both
            // events are sent together.
            await services.GetRequiredService<IOutboxEventPublisher>().PublishPendingAsync(transaction.TransactionId);
        }

        var published = TestHost.PhysicalBus(provider).Published;
        // Exactly two events go out, each rebuilt as its own type with its properties intact:
        // Amount 3 and Carrier "post".
        Assert.Equal(2, published.Count);
        Assert.Equal(3, Assert.IsType<OrderPaid>(published.Single(e => e.Id == paid.Id)).Amount);
        Assert.Equal("post", Assert.IsType<OrderShipped>(published.Single(e => e.Id == shipped.Id)).Carrier);
    }

    [Fact]
    public async Task Event_published_in_a_transaction_scope_is_sent_once_by_id_and_counted()
    {
        using var provider = TestHost.Build();
        var paid = new OrderPaid { Amount = 7 };
        using (var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
        {
            // The bus writes into the ambient transaction, and Complete() lets it commit when the
            // scope is disposed.
            await provider.GetRequiredService<IDistributedEventBus>().PublishAsync(paid);
            transaction.Complete();
        }

        using var scope = provider.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IOutboxEventPublisher>();
        Assert.Equal(new OutboxPublishOneResult(true, null), await publisher.PublishOneAsync(paid.Id));
        // The second call returns Success false because the row is already sent, so the bus still
        // holds exactly one event.
        Assert.False((await publisher.PublishOneAsync(paid.Id)).Success);

        Assert.Equal(7, Assert.IsType<OrderPaid>(Assert.Single(TestHost.PhysicalBus(provider).Published)).Amount);
        var snapshot = (EventBusMetricsSnapshot)provider.GetRequiredService<IMessagingDashboardMetricsProvider>().GetSnapshot();
        // Counters are keyed "source:shortType". A manual send of OrderPaid gives
        // "manual:OrderPaid", counted once despite the two calls.
        Assert.Equal(1, snapshot.OutboxDispatched["manual:OrderPaid"]);
    }

    [Fact]
    public async Task Ambient_enqueue_needs_a_scope_and_leaves_nothing_when_it_is_not_completed()
    {
        using var provider = TestHost.Build();
        var bus = provider.GetRequiredService<IDistributedEventBus>();
        var paid = new OrderPaid();

        // With no ambient TransactionScope, publishing throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bus.PublishAsync(paid));
        // The scope is never completed, so disposing it rolls the outbox row back.
        using (new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
        {
            await bus.PublishAsync(paid);
        }

        using var scope = provider.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IOutboxEventPublisher>();
        // A missing row throws, and the message contains "not found", rather than returning a
        // failed result.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => publisher.PublishOneAsync(paid.Id));
        Assert.Contains("not found", exception.Message);
    }

    [Fact]
    public async Task A_stored_event_of_an_unknown_type_gives_a_failed_result_and_count()
    {
        using var provider = TestHost.Build();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
        // The row is written straight to the outbox with a type name no loaded type has.
        var envelope = EventBusMessageFactory.CreateInboxEnvelope(Guid.NewGuid(), "Nowhere.VanishedEvent", "{}");
        context.OutboxMessages.Add(OutboxMessage.From(envelope));
        await context.SaveChangesAsync();

        var result = await scope.ServiceProvider.GetRequiredService<IOutboxEventPublisher>().PublishOneAsync(envelope.MessageId);

        // An unresolvable type gives a failed result that names the type rather than throwing. It
        // is counted under the short name: "Nowhere.VanishedEvent" becomes "manual:VanishedEvent".
        Assert.False(result.Success);
        Assert.Contains("Nowhere.VanishedEvent", result.Message);
        var snapshot = (EventBusMetricsSnapshot)provider.GetRequiredService<IMessagingDashboardMetricsProvider>().GetSnapshot();
        Assert.Equal(1, snapshot.OutboxDispatchFailed["manual:VanishedEvent"]);
    }

    [Fact]
    public async Task Transport_takes_event_bus_destinations_and_rebuilds_only_integration_events()
    {
        using var provider = TestHost.Build();
        var transport = provider.GetServices<IPhysicalMessageTransport>().Single();

        // Only destinations with the "eventbus:" prefix are taken; "queue:OrderPaid" is refused.
        Assert.True(transport.CanPublish(MessageDestinations.ForEventBus("OrderPaid")));
        Assert.False(transport.CanPublish("queue:OrderPaid"));
        // An envelope with no TypeName throws, and so does a body of "null", which deserializes to
        // no event.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.PublishAsync(new MessageEnvelope { Body = "{}" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            transport.PublishAsync(new MessageEnvelope { TypeName = typeof(OrderPaid).FullName, Body = "null" }));

        // No type is named "Elsewhere.OrderShipped", so the transport falls back to the simple
        // name and rebuilds the tests' OrderShipped.
        await transport.PublishAsync(new MessageEnvelope { TypeName = "Elsewhere.OrderShipped", Body = "{\"Carrier\":\"ship\"}" });
        Assert.Equal("ship", Assert.IsType<OrderShipped>(Assert.Single(TestHost.PhysicalBus(provider).Published)).Carrier);

        // A later-loaded assembly holds the exact full name; the tests' own OrderPaid only shares the simple name.
        var billingPaid = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Billing"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Billing").DefineType("Billing.OrderPaid", TypeAttributes.Public, typeof(IntegrationEvent)).CreateType();
        await transport.PublishAsync(new MessageEnvelope { TypeName = "Billing.OrderPaid", Body = "{}" });
        // Last() picks the newest event, since the queue already holds the OrderShipped. The type
        // check shows that the exact full-name match won over the simple-name match.
        Assert.IsType(billingPaid, TestHost.PhysicalBus(provider).Published.Last());
    }
}
