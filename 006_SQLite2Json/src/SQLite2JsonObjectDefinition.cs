/*
 * Defines a tree node that describes how a JSON object is built from SQL: its table, key column
 * and query text, and where each SQL parameter's value comes from. Children are kept in a set and
 * can be named through the string indexer. Enumeration yields every child, named or not. A child
 * built with an object-definition parent shares that parent's query-string parameter set.
 */
using System.Collections.Generic;
using System.Linq;

namespace SQLite2Json {
	public class SQLite2JsonObjectDefinition : SQLite2JsonDefinition, IEnumerable<SQLite2JsonDefinition> {
		public string Table {get;set;}
		public string PrimaryKeyColumn {get;set;}
		public string Sql { get;set; }

		public bool MapAllSqlToObject {get;set;}

		public bool MapToValue {get;set;}

		// Parameters that should be read from url path
		public Dictionary<string, string> PathVariableParameters { get;set; }

		// Parameters that have literal values
		public Dictionary<string, object> LiteralValues { get;set; }

		// Parameters that should be read from query string
		public HashSet<string> QueryStringParameters { get;set; }

		// Parameters from values in parent objects
		public Dictionary<string, string> ParentObjectParameters { get;set; }

		// Parameters that will be passed to sql statement.
		// Their values gotten from one of the places above
		public Dictionary<string, object> SqlParameters { get;set; }

		public SQLite2JsonObjectDefinition() : base() {
			this.PathVariableParameters = new Dictionary<string, string>();
			this.LiteralValues = new Dictionary<string, object>();
			this.SqlParameters = new Dictionary<string, object>();
			this.ParentObjectParameters = new Dictionary<string, string>();
			this.QueryStringParameters = new HashSet<string>();
			this.MapAllSqlToObject = false;
			this.MapToValue = false;
		}

		public SQLite2JsonObjectDefinition(SQLite2JsonDefinition parent) : base(parent) {
			this.PathVariableParameters = new Dictionary<string, string>();
			this.LiteralValues = new Dictionary<string, object>();
			this.SqlParameters = new Dictionary<string, object>();
			this.ParentObjectParameters = new Dictionary<string, string>();
			// This shares the same HashSet instance, so a query-string parameter added at any
			// level is seen by the parent and by every descendant built this way. A null or
			// non-object parent gets a fresh set instead.
			if (parent != null && parent is SQLite2JsonObjectDefinition) {
				this.QueryStringParameters = ((SQLite2JsonObjectDefinition) parent).QueryStringParameters;
			} else {
				this.QueryStringParameters = new HashSet<string>();
			}
			this.MapAllSqlToObject = false;
			this.MapToValue = false;
		}

		/// <summary>
		/// A child added with Add alone is enumerated but has no entry in childNames, so
		/// GetChildName returns null for it.
		/// </summary>
		private HashSet<SQLite2JsonDefinition> children = new HashSet<SQLite2JsonDefinition>();

		private Dictionary<SQLite2JsonDefinition, string> childNames = new Dictionary<SQLite2JsonDefinition, string>();

		public void Add(SQLite2JsonDefinition child) {
			this.children.Add(child);
		}

		public SQLite2JsonDefinition this[string key] {
			// This is a linear search over the names, and an unknown key yields null. The setter
			// keys the map by child, so several children can share one name, and then the first
			// match found is returned. Setting an existing child under a new key renames it.
			get { return this.childNames.Where(x => x.Value == key).Select(x => x.Key).FirstOrDefault(); }
			set { this.children.Add(value); this.childNames[value] = key;}
		}

		public string GetChildName(SQLite2JsonDefinition child) {
			string name = null;
			this.childNames.TryGetValue(child, out name);
			return name;
		}
		public IEnumerator<SQLite2JsonDefinition> GetEnumerator()
		{
			return children.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return children.GetEnumerator();
		}

	}
}
