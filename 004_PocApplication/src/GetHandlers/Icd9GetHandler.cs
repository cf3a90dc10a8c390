/*
 * Answers icd9 requests by passing the trimmed term query value to Db.QueryIcd9ForTerm and
 * returning its rows as a JSend success.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// "icd9?term=..." searches the valid diagnosis codes by code or description (up to three
    /// space-separated terms)
    /// </summary>
    internal class Icd9GetHandler : AbstractResourceHandler
    {
        public override string Resource => "icd9";

        public Icd9GetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            // A term that is absent, empty or only whitespace, such as term=%20, gets a JSend
            // error with Status false.
            if (!QueryValues.TryGetValue("term", out string term) || term.Trim().Length == 0)
            {
                return new JavaScriptRequestResponse()
                {
                    Result = new JSendError("Invalid query string params (use term=text)").Serialize(false),
                    Status = false
                };
            }
            // The term is trimmed again here, so " 250 " is searched as "250".
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(await Db.QueryIcd9ForTerm(term.Trim())).Serialize(false),
                Status = true
            };
        }
    }
}
