/*
 * Implements that database surface over one SQLite2JsonDbConnection. At construction, and on every
 * attach or database update, it reads each table's columns and primary-key flags into two shared
 * maps. Save, Update and GetTypeForTableAndColumn depend on those maps, so a table must be cached
 * before it can be written. Queries run either from raw SQL, with each row becoming a flat object,
 * or from a tree of definitions that recursively runs child SQL with parameters taken from the
 * parent row or object. Values leave through ReadAndStoreValue, which decrypts blobs by their
 * first byte, and enter through CreateColumnValuePairs, which encrypts them, while IDs come from
 * an in-memory counter kept in step with the IdInfo table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using Utilities;

namespace SQLite2Json
{
    public class SQLite2JsonDb : ISQLite2JsonDb, IDisposable
    {

        /// <summary>
        /// Owns the underlying connection, the encryption key table and the main database path; it
        /// is set once in the constructor and nulled by Dispose.
        /// </summary>
        private SQLite2JsonDbConnection connection;
        private ITransactionTracker transactionTracker;
        private ILogger Log = Logging.CreateLogger<SQLite2JsonDb>();
        

        public long LastId { get => lastId; }
        public ITransactionTracker TransactionTracker { get => transactionTracker; set => transactionTracker = value; }

        private bool disposedValue;

        /// <summary>
        /// Keyed by bare table name with no database prefix, so when two databases hold tables of
        /// the same name, the first one cached supplies the columns. Each tuple is a column name
        /// and its lower-cased declared type.
        /// </summary>
        internal ConcurrentDictionary<string, ConcurrentBag<Tuple<string, string>>> tableToColumnsMap = new ConcurrentDictionary<string, ConcurrentBag<Tuple<string, string>>>();
        /// <summary>
        /// Parallel to tableToColumnsMap: each column name with a flag that is set only when
        /// table_info reports pk equal to 1.
        /// </summary>
        internal ConcurrentDictionary<string, ConcurrentBag<Tuple<string, bool>>> tableToPksMap = new ConcurrentDictionary<string, ConcurrentBag<Tuple<string, bool>>>();
        /// <summary>
        /// Every database name whose schema has been cached, so UpdateDatabase can read them all
        /// again.
        /// </summary>
        private HashSet<string> dbNames = new HashSet<string>();

        /// <summary>
        /// Stays -1 until ReadNextId loads it; if IdInfo has to be created, that -1 is written as
        /// the stored value.
        /// </summary>
        private long lastId = -1;

        public SQLite2JsonDb(ISQLite2JsonDbConnectionFactory connectionFactory, string path)
        {

            connection = new SQLite2JsonDbConnection(connectionFactory);
            connection.MainDbPath = path;

            // The main schema must be cached before ReadNextId runs, because it decides whether
            // IdInfo exists by looking the table up in tableToColumnsMap.
            ReadAndCacheSchema("main");
            dbNames.Add("main");
            // Blocks until the counter is loaded, so the instance is ready for GetId when the
            // constructor returns.
            Task.WaitAll(ReadNextId());

            // Default tracker until a caller assigns one through TransactionTracker.
            transactionTracker = new NullTransactionTracker();

        }

        public Task AddEncryptionKey(byte keyId, byte[] key) {

            // Replaces any key already held under the same id. ReadAndStoreValue decrypts blobs
            // whose first byte equals keyId with this key.
            connection.EncryptionKeys[keyId] = key;
            return Task.CompletedTask;

        }

        public Task AttachDatabase(string path, string name)
        {

            // The database must be attached first, because its schema is read through
            // name.sqlite_master.
            connection.AttachDatabase(name, path);
            dbNames.Add(name);
            ReadAndCacheSchema(name);

            return Task.CompletedTask;

        }

        public bool IsAttached(string name) => connection.IsAttached(name);

        public string GetTypeForTableAndColumn(string tableName, string columnName)
        {

            ConcurrentBag<Tuple<string, string>> tableColumns = null;
            // The table lookup uses the exact key, while column matching below ignores case. The
            // method returns null when the table exists but has no such column.
            if (!tableToColumnsMap.TryGetValue(tableName, out tableColumns))
            {

                throw new ArgumentException($"Table {tableName} not in database");

            }

            return tableColumns

                .Where(x => x.Item1.ToLower() == columnName.ToLower())
                .Select(x => x.Item2.ToLower())
                .FirstOrDefault();

        }

        public async Task UpdateDatabase(string path, Stream file) {

            // Once the connection has applied the stream, the cached layout of every known
            // database and the ID counter are refreshed.
            await connection.UpdateDatabase(path, file, 0);

            // The layout is read again from scratch, in the order the databases were opened, so
            // new columns are seen and a table name keeps resolving to the first database holding it.
            tableToColumnsMap.Clear();
            tableToPksMap.Clear();
            foreach (var dbName in dbNames) {
                try {
                    // A database that fails to reread is skipped silently.
                    ReadAndCacheSchema(dbName);
                } catch { }
            }
            
            // Passing true keeps a higher in-memory ID over a lower stored one with the same top
            // bits, so IDs handed out before the update are not issued again.
            await ReadNextId(true);

        }

        public async Task ExecuteNonQuery(string sql, params object[] parameters)
        {

            await ExecuteNonQuery(connection.Connection, null, sql, parameters);

        }

        public async Task ExecuteNonQuery(ISQLite2JsonDbTransaction transaction, string sql, params object[] parameters)
        {

            // The transaction must be a SQLite2JsonDbTransaction; the command runs on the
            // connection that owns it.
            var castTrans = transaction as SQLite2JsonDbTransaction;
            var dbTrans = castTrans.Transaction;
            var dbConn = dbTrans.Connection;
            await ExecuteNonQuery(dbConn, dbTrans, sql, parameters);

        }

        /// <summary>
        /// Shared by both public overloads. A null transaction runs the command on the given
        /// connection outside any transaction.
        /// </summary>
        private async Task ExecuteNonQuery(DbConnection connection, DbTransaction transaction, string sql, params object[] parameters)
        {
            
            try {

                using (var command = connection.CreateCommand())
                {

                    if (transaction != null)
                    {

                        command.Transaction = transaction;

                    }

                    command.CommandText = sql;
                    // Parameters are read two at a time: for "@lastId", 5 the loop runs once with
                    // i = 0 and binds @lastId to 5. An odd count throws at parameters[i + 1].
                    for (int i = 0; i < parameters.Length; i += 2)
                    {

                        var param = command.CreateParameter();
                        param.ParameterName = (string)parameters[i];
                        param.Value = parameters[i + 1];
                        command.Parameters.Add(param);

                    }

                    await command.ExecuteNonQueryAsync();

                }
            }
            catch (Exception) {

                // Runs of whitespace collapse to single spaces so that multi-line SQL logs on one
                // line; the original exception is then rethrown.
                var strSql = Regex.Replace(sql, @"\s+", " ");
                Log.Error($"Error executing: {strSql}", true);
                throw;

            }

        }

        /// <summary>
        /// tableName is only the label given to each returned row object and is not part of the
        /// SQL.
        /// </summary>
        public async Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(string tableName, string sql, params object[] parameters)
        {
            return await ExecuteQuery(connection, tableName, sql, parameters);
        }

        public async Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(ISQLite2JsonDbConnection conn, string tableName, string sql, params object[] parameters)
        {
            // conn must be a SQLite2JsonDbConnection, whose underlying DbConnection runs the
            // query.
            var castConn = conn as SQLite2JsonDbConnection;
            return await ExecuteQuery(castConn.Connection, tableName, sql, parameters);
        }

        /// <summary>
        /// Each row becomes one flat SQLite2JsonObject that holds every non-null column under its
        /// result column name. Elapsed time is traced only when the query succeeds.
        /// </summary>
        private async Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(DbConnection connection, string tableName, string sql, params object[] parameters)
        {
            
            try {

                using (var command = connection.CreateCommand())
                {

                    command.CommandText = sql;
                    for (int i = 0; i < parameters.Length; i += 2)
                    {

                        var param = command.CreateParameter();
                        param.ParameterName = (string)parameters[i];
                        param.Value = parameters[i + 1];
                        command.Parameters.Add(param);

                    }

                    var result = new List<SQLite2JsonObject>();
                    var sw = Stopwatch.StartNew();

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        
                        result = new List<SQLite2JsonObject>();

                        while (await reader.ReadAsync())
                        {

                            var parent = new SQLite2JsonObject(tableName);
                            MapSqlToResult(parent, reader);
                            result.Add(parent);
                        }

                    }

                    sw.Stop();

                    var strSql = Regex.Replace(sql, @"\s+", " ");
                    Log.Trace($"{strSql} : {sw.ElapsedMilliseconds.ToString()}ms", true);
                    
                    
                    return result;
                }
            }
            catch (Exception) {

                var strSql = Regex.Replace(sql, @"\s+", " ");
                Log.Error($"Error executing: {strSql}", true);
                throw;

            }

        }

        /// <summary>
        /// An array definition returns every row of its SQL; any other definition yields exactly
        /// one object, wrapped in a single-item list.
        /// </summary>
        public async Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(SQLite2JsonObjectDefinition def)
        {

            if (def is SQLite2JsonArrayDefinition)
            {

                return await ExecuteQueryForArray(connection.Connection, (def as SQLite2JsonArrayDefinition), null);

            }

            var result = await ExecuteQueryForObject(connection.Connection, def, null);
            return new List<SQLite2JsonObject> { result };

        }

        /// <summary>
        /// Builds one object from only the first row of def.Sql, then fills its properties and
        /// recursively builds child arrays and objects with that row as their parent reader.
        /// Without SQL it reads directly mapped properties from the parent row; with neither SQL
        /// nor a parent row it builds only children. If the SQL returns no rows, the object keeps
        /// only its table and class.
        /// </summary>
        private async Task<SQLite2JsonObject> ExecuteQueryForObject(DbConnection connection, SQLite2JsonObjectDefinition def, DbDataReader parentReader, SQLite2JsonObject parentObject = null)
        {


            var result = new SQLite2JsonObject(def.Table);
            if (def.ObjectClass != null)
            {

                result.ObjectClass = def.ObjectClass;

            }
            var properties = def.Where(p => p is SQLite2JsonPropertyDefinition).Select(p => p as SQLite2JsonPropertyDefinition);
            var arrays = def.Where(p => p is SQLite2JsonArrayDefinition).Select(p => p as SQLite2JsonArrayDefinition);
            // Array definitions also pass the object-definition test, so they are filtered out
            // here and are not built twice.
            var objects = def.Where(p => p is SQLite2JsonObjectDefinition).Where(p => !arrays.Contains(p)).Select(p => p as SQLite2JsonObjectDefinition);


            if (def.Sql != null && def.Sql.Length > 0)
            {
                // ParentObjectParameters maps a parent property to a parameter name: for the entry
                // (id, @parentId), the parent's id value is bound as @parentId.
                Dictionary<string, object> parentParams = new Dictionary<string, object>();
                if (parentObject != null) {

                    foreach (var param in def.ParentObjectParameters) {

                        parentParams[param.Value] = parentObject[param.Key];

                    }

                }

                using (var command = connection.CreateCommand())
                {

                    command.CommandText = def.Sql;
                    // Fixed parameters from the definition are bound before the ones taken from
                    // the parent.
                    foreach (var param in def.SqlParameters)
                    {

                        var p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }
                    foreach (var param in parentParams) {

                        var p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }
                    Stopwatch sw = Stopwatch.StartNew();
                    int nRecs = 0;
                    try {
                        using (var reader = await command.ExecuteReaderAsync())
                        {

                            if (await reader.ReadAsync())
                            {

                                nRecs++;
                                // MapToValue also maps every column of the row, then sets
                                // SerializeToValue on the object.
                                if (def.MapAllSqlToObject || def.MapToValue)
                                {

                                    MapSqlToResult(result, reader);

                                }
                                if (def.MapToValue)
                                {

                                    result.SerializeToValue = true;

                                }

                                foreach (var prop in properties)
                                {

                                    // Directly mapped properties still read from parentReader, so
                                    // a child query can copy columns of the parent row alongside
                                    // its own.
                                    ProcessPropertyDefinition(prop, parentReader, reader, result);

                                }

                                foreach (var array in arrays)
                                {

                                    // Children are built while this reader is still open, so each
                                    // nested query runs on the same connection in the middle of
                                    // this read.
                                    await ProcessArrayDefinition(connection, array, def.GetChildName(array), reader, result);

                                }

                                foreach (var obj in objects)
                                {

                                    await ProcessObjectDefinition(connection, obj, def.GetChildName(obj), reader, result);

                                }

                            }

                        }
                    }
		            catch (Exception) {

                        var sql = Regex.Replace(def.Sql, @"\s+", " ");
                        Log.Error($"Error executing: {sql}", true);
                        throw;

                    }
                    // The timing covers this query and every nested child query run inside it.
                    sw.Stop();                    
                    var strSql = Regex.Replace(def.Sql, @"\s+", " ");
                    Log.Trace($"{strSql} : {sw.ElapsedMilliseconds.ToString()}ms", true);
                    
                }

            }
            else if (parentReader != null)
            {

                // With no SQL but a parent row, only DirectMapping properties load; the other
                // properties need a reader of their own, which is null here.
                foreach (var prop in properties)
                {

                    ProcessPropertyDefinition(prop, parentReader, null, result);

                }

                foreach (var array in arrays)
                {

                    await ProcessArrayDefinition(connection, array, def.GetChildName(array), parentReader, result);

                }

                foreach (var obj in objects)
                {

                    await ProcessObjectDefinition(connection, obj, def.GetChildName(obj), parentReader, result);

                }

            }
            else
            {

                // With neither SQL nor a parent row, no property can be read, so only the children
                // run, each without a parent reader.
                foreach (var array in arrays)
                {

                    await ProcessArrayDefinition(connection, array, def.GetChildName(array), null, result);

                }

                foreach (var obj in objects)
                {

                    await ProcessObjectDefinition(connection, obj, def.GetChildName(obj), null, result);

                }

            }

            

            return result;

        }

        /// <summary>
        /// Works like ExecuteQueryForObject but creates one object per row, each with its own
        /// subtree. Without SQL it returns an empty list, and the definition's children are not
        /// built.
        /// </summary>
        private async Task<IEnumerable<SQLite2JsonObject>> ExecuteQueryForArray(DbConnection connection, SQLite2JsonArrayDefinition def, DbDataReader parentReader, SQLite2JsonObject parentObject = null)
        {

            var result = new List<SQLite2JsonObject>();

            var properties = def.Where(p => p is SQLite2JsonPropertyDefinition).Select(p => p as SQLite2JsonPropertyDefinition);
            var arrays = def.Where(p => p is SQLite2JsonArrayDefinition).Select(p => p as SQLite2JsonArrayDefinition);
            var objects = def.Where(p => p is SQLite2JsonObjectDefinition).Where(p => !arrays.Contains(p)).Select(p => p as SQLite2JsonObjectDefinition);


            if (def.Sql != null && def.Sql.Length > 0)
            {

                Dictionary<string, object> parentParams = new Dictionary<string, object>();
                if (parentObject != null) {

                    foreach (var param in def.ParentObjectParameters) {

                        parentParams[param.Value] = parentObject[param.Key];

                    }

                }

                using (var command = connection.CreateCommand())
                {

                    command.CommandText = def.Sql;
                    foreach (var param in def.SqlParameters)
                    {

                        var p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }

                    foreach (var param in parentParams) {

                        var p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }

                    Stopwatch sw = Stopwatch.StartNew();
                    int nRecs = 0;
                    try {
                        using (var reader = await command.ExecuteReaderAsync())
                        {

                            while (await reader.ReadAsync())
                            {

                                nRecs++;
                                var robj = new SQLite2JsonObject(def.Table);
                                if (def.ObjectClass != null)
                                {

                                    robj.ObjectClass = def.ObjectClass;

                                }

                                if (def.MapAllSqlToObject || def.MapToValue)
                                {

                                    MapSqlToResult(robj, reader);

                                }
                                if (def.MapToValue)
                                {

                                    robj.SerializeToValue = true;

                                }

                                foreach (var prop in properties)
                                {

                                    ProcessPropertyDefinition(prop, parentReader, reader, robj);

                                }

                                foreach (var array in arrays)
                                {

                                    await ProcessArrayDefinition(connection, array, def.GetChildName(array), reader, robj);

                                }

                                foreach (var obj in objects)
                                {

                                    await ProcessObjectDefinition(connection, obj, def.GetChildName(obj), reader, robj);

                                }

                                // Each row object is added only after its whole subtree has been
                                // built.
                                result.Add(robj);

                            }

                        }
                    }
		            catch(Exception) {

                        var sql = Regex.Replace(def.Sql, @"\s+", " ");
                        Log.Error($"Error executing: {sql}", true);
                        throw;

                    }
                    sw.Stop();
                    var strSql = Regex.Replace(def.Sql, @"\s+", " ");
                    Log.Trace($"{strSql} : {sw.ElapsedMilliseconds.ToString()}ms", true);

                }

            }
            

            return result;

        }

        private async Task ProcessArrayDefinition(DbConnection connection, SQLite2JsonArrayDefinition array, string name, DbDataReader reader, SQLite2JsonObject parent)
        {

            // The result is stored under the name that the parent definition gives the child. The
            // parent object is passed along so the child's ParentObjectParameters can read its
            // properties.
            parent[name] = await ExecuteQueryForArray(connection, array, reader, parent);

        }

        private async Task ProcessObjectDefinition(DbConnection connection, SQLite2JsonObjectDefinition obj, string name, DbDataReader reader, SQLite2JsonObject parent)
        {

            parent[name] = await ExecuteQueryForObject(connection, obj, reader, parent);

        }

        /// <summary>
        /// DirectMapping chooses the source: true reads column prop.Index from the parent row, and
        /// false reads it from the current row. When the chosen reader is null, nothing is stored.
        /// </summary>
        private void ProcessPropertyDefinition(SQLite2JsonPropertyDefinition prop, DbDataReader parentReader, DbDataReader reader, SQLite2JsonObject result)
        {

            var col = prop.Index;

            if (parentReader != null && prop.DirectMapping)
            {

                ReadAndStoreValue(result, parentReader, col);

            }
            else if (reader != null && !prop.DirectMapping)
            {

                ReadAndStoreValue(result, reader, col);

            }


        }

        /// <summary>
        /// Increments the in-memory counter atomically and bumps the IdInfo row in the caller's
        /// transaction. With IdInfo at 100 after loading, lastId is 101, so the first call returns
        /// 102 and stores 101.
        /// </summary>
        public async Task<long> GetId(ISQLite2JsonDbTransaction trans)
        {

            long returnId = Interlocked.Increment(ref lastId);
            await ExecuteNonQuery(trans, "UPDATE IdInfo SET lastId = lastId + 1");
            return returnId;

        }

        public async Task<long> GetVersion(string name)
        {

            SQLite2JsonObject result = null;

            try
            {

                // The name is wrapped in double quotes with inner quotes doubled, so a"b becomes
                // "a""b". A failure is logged rather than thrown and, like an empty result, gives
                // -1.
                result = (await ExecuteQuery("system", "pragma \"" + name.Replace("\"", "\"\"") + "\".user_version")).FirstOrDefault();

            }
            catch (Exception ex)
            {

                Log.Error("Unable to get version for " + name, ex, true);

            }

            if (result == null)
            {

                return -1;

            }

            // This is an unboxing cast, so user_version must come back as a long.
            return (long)result["user_version"];

        }

        public async Task<long> GetSchemaVersion(string name)
        {

            SQLite2JsonObject result = null;

            try
            {

                // Reads schemaVersion from the named database's info table, quoting the name as
                // GetVersion does. Errors and an empty table both give -1, and the value must
                // unbox as a long.
                result = (await ExecuteQuery("info", "SELECT schemaVersion from \"" + name.Replace("\"", "\"\"") + "\".info")).FirstOrDefault();

            }
            catch (Exception ex)
            {

                Log.Error("Unable to get schema version for " + name, ex, true);

            }

            if (result == null)
            {

                return -1;

            }

            return (long)result["schemaVersion"];

        }

        public async Task Save(SQLite2JsonObject value)
        {

            await Save(this.connection.Connection, null, value);

        }

        public async Task Save(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value)
        {

            var castTrans = transaction as SQLite2JsonDbTransaction;
            var dbTrans = castTrans.Transaction;
            var dbConn = dbTrans.Connection;
            await Save(dbConn, dbTrans, value);

        }

        private async Task Save(DbConnection connection, DbTransaction transaction, SQLite2JsonObject value)
        {

            ConcurrentBag<Tuple<string, string>> cols = null;
            if (!tableToColumnsMap.TryGetValue(value.TableName, out cols))
            {

                throw new ArgumentException("Object's table not in database");

            }

            var colsToValues = CreateColumnValuePairs(value, cols);
            var sql = $"INSERT OR REPLACE INTO {value.TableName}( {string.Join(", ", colsToValues.Keys)}) VALUES ( @{string.Join(", @", colsToValues.Keys)} )";
            Log.Trace("Save SQL: " + sql, true);
            
            try {
                
                using (var command = connection.CreateCommand())
                {
                    if (transaction != null)
                    {

                        command.Transaction = transaction;

                    }

                    command.CommandText = sql;
                    foreach (var param in colsToValues)
                    {

                        var p = command.CreateParameter();
                        // The @ prefix matches the placeholders built into the SQL above.
                        p.ParameterName = "@" + param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }

                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception) {

                var strSql = Regex.Replace(sql, @"\s+", " ");
                Log.Error($"Error executing: {strSql}", true);
                throw;

            }
            
        }

        public async Task Update(SQLite2JsonObject value)
        {

            await Update(this.connection.Connection, null, value);

        }

        public async Task Update(ISQLite2JsonDbTransaction transaction, SQLite2JsonObject value)
        {

            var castTrans = transaction as SQLite2JsonDbTransaction;
            var dbTrans = castTrans.Transaction;
            var dbConn = dbTrans.Connection;
            await Update(dbConn, dbTrans, value);

        }

        private async Task Update(DbConnection connection, DbTransaction transaction, SQLite2JsonObject value)
        {

            ConcurrentBag<Tuple<string, string>> cols = null;
            if (!tableToColumnsMap.TryGetValue(value.TableName, out cols))
            {

                throw new ArgumentException("Object's table not in database");

            }

            ConcurrentBag<Tuple<string, bool>> pks = null;
            if (!tableToPksMap.TryGetValue(value.TableName, out pks))
            {

                throw new ArgumentException("Object's table not in database");

            }

            // Only columns flagged in tableToPksMap join the WHERE clause, and they are combined
            // with AND.
            var pkFields = pks.Where(x => x.Item2).Select(x => x.Item1 + " = @" + x.Item1).ToArray();

            var colsToValues = CreateColumnValuePairs(value, cols);

            StringBuilder builder = new StringBuilder();
            builder.Append("UPDATE ");
            builder.Append(value.TableName);
            builder.Append(" SET ");
            builder.Append(string.Join(", ", colsToValues.Keys.Select(c => c + " = @" + c)));
            builder.Append(" WHERE ");
            builder.Append(string.Join(" AND ", pkFields));
            var sql = builder.ToString();

            Log.Trace($"Update SQL: {sql}", true);
            
            try {
                
                using (var command = connection.CreateCommand())
                {
                    if (transaction != null)
                    {

                        command.Transaction = transaction;

                    }

                    command.CommandText = sql;
                    foreach (var param in colsToValues)
                    {

                        var p = command.CreateParameter();
                        p.ParameterName = "@" + param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);

                    }

                    await command.ExecuteNonQueryAsync();

                }
            }
            catch (Exception) {

                var strSql = Regex.Replace(sql, @"\s+", " ");
                Log.Error($"Error executing: {strSql}", true);
                throw;

            }
            
        }

        /// <summary>
        /// Maps each cached column to the object's property named ToCamelCase(column) and converts
        /// the value for storage. A column is kept only when the object has a property under the
        /// camel-cased or the raw column name, so an object with none of them yields an empty
        /// dictionary. ConcurrentBag has no fixed enumeration order, so the column order in the SQL
        /// can vary between calls.
        /// </summary>
        private Dictionary<string, object> CreateColumnValuePairs(SQLite2JsonObject value, ConcurrentBag<Tuple<string, string>> columns)
        {

            var colsToValues = new Dictionary<string, object>();
            foreach (var col in columns)
            {

                string propName = SQLite2JsonObject.ToCamelCase(col.Item1);

                var colType = col.Item2;
                var propValue = value[propName];

                // Blob columns are encrypted from the property's string value. A value that is not
                // a string becomes null through the as cast, and so does a missing property.
                if (colType == "blob")
                {

                    propValue = EncryptValue(value[propName] as string);

                }

                // Only DateTime values in columns declared exactly as timestamp are formatted,
                // with millisecond precision and no zone designator.
                if (colType == "timestamp" && propValue is DateTime)
                {

                    //Some versions of .Net seemed to add "Z" at the end, resulting in invalid dates, so this should take care of that
                    propValue = ((DateTime)propValue).ToString("yyyy-MM-ddTHH:mm:ss.fff");

                }

                if (value.Properties.Contains(propName) || value.Properties.Contains(col.Item1))
                {

                    colsToValues.Add(col.Item1, propValue);

                }
                

            }

            return colsToValues;

        }

        /// <summary>
        /// Produces the stored blob layout: one key-id byte followed by the ciphertext, so the
        /// result is always one byte longer than EncryptionUtil's output. It encrypts with the key
        /// registered under id 170, which must first be added through AddEncryptionKey. A null
        /// input gives null.
        /// </summary>
        public byte[] EncryptValue(string value) {

            if (value == null) {

                return null;

            }

            var encrypted = EncryptionUtil.Encrypt(value, connection.EncryptionKeys[170]);
            var blob = new byte[encrypted.Length + sizeof(byte)];
            blob[0] = 170; //Local key
            Array.Copy(encrypted, 0, blob, sizeof(byte), encrypted.Length);

            return blob;

        }

        public ISQLite2JsonDbConnection GetConnection() {

            return connection;

        }

        /// <summary>
        /// Collects the table names and closes that reader before querying each table's columns.
        /// The database name goes into the SQL unquoted, while single quotes in the table name are
        /// doubled for the string literal.
        /// </summary>
        private void ReadAndCacheSchema(string dbName)
        {
            var tables = new List<string>();
            using (var command = connection.Connection.CreateCommand())
            {

                command.CommandText = "select name from " + dbName + ".sqlite_master where type='table'";

                using (var reader = command.ExecuteReader())
                {

                    while (reader.Read())
                    {

                        var tableName = reader.GetString(0);
                        tables.Add(tableName);

                    }

                }

            }

            foreach (var table in tables)
            {

                var columns = new ConcurrentBag<Tuple<string, string>>();
                var pks = new ConcurrentBag<Tuple<string, bool>>();

                using (var command = connection.Connection.CreateCommand())
                {

                    command.CommandText = "pragma " + dbName + ".table_info('" + table.Replace("'", "''") + "')";

                    using (var reader = command.ExecuteReader())
                    {

                        while (reader.Read())
                        {

                            var name = (string)reader["name"];
                            var type = (string)reader["type"];
                            // table_info numbers the columns of a composite key from 1, so every
                            // column with a pk above 0 is flagged.
                            var isPk = ((long)reader["pk"]) > 0;
                            // Declared types are lower-cased so that CreateColumnValuePairs can
                            // compare them against blob and timestamp.
                            columns.Add(new Tuple<string, string>(name, type.ToLower()));
                            pks.Add(new Tuple<string, bool>(name, isPk));

                        }

                    }

                }

                // TryAdd leaves an existing entry untouched, so a table name already cached from
                // another database keeps that database's layout.
                tableToColumnsMap.TryAdd(table, columns);
                tableToPksMap.TryAdd(table, pks);

            }

        }

        /// <summary>
        /// Loads the ID counter from IdInfo. If the cache shows no IdInfo, it creates the table
        /// seeded with the current in-memory value and keeps that value. Otherwise memory becomes
        /// the stored value plus one. The exception is when ensureGTEMemory is set and memory is
        /// higher with the same value after shifting right by 44; then the stored value is raised
        /// to memory instead.
        /// </summary>
        private async Task ReadNextId(bool ensureGTEMemory = false)
        {

            if (!tableToColumnsMap.Keys.Contains("IdInfo"))
            {

                Log.Error("Main database does not have IdInfo table", true);
                await ExecuteNonQuery("CREATE TABLE IdInfo (lastId INTEGER NOT NULL)");
                await ExecuteNonQuery("INSERT INTO IdInfo (lastId) VALUES (@lastId)", "@lastId", lastId);
                return;

            } //If the main DB has no IdInfo, we need to create it so the next queries work

            // IdInfo must hold a row, because FirstOrDefault returns null on an empty table and
            // the indexer would then fail.
            var dbLastId = (long)
                (await ExecuteQuery("IdInfo", "SELECT lastId FROM IdInfo"))
                .FirstOrDefault()["lastId"];

            // Shifting right by 44 keeps only the top bits: (5 << 44) + 7 gives 5, so values that
            // differ only in their low 44 bits compare equal.
            var dbIdSeed = dbLastId >> 44;
            var memIdSeed = lastId >> 44;

            Log.Info($"DB last id: {dbLastId.ToString()}, Memory last id: {lastId.ToString()}", true);
            Log.Info($"Db seed: {dbIdSeed.ToString()}, Memory seed: {memIdSeed.ToString()}", true);

            //If the ID in memory is bigger than one in the DB, and they are not seeded differently, we want the higher one
            if (ensureGTEMemory && lastId > dbLastId && dbIdSeed == memIdSeed) {

                Log.Info("Updating DB last id to memory last id.", true);
                try {

                    await ExecuteNonQuery("UPDATE IdInfo SET lastId = @lastId", "@lastId", lastId);

                }
                catch (Exception) {

                    // A failed write is logged, and memory keeps its higher value.
                    Log.Error("Unable to increase last id to match memory", true);

                }

                return;

            }

            Log.Info("Using DB last id", true);
            // A stored value of 100 makes the in-memory counter 101.
            lastId = dbLastId + 1;

        }

        /// <summary>
        /// Copies every column of the current row into the object by column name; null columns
        /// leave their property unset.
        /// </summary>
        private void MapSqlToResult(SQLite2JsonObject parent, DbDataReader reader)
        {

            var fieldCount = reader.FieldCount;
            for (int i = 0; i < fieldCount; i++)
            {

                ReadAndStoreValue(parent, reader, i);

            }

        }

        /// <summary>
        /// Null columns store nothing. Byte arrays are treated as blobs whose first byte selects
        /// the handling and whose remaining bytes are the payload, so a blob must hold at least one
        /// byte. An unknown prefix stores null and is logged. DateTime values are relabelled as
        /// UTC, and everything else is stored as read.
        /// </summary>
        private void ReadAndStoreValue(SQLite2JsonObject obj, DbDataReader reader, int col)
        {

            if (!reader.IsDBNull(col))
            {

                var propName = reader.GetName(col);
                var propDataType = reader.GetDataTypeName(col);
                var propValue = reader.GetValue(col);
                

                //If driver told us this was null, but it is bytes, use the generic blob type so we pass it through encryption
                if (propValue is byte[]) {

                    propDataType = "blob";

                }

                // The declared type alone can also select this path, so the value must then be a
                // byte array for the cast below.
                if (propDataType.ToLower() == "blob" || propDataType.ToLower() == "byte[]")
                {

                    var val = (byte[])propValue;
                    var prefix = new byte[1];
                    var payload = new byte[val.Length - sizeof(byte)];

                    Array.Copy(val, prefix, 1);
                    Array.Copy(val, 1, payload, 0, payload.Length);

                    //If this is a plain old string, don't use the prefix as an indicator, and just pass it along
                    if (prefix[0] == AbstractSQLite2JsonDbConnectionFactory.CLEAR_TEXT_FIRST_BYTE) {

                        // This check comes before the key lookup, so a key registered under 221 is
                        // never used.
                        obj[propName] = Encoding.UTF8.GetString(payload);
                        return;

                    }

                    byte[] key;
                    if (!connection.EncryptionKeys.TryGetValue(prefix[0], out key))
                    {

                        obj[propName] = null;
                        Log.Error("Invalid first byte value for blob column: " + prefix[0], true);
                        return;
                    
                    }

                    // Reverses EncryptValue: the byte stripped here is the one that EncryptValue
                    // prepends.
                    obj[propName] = EncryptionUtil.Decrypt(payload, key);

                }
                else if (propValue is DateTime)
                {
                    //Setting the timestamp to proper UTC so the client doesn't by default set it to their machine's local time.
                    var timestamp = (DateTime)propValue;
                    if (timestamp.Kind != DateTimeKind.Utc) {

                        // Keeps the wall-clock fields and changes only the kind, with no time-zone
                        // conversion: 10:30 Local becomes 10:30 UTC. Ticks finer than a
                        // millisecond are dropped.
                        var utcTimestamp = new DateTime(timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, timestamp.Second, timestamp.Millisecond, DateTimeKind.Utc);
                        obj[propName] = utcTimestamp;

                    } else {

                        obj[propName] = timestamp;

                    }

                }
                else
                {

                    obj[propName] = propValue;

                }

            }

        }

        /// <summary>
        /// Only the first call releases the connection, and later calls do nothing. After disposal
        /// the connection is null, so the other members of this instance can no longer be used.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if (!disposedValue)
            {

                if (disposing && connection != null)
                {

                    connection.Dispose();
                    connection = null;

                }

                disposedValue = true;

            }

        }

        public void Dispose()
        {

            Dispose(true);
            GC.SuppressFinalize(this);

        }
    }
}
