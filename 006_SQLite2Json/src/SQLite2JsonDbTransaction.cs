using System.Data.Common;

namespace SQLite2Json
{
    /// <summary>
    /// Wraps a transaction on the shared connection; SQLite2JsonDb runs its commands on Transaction.Connection.
    /// </summary>
    public class SQLite2JsonDbTransaction : ISQLite2JsonDbTransaction
    {
        public DbTransaction Transaction { get; }

        public SQLite2JsonDbTransaction(DbTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Commit() => Transaction.Commit();

        public void Rollback() => Transaction.Rollback();

        public void Dispose() => Transaction.Dispose();
    }
}
