/*
 * Checks which implementations the modules register for the messaging contracts, and that the
 * distributed bus cannot be resolved unless a physical bus is registered.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.EventBus.Messaging.Tests;

public class ModuleTests
{
    [Fact]
    public void Module_registers_its_services_and_routes_the_distributed_bus_through_the_outbox()
    {
        using var provider = TestHost.Build();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;

        Assert.IsType<OutboxEventPublisher>(services.GetRequiredService<IOutboxEventPublisher>());
        Assert.IsType<EventBusMetricsDashboardAdapter>(services.GetRequiredService<IMessagingDashboardMetricsProvider>());
        Assert.IsType<InboxEventReprocessor>(services.GetRequiredService<IMessagingInboxLocalReprocessor>());
        // Assert.Single also proves that exactly one physical message transport is registered.
        Assert.IsType<EventBusPhysicalMessageTransport>(Assert.Single(services.GetServices<IPhysicalMessageTransport>()));
        Assert.IsType<OutboxDistributedEventBus>(services.GetRequiredService<IDistributedEventBus>());
    }

    [Fact]
    public void Distributed_bus_without_a_physical_bus_throws_the_module_message()
    {
        // TestHost builds this container without an IPhysicalDistributedEventBus.
        using var provider = TestHost.Build(physicalBus: false);

        // The failure surfaces when IDistributedEventBus is resolved, and its message names the
        // missing service.
        var exception = Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IDistributedEventBus>());
        Assert.Contains("IPhysicalDistributedEventBus", exception.Message);
    }
}
