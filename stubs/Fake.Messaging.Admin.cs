// Stand-in for the framework package Fake.Messaging.Admin: the contracts the admin dashboard calls.
namespace Fake.Messaging.Admin;

/// <summary>Gives the dashboard a metrics snapshot.</summary>
public interface IMessagingDashboardMetricsProvider
{
    object GetSnapshot();
}

/// <summary>Runs a stored inbox message again with local handlers.</summary>
public interface IMessagingInboxLocalReprocessor
{
    Task<MessageInboxReprocessResult> ReprocessAsync(Guid messageId, CancellationToken cancellationToken = default);
}

/// <summary>The outcome of a reprocess and the state the inbox entry was left in.</summary>
public record MessageInboxReprocessResult(bool Ok, MessageInboxState ResultState, string? Error = null);
