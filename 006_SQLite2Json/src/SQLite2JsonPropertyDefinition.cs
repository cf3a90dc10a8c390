/*
 * Describes a JSON property under a parent definition, with a DirectMapping flag that defaults to
 * false and an integer Index.
 */
using System;

namespace SQLite2Json {
	public class SQLite2JsonPropertyDefinition : SQLite2JsonDefinition {
		private bool directMapping = false;

		public bool DirectMapping {
			get {return this.directMapping;}
			set {this.directMapping = value;}
		}

		// Refers to index of row above
		public int Index {get;set;}
		public SQLite2JsonPropertyDefinition(SQLite2JsonDefinition parent) : base(parent) {}
	}
}
