/*
 * Implements ITransactionTracker with no effect: it records no changes, NextChange yields null,
 * GetJson returns an empty string and Count returns zero. This lets callers such as
 * ExecuteJsonTransaction call AddChange without anything being persisted.
 */
using System.Threading.Tasks;

namespace SQLite2Json
{
    public class NullTransactionTracker : ITransactionTracker
    {
        public Task Reset()
        {
            return Task.CompletedTask;
        }

        public Task AddChange(string url, string json, long lastId, bool isBeta, ISQLite2JsonDbTransaction transaction)
        {
            return Task.CompletedTask;
        }

        public Task<Change> NextChange()
        {
            return Task.FromResult<Change>(null);
        }

        public Task LastChangeProcessed()
        {
            return Task.CompletedTask;
        }

        public Task<string> GetJson()
        {
            return Task.FromResult<string>("");
        }

        public Task<int> Count()
        {
            return Task.FromResult<int>(0);
        }
    }
}
