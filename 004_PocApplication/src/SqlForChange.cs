/*
 * Describes one row statement for Change.Execute: its type, its table, the column values for
 * INSERT or SET, and the key values for WHERE.
 */
using System.Collections.Generic;

namespace PocApplication
{
    public class SqlForChange
    {
        public SqlStatementType SqlType { get; set; }
        public string Table { get; set; }

        public Dictionary<string, object> Parameters { get; set; }

        public Dictionary<string, object> PrimaryKey { get; set; }
    }
}
