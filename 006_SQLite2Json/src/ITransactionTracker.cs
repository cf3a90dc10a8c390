using System.Threading.Tasks;

namespace SQLite2Json {

	public interface ITransactionTracker {
		Task Reset();
		Task AddChange(string url, string json, long lastId, bool isBeta, ISQLite2JsonDbTransaction transaction);
		Task<Change> NextChange();
		Task LastChangeProcessed();
		Task<string> GetJson();
		Task<int> Count();
	}
}
