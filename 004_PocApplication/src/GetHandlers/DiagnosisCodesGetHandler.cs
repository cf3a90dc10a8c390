/*
 * Answers the page's diagnosiscodes request. It turns the comma-separated codes query value into a
 * parameterised IN query on DiagnosisReference and wraps the rows in a JSend success; an absent or
 * empty codes value gets a JSend error instead.
 */
using System.Linq;
using System.Threading.Tasks;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// "diagnosiscodes?codes=A,B" looks up the given diagnosis codes: [{code, description, validity}]
    /// </summary>
    internal class DiagnosisCodesGetHandler : AbstractResourceHandler
    {
        public override string Resource => "diagnosiscodes";

        public DiagnosisCodesGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            // An absent or zero-length codes value stops here with Status false; whitespace is not
            // trimmed.
            if (!QueryValues.TryGetValue("codes", out string codes) || codes.Length == 0)
            {
                return new JavaScriptRequestResponse()
                {
                    Result = new JSendError("Invalid query string params (use codes=code1,code2)").Serialize(false),
                    Status = false
                };
            }
            var list = codes.Split(',');
            // Each code gets its own placeholder. For example, codes=A1,B2 gives @Code0 and
            // @Code1, the parameters [@Code0, A1, @Code1, B2], and a query ending in (@Code0,
            // @Code1).
            var names = list.Select((x, i) => "@Code" + i).ToArray();
            var parameters = names.SelectMany((x, i) => new object[] { x, list[i] }).ToArray();
            var rows = await Db.ExecuteQuery("DiagnosisReference",
                "select Code, Description, Validity from DiagnosisReference where Code in (" + string.Join(", ", names) + ")", parameters);
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(rows).Serialize(false),
                Status = true
            };
        }
    }
}
