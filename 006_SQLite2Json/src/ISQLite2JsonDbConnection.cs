/*
 * Declares a connection contract that opens transactions, which can be committed, rolled back or
 * disposed.
 */
using System;
using System.Data.Common;

namespace SQLite2Json {
	public interface ISQLite2JsonDbTransaction : IDisposable {
		void Commit();
		void Rollback();
	}

	public interface ISQLite2JsonDbConnection {
		ISQLite2JsonDbTransaction BeginTransaction();
	}
}
