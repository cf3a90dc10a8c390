/*
 * Serves orders requests. The related segment looks up order configs by numeric ids; anything else
 * searches order topics by term, types and disciplines. Both return the rows as a JSend success.
 */
using System.Linq;
using System.Threading.Tasks;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// Clinical orders. "orders?search=text&amp;types=ACTION,GOAL&amp;disciplines=SN,PT" gives the
    /// matching order topics; "orders/related?ids=1,2" gives the order configs related to those
    /// configs, each with its Disciplines.
    /// </summary>
    internal class OrdersGetHandler : AbstractResourceHandler
    {
        public override string Resource => "orders";

        public OrdersGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            object rows;
            // Any second segment other than related, including an unknown one, falls through to
            // the topic search.
            if (Second == "related")
            {
                // ids are parsed with long.Parse, so ids=1,x throws FormatException.
                rows = await Db.QueryClinicalOrderConfigForRelated(QueryList("ids").Select(long.Parse).ToArray());
            }
            else
            {
                // search stays null when absent and is passed on as null.
                QueryValues.TryGetValue("search", out string search);
                rows = await Db.QueryClinicalOrderTopicsByTerm(search, QueryList("types"), QueryList("disciplines"));
            }
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(rows).Serialize(false),
                Status = true
            };
        }
    }
}
