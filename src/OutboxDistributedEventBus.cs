using Fake.EventBus.Distributed;
using Fake.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.EventBus.Messaging;

/// <summary>
/// Publishes integration events through the outbox: each event is written inside the caller's
/// ambient TransactionScope and sent later by the outbox publisher. It is a singleton, so each
/// publish takes the outbox store from a scope of its own.
/// </summary>
public class OutboxDistributedEventBus : IDistributedEventBus
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventRoutingKeyResolver _routingKeyResolver;

    public OutboxDistributedEventBus(IServiceScopeFactory scopeFactory, IEventRoutingKeyResolver routingKeyResolver)
    {
        _scopeFactory = scopeFactory;
        _routingKeyResolver = routingKeyResolver;
    }

    public async Task PublishAsync(IntegrationEvent @event, CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
        await store.EnqueueIntegrationEventAsync(@event, _routingKeyResolver, cancellationToken);
    }
}
