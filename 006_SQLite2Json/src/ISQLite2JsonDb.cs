/*
 * Declares the database surface that callers use: schema lookups, attaching databases, raw SQL and
 * definition-driven queries that return SQLite2JsonObject rows, saving and updating objects,
 * version reads, ID allocation and encrypting a value for storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SQLite2Json {
    public partial interface ISQLite2JsonDb {

        long LastId { get; }

        ITransactionTracker TransactionTracker { get; set; }

        Task AddEncryptionKey(byte keyId, byte[] key);
        Task AttachDatabase(string path, string name);
        bool IsAttached(string name);
        string GetTypeForTableAndColumn(string tableName, string columnName);

        // All of your transaction goes through your database due to vfs pointers remaining open
        // Allows attached databases to operation within the same transaction
        Task ExecuteNonQuery(string sql, params object[] parameters);
        Task ExecuteNonQuery(ISQLite2JsonDbTransaction transaction, string sql, params object[] parameters);

        Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(ISQLite2JsonDbConnection conn, string tableName, string sql, params object[] parameters);
        Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(SQLite2JsonObjectDefinition def);

        /// <summary>
        /// Returns a new ID and advances the stored counter inside the given transaction.
        /// </summary>
        Task<long> GetId(ISQLite2JsonDbTransaction trans);
        Task<long> GetVersion(string name);
        Task<long> GetSchemaVersion(string name);

        Task Save(SQLite2JsonObject value);
        Task Save(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value);

        Task Update(SQLite2JsonObject value);
        Task Update(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value);
        Task UpdateDatabase(string path, Stream file);
        
        byte[] EncryptValue(string value);

        ISQLite2JsonDbConnection GetConnection();
    }
}
