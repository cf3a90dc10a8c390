/*
 * Plain data holder pairing a JSON string with id and timestamp maps.
 */
using System;
using System.Collections.Generic;
namespace SQLite2Json{
	public class JsonTransactionResult{
		public string Json{get;set;}
		public Dictionary<long, long> NewIds{get;set;}
		public Dictionary<long, DateTime> VersionStamps{get;set;}
	}
}
