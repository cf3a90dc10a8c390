using System;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace SQLite2Json{
	/// <summary>
	/// This class represents a database access class for interacting with a sqlite3
	///     with or without sqlcipher compatible database. The database is accessed using a
	/// parameterized ADO.NET db connection.
	/// </summary>
	/// <remarks>
	/// This class implements a factory design pattern to produce connection instances an relies on the template-method design pattern
	/// for some implementation logic so you should call the SetupOpenConnection method after
	/// the connection instance is fully constructed -  i.e. when your constructor calls this parent class constructor there is
	/// no constructed object for the Connection getter method to produce.
	///
	/// While each connection is an encapsulated instance that can be accessed on a thread safe basis, so is each object created by this factory.
	/// The object itself is not thread safe because it uses the connection instance  encapsulated like a singleton.
	/// </remarks>
	public abstract class AbstractSQLite2JsonDbConnectionFactory: ISQLite2JsonDbConnectionFactory{
		public const byte CLEAR_TEXT_FIRST_BYTE = 0xdd;
		public static readonly String[] PRAGMAS=new String[] {
			"PRAGMA journal_mode = MEMORY",
			"PRAGMA busy_timeout = 10000",
			"PRAGMA page_size = 4096",
			"PRAGMA synchronous = NORMAL",
		};
		public Dictionary<byte,byte[]> EncryptionKeys{get; set;}=new Dictionary<byte, byte[]>();
		
		/// <summary>
		/// Gets a db connection instance.
		/// </summary>
		/// <remarks>
		/// The concrete template method implementation should return an open connection instance but not execute any
		/// work or transactions.
		/// </remarks>
		public abstract DbConnection Connection{
			get;
		}
		private ConcurrentDictionary<string,string> attachedNameToFileMap = new ConcurrentDictionary<string, string>();
		public string MainDbPath{protected get; set;}
		public void AttachDatabase(string name, string path){
			attachedNameToFileMap[name] = path;
		}
		public bool IsAttached(string name){
			return attachedNameToFileMap.ContainsKey(name);
		}
		public void Reset(){
			attachedNameToFileMap.Clear();
			MainDbPath=null;
		}
		/// <summary>
		/// Invoke this method to keep the parent class instance in sync with this factory.
		/// </summary>
		/// <remarks>
		/// To be used only to keep the attached files in sync whenever a new connection is constructed, whether the a connection is singleton based or not.
		///	Should be called by the factory class immediately after a new connection is constructed.
		/// </remarks>
		protected void SetupOpenConnection(DbConnection connection){
			foreach(var attachedName in attachedNameToFileMap.Keys){
				var path=attachedNameToFileMap[attachedName];
				using(var command=connection.CreateCommand()){
					command.CommandText="attach database '"+EscapeLiteral(path)+"' as '"+EscapeLiteral(attachedName)+"'";
					command.ExecuteNonQuery();
				}
			}
			foreach(var pragma in PRAGMAS){
				using(var command=connection.CreateCommand()){
					command.CommandText=pragma;
					command.ExecuteScalar();
				}
			}
		}
		private static string EscapeLiteral(string value){
			return value?.Replace("'", "''");
		}
	}
}
