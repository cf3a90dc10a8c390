using System.Data.Common;
using System.Threading;

namespace SQLite2Json
{
    /// <summary>
    /// Wraps a transaction on the shared connection; SQLite2JsonDb runs its commands on Transaction.Connection.
    /// The connection's gate is released once, when Commit, Rollback or Dispose has ended the transaction.
    /// </summary>
    public class SQLite2JsonDbTransaction : ISQLite2JsonDbTransaction
    {
        public DbTransaction Transaction { get; }

        private SemaphoreSlim gate;

        public SQLite2JsonDbTransaction(DbTransaction transaction, SemaphoreSlim gate)
        {
            Transaction = transaction;
            this.gate = gate;
        }

        public void Commit()
        {
            Transaction.Commit();
            End();
        }

        public void Rollback()
        {
            Transaction.Rollback();
            End();
        }

        public void Dispose()
        {
            try
            {
                Transaction.Dispose();
            }
            finally
            {
                End();
            }
        }

        private void End() => Interlocked.Exchange(ref gate, null)?.Release();
    }
}
