using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace SQLite2Json
{
	public interface ISQLite2JsonDb : IDisposable
	{
		long LastId {get;}
		ITransactionTracker TransactionTracker {get;set;}

		Task AddEncryptionKey(byte keyId, byte[] key);

		Task AttachDatabase(string path, string name);

		string GetTypeForTableAndColumn(string tableName, string columnName);

		// All of your transaction goes through your database due to vfs pointers remaining open
		// Allows attached databases to operation within the same transaction
		Task ExecuteNonQuery(string sql, params object[] parameters);
		Task ExecuteNonQuery(ISQLite2JsonDbTransaction transaction, string sql, params object[] parameters);

		Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(string tableName, string sql, params object[] parameters);

		Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(ISQLite2JsonDbConnection conn, string tableName, string sql, params object[] parameters);

		Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(SQLite2JsonObjectDefinition def);

		Task<long> GetId(ISQLite2JsonDbTransaction trans);

		Task<long> GetVersion(string name);

		Task<long> GetSchemaVersion(string name);

		Task Save(SQLite2JsonObject value);

		Task Save(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value);

		Task Update(SQLite2JsonObject value);

		Task Update(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value);

		ISQLite2JsonDbConnection GetConnection();
	}
}
