using System.Data.Common;

namespace SQLite2Json
{
    /// <summary>
    /// A SQLite2JsonObjectDefinition with an array of single items instead of a single item
    /// </summary>
    public class SQLite2JsonArrayDefinition : SQLite2JsonObjectDefinition
    {
        public SQLite2JsonArrayDefinition(SQLite2JsonDefinition parent) : base(parent)
        {
        }
    }
}
