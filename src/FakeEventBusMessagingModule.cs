/*
 * Bridges the event bus and the messaging center. Replace overrides the outbox publisher and the
 * distributed event bus with outbox-backed versions. TryAdd calls add the dashboard metrics
 * adapter, the inbox reprocessor and the event bus transport without displacing existing
 * registrations.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Fake.Modularity;
using Fake.UnitOfWork;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Fake.EventBus.Messaging;

/// <summary>
/// 事件总线与消息中心的桥接：注册 Outbox 发布器、Inbox 本地重处理与事件总线物理传输。
/// </summary>
[DependsOn(typeof(FakeEventBusModule), typeof(FakeMessagingEntityFrameworkCoreModule))]
public class FakeEventBusMessagingModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // 用 Outbox 发布器替换默认实现
        context.Services.Replace(ServiceDescriptor.Transient<IOutboxEventPublisher, OutboxEventPublisher>());

        context.Services.TryAddSingleton<IMessagingDashboardMetricsProvider, EventBusMetricsDashboardAdapter>();
        context.Services.TryAddTransient<IMessagingInboxLocalReprocessor, InboxEventReprocessor>();

        // EventBus 作为 EventBus.Integration 的设施之一而非传输
        context.Services.TryAddEnumerable(
            ServiceDescriptor.Transient<IPhysicalMessageTransport, EventBusPhysicalMessageTransport>());

        // The factory runs on first resolution of IDistributedEventBus. A missing physical bus
        // therefore fails at that point, with a message pointing to the RabbitMQ module, rather
        // than at startup.
        context.Services.Replace(ServiceDescriptor.Singleton<IDistributedEventBus>(static sp =>
        {
            var physical = sp.GetService<IPhysicalDistributedEventBus>();
            if (physical is null)
            {
                throw new InvalidOperationException(
                    "Outbox 需要 IPhysicalDistributedEventBus。请依赖 FakeEventBusRabbitMqModule，或自行注册物理总线。");
            }

            return ActivatorUtilities.CreateInstance<OutboxDistributedEventBus>(sp);
        }));
    }
}
