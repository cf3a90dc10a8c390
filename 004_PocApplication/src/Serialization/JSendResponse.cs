/*
 * Base of JSend replies; StringEnumConverter makes Status serialize as its name, such as
 * "success", not as a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PocApplication.Serialization
{
    /// <summary>A JSend reply: {"status":"success|fail|error", ...}</summary>
    public class JSendResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public StatusValue Status { get; set; }
    }
}
