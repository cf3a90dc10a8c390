/*
 * Applies one revision of row changes to a SQLite2Json database inside a single transaction. For
 * each SqlForChange, CreateSQlTextForChange builds the SQL text, naming column values @p0, @p1 and
 * key values @k0, @k1. Execute then builds a flat name/value list in that same order, encrypting
 * values of blob columns. After every statement succeeds, it sets the schema's user_version to Rev
 * and commits. Any failure rolls the transaction back and rethrows.
 */
using JalbeRel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SQLite2Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static JalbeRel.LoggingExtensions;

namespace PocApplication
{
    public class Change
    {
        private ILogger Log = Logging.CreateLogger<Change>();

        /// <summary>
        /// Revision number written to user_version once the change set commits.
        /// </summary>
        public int Rev { get; set; }
        /// <summary>
        /// Applied in list order; must be non-null because Execute counts and iterates it.
        /// </summary>
        public List<SqlForChange> ChangeTables { get; set; }

        public async Task Execute(SQLite2JsonDb db, string dbName = "main")
        {
            Log.Info("Executing change for revision " + Rev + " on db " + dbName);
            Log.Info(Rev + " has " + ChangeTables.Count() + " changes");

            var conn = db.GetConnection();

            using (var trans = conn.BeginTransaction())
            {
                try
                {
                    foreach (var change in ChangeTables)
                    {
                        var sql = CreateSQlTextForChange(change);

                        var table = change.Table;

                        // Flat list of alternating names and values, e.g. Parameters {a:5} and
                        // PrimaryKey {id:7} give ["@p0", 5, "@k0", 7]; the numbering must match
                        // CreateSQlTextForChange, which enumerates the same dictionaries in the
                        // same order.
                        var parameters = new List<Object>();

                        if (change.Parameters != null)
                        {
                            var index = 0;
                            foreach (var p in change.Parameters)
                            {
                                var type = db.GetTypeForTableAndColumn(table, p.Key);
                                parameters.Add("@p" + index++);

                                // Blob columns get the value passed through EncryptValue as a
                                // string; a value that is not a string reaches EncryptValue as
                                // null.
                                if (type != "blob")
                                {
                                    parameters.Add(p.Value);
                                }
                                else
                                {
                                    parameters.Add(db.EncryptValue(p.Value as string));
                                }
                            }
                        }
                        if (change.PrimaryKey != null)
                        {
                            // Key values are numbered separately from zero with a k prefix so they
                            // never clash with the @p names in an UPDATE.
                            var index = 0;
                            foreach (var p in change.PrimaryKey)
                            {
                                var type = db.GetTypeForTableAndColumn(table, p.Key);
                                parameters.Add("@k" + index++);

                                if (type != "blob")
                                {
                                    parameters.Add(p.Value);
                                }
                                else
                                {
                                    parameters.Add(db.EncryptValue(p.Value as string));
                                }
                            }
                        }

                        await db.ExecuteNonQuery(trans, sql, parameters.ToArray());
                    }

                    // Setting user_version in the same transaction means the revision number and
                    // the row changes commit or roll back together; Rev is an int, so the
                    // concatenated text is always a plain number.
                    await db.ExecuteNonQuery(trans, "PRAGMA " + QuoteIdentifier(dbName) + ".user_version = " + Rev, Array.Empty<object>());
                    trans.Commit();
                    Log.Info("Revision " + Rev + " has successfully been applied to the " + dbName + " db");
                }
                catch (Exception)
                {
                    // Rollback followed by a bare throw lets the caller see the original exception
                    // with its stack.
                    Log.Warn("change set transaction failed and was rolled back");
                    trans.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// INSERT needs Parameters, DELETE needs PrimaryKey, and UPDATE needs both; any other
        /// SqlType returns an empty string.
        /// </summary>
        private static string CreateSQlTextForChange(SqlForChange sqlForChange)
        {
            var queryBuilder = new StringBuilder();

            switch (sqlForChange.SqlType)
            {
                case SqlStatementType.INSERT:
                    queryBuilder.Append("INSERT INTO ");

                    queryBuilder.Append(QuoteIdentifier(sqlForChange.Table));
                    queryBuilder.Append(" (");

                    queryBuilder.Append(string.Join(", ", sqlForChange.Parameters.Keys.Select(QuoteIdentifier)));

                    queryBuilder.Append(") VALUES (");

                    // Example: Parameters keys id, name give ("id", "name") VALUES (@p0, @p1).
                    queryBuilder.Append(string.Join(", ", sqlForChange.Parameters.Keys.Select((x, i) => "@p" + i)));
                    queryBuilder.Append(")");
                    break;
                case SqlStatementType.UPDATE:

                    queryBuilder.Append("UPDATE ");

                    queryBuilder.Append(QuoteIdentifier(sqlForChange.Table));
                    queryBuilder.Append(" SET ");

                    // Example: {name:x, qty:2} with key {id:1} gives SET "name" = @p0, "qty" = @p1
                    // WHERE "id" = @k0.
                    queryBuilder.Append(string.Join(", ", sqlForChange.Parameters.Select((x, i) => QuoteIdentifier(x.Key) + " = @p" + i)));

                    queryBuilder.Append(" WHERE ");

                    queryBuilder.Append(string.Join(" AND ", sqlForChange.PrimaryKey.Select((x, i) => QuoteIdentifier(x.Key) + " = @k" + i)));

                    break;
                case SqlStatementType.DELETE:
                    queryBuilder.Append("DELETE FROM ");

                    queryBuilder.Append(QuoteIdentifier(sqlForChange.Table));

                    queryBuilder.Append(" WHERE ");

                    queryBuilder.Append(string.Join(" AND ", sqlForChange.PrimaryKey.Select((x, i) => QuoteIdentifier(x.Key) + " = @k" + i)));

                    break;
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles embedded quotes, e.g. a"b becomes "a""b", so
        /// the name stays one SQL identifier.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }

}
