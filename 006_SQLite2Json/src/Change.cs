/*
 * Plain data holder for one queued change row, filled by the tracker's NextChange.
 */
using System;
namespace SQLite2Json{
	public class Change{
		public string Url{get;set;}
		public string Json{get;set;}
		public string Hash{get;set;}
		public long? LastId{get;set;}
		public bool IsBeta{get;set;}
		public DateTime AddTime{get;set;}
	}
}
