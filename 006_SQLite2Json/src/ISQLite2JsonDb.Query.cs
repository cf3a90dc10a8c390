/*
 * Adds to the database interface an asynchronous SQL query that returns rows as SQLite2JsonObject
 * values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace SQLite2Json
{
	public partial interface ISQLite2JsonDb : IDisposable
	{
		Task<IEnumerable<SQLite2JsonObject>> ExecuteQuery(string tableName, string sql, params object[] parameters);
	}
}
