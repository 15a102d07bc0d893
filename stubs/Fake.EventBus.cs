// Stand-in for the framework package Fake.EventBus: events, their handlers and the module that
// registers the event bus's shared services.
using Fake.EventBus.Distributed;
using Fake.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.EventBus;

/// <summary>An event, identified by its Id.</summary>
public abstract class Event
{
    public Guid Id { get; init; } = Guid.NewGuid();
}

/// <summary>Handles events of any type.</summary>
public interface IEventHandler
{
    Task HandleAsync(Event @event, CancellationToken cancellationToken = default);
}

/// <summary>Handles events of one type; it is also an <see cref="IEventHandler"/>.</summary>
public interface IEventHandler<in TEvent> : IEventHandler where TEvent : Event
{
    Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default);

    Task IEventHandler.HandleAsync(Event @event, CancellationToken cancellationToken) =>
        HandleAsync((TEvent)@event, cancellationToken);
}

/// <summary>Registers the event bus metrics and the default routing key resolver.</summary>
public class FakeEventBusModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddSingleton<EventBusMetrics>();
        context.Services.TryAddSingleton<IEventRoutingKeyResolver, EventRoutingKeyResolver>();
    }
}
