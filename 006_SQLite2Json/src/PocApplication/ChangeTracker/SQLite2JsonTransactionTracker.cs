/*
 * Keeps a queue of outgoing changes in a separate SQLite file, attached to the given database
 * under the schema name "change". The constructor creates that file if it is missing, attaches it,
 * creates both tables, prunes old sent rows and adds the beta column, blocking on each step
 * because later statements need the earlier ones. AddChange appends rows inside the caller's
 * transaction. NextChange reads the oldest unsent row and LastChangeProcessed marks that same row
 * sent, so the two are used as a pair. Sent rows older than thirty days are pruned at
 * construction, on Reset and after each processed change.
 */
using System;
using SQLite2Json;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
namespace PocApplication.ChangeTracker{
	public class SQLite2JsonTransactionTracker: ITransactionTracker{
		ILogger Log = Logging.CreateLogger<SQLite2JsonTransactionTracker>();
		public const string CHANGE_DB_FILENAME = "change.sqlite";
		/// <summary>
		/// The autoincrement id gives insertion order, which SELECT_SQL and SENT_SQL use to find
		/// the oldest row with sent = 0.
		/// </summary>
		private const string CREATE_TABLE_SQL = "CREATE TABLE IF NOT EXISTS change.changes (id integer primary key autoincrement, address text, value blob, lastId integer, hash text, sent integer default 0, addtime timestamp, beta integer not null default 0)";
		private const string CREATE_INFO_SQL = "CREATE TABLE IF NOT EXISTS change.Info (dbId text not null, agencyId integer, clear integer, created timestamp, dbtype text, deviceId integer, encrypted integer, schemaVersion integer, primary key (dbId))";
		/// <summary>
		/// SQLite rejects this with a duplicate-column error when beta already exists, so the
		/// constructor ignores its failure.
		/// </summary>
		private const string ALTER_TABLE_SQL = "ALTER TABLE change.changes ADD COLUMN beta integer not null default 0";
		private const string RESET_SQL = "UPDATE change.changes SET sent = 1";
		private const string INSERT_SQL = "INSERT INTO change.changes (address, value, lastId, hash, addtime, beta) VALUES (@address, encrypt(@value), @lastId, @hash, CURRENT_TIMESTAMP, @beta)";
		private const string SELECT_SQL = "SELECT id, address, value, lastId, hash, addtime, beta FROM change.changes WHERE sent = 0 order by id ASC LIMIT 1";
		/// <summary>
		/// Finds the row again by the same ordering as SELECT_SQL rather than by id, so a row
		/// inserted in between has a higher id and is left pending.
		/// </summary>
		private const string SENT_SQL = "UPDATE change.changes SET sent = 1 WHERE id = (SELECT id FROM change.changes WHERE sent = 0 order by id ASC LIMIT 1)";
		/// <summary>
		/// Only sent rows are pruned, and unsent rows stay whatever their age; with 30 days, a run
		/// on day 40 deletes sent rows added before day 10.
		/// </summary>
		private const string DELETE_SQL = "DELETE FROM change.changes WHERE addtime < @addtime AND sent = 1";
		private const string COUNT_SQL = "SELECT count(*) as n FROM change.changes WHERE sent = 0";
		/// <summary>
		/// Has no sent filter, so it returns the 500 most recently added rows, pending or sent.
		/// </summary>
		private const string SELECT_UNSENT_SQL = "SELECT id, address, value, lastId, hash, addtime, beta FROM change.changes order by addtime desc LIMIT 500";
		private const string INFO_POPULATED_SQL = "SELECT count(*) as n FROM change.Info";
		private const string INFO_SQL = "INSERT INTO change.Info (dbId, agencyId, clear, created, dbtype, deviceId, encrypted, schemaVersion) VALUES (@dbId, @agencyId, @clear, CURRENT_TIMESTAMP, @dbtype, @deviceId, @encrypted, @schemaVersion)";
		private readonly ISQLite2JsonDb db;
		private readonly byte[] key;
		private readonly string directory;
		private readonly string path;
		private const string JSON_CHANGE_EXTENSION = ".change.json";
		private const int N_DAYS_DB_CHANGES = 30;
		public SQLite2JsonTransactionTracker(string directory, ISQLite2JsonDb db, byte[] key){
			this.db = db;
			this.key = key;
			this.directory = directory;
			path = Path.Combine(directory, CHANGE_DB_FILENAME);
			if(!File.Exists(path)){
				// The stream from File.Create is disposed at once, leaving an empty file for
				// SQLite to attach.
				using(File.Create(path)){
				}
			}

			// Must finish before the table statements, which all use the change. prefix.
			var addChangeDatabaseTask = db.AttachDatabase(path, "change");
			Task.WaitAll(addChangeDatabaseTask);

			var createTableTask = db.ExecuteNonQuery(CREATE_TABLE_SQL);
			Task.WaitAll(createTableTask);

			var createInfoTableTask = db.ExecuteNonQuery(CREATE_INFO_SQL);
			Task.WaitAll(createInfoTableTask);

			var deleteTask = db.ExecuteNonQuery(DELETE_SQL, "@addtime", DateTime.Now.AddDays(-N_DAYS_DB_CHANGES));
			Task.WaitAll(deleteTask);

			try{
				// Task.WaitAll wraps the failure in an AggregateException, which this catch also
				// swallows.
				Task.WaitAll(db.ExecuteNonQuery(ALTER_TABLE_SQL));
			}catch(Exception){
			}

		}
		public async Task Reset(){
			try{
				await db.ExecuteNonQuery(RESET_SQL);
				// Everything is marked sent first, so the prune then removes every row older than
				// thirty days.
				await db.ExecuteNonQuery(DELETE_SQL, "@addtime", DateTime.Now.AddDays(-N_DAYS_DB_CHANGES));
			}catch(Exception){
				Log.Error("Error executing: " + RESET_SQL, true);
				throw;
			}
		}
		public async Task AddChange(string url, string json, long lastId, bool isBeta, ISQLite2JsonDbTransaction transaction){
			try{
				// Widening to long before Math.Abs keeps int.MinValue from overflowing; a hash
				// code of -5 gives "5".
				var hash = Math.Abs((long)json.GetHashCode()).ToString();
				// Parameters go as name/value pairs; because the insert joins the caller's
				// transaction, the change commits or rolls back with that work.
				await db.ExecuteNonQuery(transaction, INSERT_SQL, "@address", url, "@value", json, "@lastId", lastId, "@hash", hash, "@beta", isBeta);
			}catch(Exception){
				Log.Error("Error executing: " + INSERT_SQL, true);
				throw;
			}
		}
		public async Task<Change> NextChange(){
			try{
				var ans = (await db.ExecuteQuery("changes", SELECT_SQL)).FirstOrDefault();
				// No unsent row means the queue is empty.
				if(ans == null){
					return null;
				}
				return new Change{
					Json = ans["value"] as string,
					Url = ans["address"] as string,
					Hash = ans["hash"] as string,
					LastId = ans["lastId"] as long?,
					IsBeta = (long)ans["beta"] == 0 ? false : true,
					AddTime = (DateTime)ans["addtime"]
				};
			}catch(Exception){
				Log.Error("Error executing: " + SELECT_SQL, true);
				throw;
			}
		}
		public async Task LastChangeProcessed(){
			try{
				// Marks the oldest unsent row whether or not NextChange was called first.
				await db.ExecuteNonQuery(SENT_SQL);
				await db.ExecuteNonQuery(DELETE_SQL, "@addtime", DateTime.Now.AddDays(-N_DAYS_DB_CHANGES));
			}catch(Exception){
				Log.Error("Error executing: " + SENT_SQL, true);
				throw;
			}
		}
		public async Task<string> GetJson(){
			IEnumerable<SQLite2JsonObject> ans = null;
			try{
				ans = await db.ExecuteQuery("changes", SELECT_UNSENT_SQL);
			}catch(Exception){
				Log.Error("Error executing: " + SELECT_UNSENT_SQL, true);
				throw;
			}
			var changes = new JArray();
			foreach(var row in ans){
				var change = new JObject();
				change["address"] = row["address"] as string;
				change["value"] = row["value"] as string;
				// lastId and beta are written as their string forms rather than as JSON numbers.
				change["lastId"] = row["lastId"].ToString();
				change["hash"] = row["hash"] as string;
				change["beta"] = row["beta"].ToString();
				change["addtime"] = (DateTime)row["addtime"];
				changes.Add(change);
			}
			// Returns a JSON array text, newest first.
			return changes.ToString();
		}
		public async Task<int> Count(){
			try{
				var ans = (await db.ExecuteQuery("changes", COUNT_SQL)).FirstOrDefault();
				if(ans == null){
					return 0;
				}
				// Convert.ToInt32 narrows the count that SQLite returns as a long.
				return Convert.ToInt32(ans["n"]);
			}catch(Exception){
				Log.Error("Error executing: " + COUNT_SQL, true);
				throw;
			}
		}
		
	}
}
