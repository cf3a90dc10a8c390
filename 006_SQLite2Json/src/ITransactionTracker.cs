/*
 * Declares asynchronous tracking of changes that are added within a transaction, fetched, marked
 * processed, counted, exported as JSON or reset.
 */
using System.Threading.Tasks;

namespace SQLite2Json {

	public interface ITransactionTracker {
		Task Reset();
		Task AddChange(string resource, string data, long localId, bool debug, ISQLite2JsonDbTransaction transaction);
		Task<Change> NextChange();
		Task LastChangeProcessed();
		Task<string> GetJson();
		Task<int> Count();
	}
}
