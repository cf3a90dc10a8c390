/*
 * The connection factory on Mono.Data.Sqlite: one shared connection on MainDbPath, opened on first
 * use (and again after it was closed) and set up by SetupOpenConnection, with the SQL function
 * encrypt() registered for the change tracker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Mono.Data.Sqlite;
using SQLite2Json;
using Utilities;

namespace SQLite2JsonAndroid
{
    public class AndroidSQLite2JsonDbConnectionFactory : AbstractSQLite2JsonDbConnectionFactory
    {
        private const byte LOCAL_KEY = 170;
        private readonly object sync = new object();
        private SqliteConnection connection;

        static AndroidSQLite2JsonDbConnectionFactory()
        {
            SqliteFunction.RegisterFunction(typeof(EncryptFunction));
        }

        public override DbConnection Connection
        {
            get
            {
                lock (sync)
                {
                    EncryptFunction.Keys = EncryptionKeys;
                    if (connection == null || connection.State != ConnectionState.Open)
                    {
                        connection?.Dispose();
                        connection = new SqliteConnection("Data Source=" + MainDbPath + ";Version=3;");
                        connection.Open();
                        SetupOpenConnection(connection);
                    }
                    return connection;
                }
            }
        }

        /// <summary>
        /// encrypt(text) gives the blob that SQLite2JsonDb reads back: the local key id followed by
        /// IV and ciphertext, or CLEAR_TEXT_FIRST_BYTE followed by the UTF-8 text when no local key
        /// is known.
        /// </summary>
        [SqliteFunction(Name = "encrypt", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class EncryptFunction : SqliteFunction
        {
            internal static Dictionary<byte, byte[]> Keys;

            public override object Invoke(object[] args)
            {
                var text = args[0] as string;
                if (text == null)
                {
                    return DBNull.Value;
                }
                byte[] key = null;
                var found = Keys != null && Keys.TryGetValue(LOCAL_KEY, out key);
                var body = found ? text.Encrypt(key) : Encoding.UTF8.GetBytes(text);
                var blob = new byte[body.Length + 1];
                blob[0] = found ? LOCAL_KEY : CLEAR_TEXT_FIRST_BYTE;
                body.CopyTo(blob, 1);
                return blob;
            }
        }
    }
}
