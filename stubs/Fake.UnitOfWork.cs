// Stand-in for the framework package Fake.UnitOfWork: a unit of work is a TransactionScope when
// it is transactional, and nothing when it is not.
using System.Transactions;

namespace Fake.UnitOfWork;

/// <summary>How a unit of work is begun.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class UnitOfWorkAttribute : Attribute
{
    public bool IsTransactional { get; set; }
}

/// <summary>A begun unit of work; disposing it without completing it rolls a transactional one back.</summary>
public interface IUnitOfWork : IDisposable
{
    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork Begin(UnitOfWorkAttribute attribute);
}

/// <summary>Begins units of work on ambient transactions.</summary>
public class UnitOfWorkManager : IUnitOfWorkManager
{
    public IUnitOfWork Begin(UnitOfWorkAttribute attribute)
    {
        return new TransactionScopeUnitOfWork(
            attribute.IsTransactional ? new TransactionScope(TransactionScopeAsyncFlowOption.Enabled) : null);
    }

    private sealed class TransactionScopeUnitOfWork(TransactionScope? scope) : IUnitOfWork
    {
        public Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            scope?.Complete();
            return Task.CompletedTask;
        }

        public void Dispose() => scope?.Dispose();
    }
}
