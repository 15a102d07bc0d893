/*
 * Derives a Guid from the ambient System.Transactions transaction by MD5-hashing the UTF-8 bytes
 * of its local identifier, and throws when no TransactionScope is active.
 */
using System.Security.Cryptography;
using System.Text;
using System.Transactions;

namespace Fake.EventBus.Messaging;

internal static class AmbientTransactionId
{
    public static Guid Current
    {
        get
        {
            var transaction = Transaction.Current ?? throw new InvalidOperationException("No ambient transaction found. Ensure TransactionScope is active.");
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(transaction.TransactionInformation.LocalIdentifier)));
        }
    }
}
