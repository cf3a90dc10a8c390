using System.Threading.Tasks;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// "mrdrugs?name=..." searches the medication list by brand name (at least 3 characters; up to
    /// 50 rows ranked by closeness to the name, route, unit and dose typed)
    /// </summary>
    internal class DrugsGetHandler : AbstractResourceHandler
    {
        public override string Resource => "mrdrugs";

        public DrugsGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            if (!QueryValues.TryGetValue("name", out string name))
            {
                return new JavaScriptRequestResponse()
                {
                    Result = new JSendError("Invalid query string params (use name=text)").Serialize(false),
                    Status = false
                };
            }
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(await Db.QueryDrugsByName(name)).Serialize(false),
                Status = true
            };
        }
    }
}
