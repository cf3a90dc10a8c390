/*
 * Result of processing a REST resource: the JSON payload and three flags (Success, UseServer,
 * Queue), all false by default, with Json null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SQLite2Json
{
    public class ProcessRestResourceResult
    {
        public JToken Json { get; set; }
        public bool Success { get; set; }

        public bool UseServer { get; set; }

        public bool Queue { get; set; }

        public ProcessRestResourceResult()
        {
            UseServer = false;
            Queue = false;
            Success = false;
            Json = null;
        }
    }
}
