/*
 * Declares a factory that exposes a DbConnection and manages the main database path, named
 * attached databases, byte-keyed encryption keys and a reset.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace SQLite2Json
{
	public interface ISQLite2JsonDbConnectionFactory
	{
		DbConnection Connection {get;}
		string MainDbPath {set;}
		void AttachDatabase(string name, string path);
		bool IsAttached(string name);
		Dictionary<byte, byte[]> EncryptionKeys {get;set;}
		void Reset();
	}
}
