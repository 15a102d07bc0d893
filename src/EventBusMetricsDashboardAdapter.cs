/*
 * Exposes event bus metrics to the messaging dashboard by passing GetSnapshot straight through to
 * the injected EventBusMetrics.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging.Admin;

namespace Fake.EventBus.Messaging;

/// <summary>将 EventBusMetrics 适配为控制台可选 provider（需 EventBus.Messaging 模块）。</summary>
public sealed class EventBusMetricsDashboardAdapter : IMessagingDashboardMetricsProvider
{
    private readonly EventBusMetrics _metrics;

    public EventBusMetricsDashboardAdapter(EventBusMetrics metrics)
    {
        _metrics = metrics;
    }

    public object GetSnapshot()
    {
        return _metrics.GetSnapshot();
    }
}
