/*
 * The connection that SQLite2JsonDb works through: the factory's one open connection, its
 * encryption keys and attached databases. Attaching takes effect on the open connection at once,
 * and UpdateDatabase replaces a database file while the connection has it open.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;

namespace SQLite2Json
{
    public class SQLite2JsonDbConnection : ISQLite2JsonDbConnection
    {
        private static readonly ILogger Log = Logging.CreateLogger<SQLite2JsonDbConnection>();
        // One gate a factory, that is a shared connection: SQLite keeps one transaction per connection.
        private static readonly ConditionalWeakTable<ISQLite2JsonDbConnectionFactory, SemaphoreSlim> gates = new ConditionalWeakTable<ISQLite2JsonDbConnectionFactory, SemaphoreSlim>();
        private readonly ISQLite2JsonDbConnectionFactory factory;
        private readonly SemaphoreSlim gate;

        public SQLite2JsonDbConnection(ISQLite2JsonDbConnectionFactory factory)
        {
            this.factory = factory;
            gate = gates.GetValue(factory, f => new SemaphoreSlim(1));
        }

        public string MainDbPath { set => factory.MainDbPath = value; }

        public Dictionary<byte, byte[]> EncryptionKeys => factory.EncryptionKeys;

        public DbConnection Connection => factory.Connection;

        public void AttachDatabase(string name, string path)
        {
            // Opening first lets the factory attach the databases it already knows; a name
            // attached before (a second tracker) is left as it is.
            var connection = Connection;
            if (factory.IsAttached(name))
            {
                return;
            }
            factory.AttachDatabase(name, path);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE @path AS @name";
                AddParameter(command, "@path", path);
                AddParameter(command, "@name", name);
                command.ExecuteNonQuery();
            }
        }

        public bool IsAttached(string name) => factory.IsAttached(name);

        /// <summary>
        /// Writes the stream beside the file, closes the shared connection, moves the copy over the
        /// file and reopens, which attaches every database again. n counts the retries of the move.
        /// </summary>
        public async Task UpdateDatabase(string path, Stream file, int n)
        {
            var tempPath = path + ".update";
            using (var tempFile = File.Create(tempPath))
            {
                await file.CopyToAsync(tempFile);
            }
            for (; ; n++)
            {
                Connection.Close();
                try
                {
                    File.Copy(tempPath, path, true);
                    break;
                }
                catch (IOException ex) when (n < 3)
                {
                    Log.Warn("Retrying database update of " + path, ex);
                    await Task.Delay(500);
                }
            }
            File.Delete(tempPath);
            Log.Info("Database updated: " + path);
        }

        /// <summary>
        /// Waits until the transaction before it on the shared connection has ended, so that no two interleave.
        /// </summary>
        public ISQLite2JsonDbTransaction BeginTransaction()
        {
            gate.Wait();
            try
            {
                return new SQLite2JsonDbTransaction(Connection.BeginTransaction(), gate);
            }
            catch
            {
                gate.Release();
                throw;
            }
        }

        public void Dispose()
        {
            Connection.Close();
            factory.Reset();
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
