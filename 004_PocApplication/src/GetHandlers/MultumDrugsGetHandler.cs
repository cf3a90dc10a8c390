/*
 * Dispatches drugs requests on the second resource segment (Second) to one of the drug-reference
 * queries on Db and wraps the result in a JSend success. An unrecognised segment, or a name-based
 * lookup without a name, gives a JSend error that names FullResource.
 */
using System.Linq;
using System.Threading.Tasks;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// The drug reference (Multum) database:
    /// "drugs?name=text[&amp;synonyms=true]" drug definitions matching the name (with dose and route words),
    /// "drugs/names?name=text" drug names with their ids,
    /// and checks of the drugs in "ids=id1,id2": "drugs/interactions", "drugs/food", "drugs/duplication",
    /// "drugs/allergies" (also "categories=allergy category ids" and "allergydrugs=allergy drug ids").
    /// </summary>
    internal class MultumDrugsGetHandler : AbstractResourceHandler
    {
        public override string Resource => "drugs";

        public MultumDrugsGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            object data;
            // name stays null when absent; only the name-based cases test it, and the check cases
            // ignore it.
            QueryValues.TryGetValue("name", out string name);
            switch (Second)
            {
                // With no second segment, drug definitions for the name are returned. Synonyms are
                // included only for the exact text "true", so "True" or "1" leave them off.
                case null when name != null:
                    data = await Db.QueryDrugDefinitionForName(name, QueryValues.TryGetValue("synonyms", out string synonyms) && synonyms == "true");
                    break;
                case "names" when name != null:
                    data = await Db.QueryDrugsByMultumName(name);
                    break;
                case "interactions":
                    data = await Db.QueryDrugDrugInteractions(QueryList("ids"));
                    break;
                case "food":
                    data = await Db.QueryDrugFoodInteractions(QueryList("ids"));
                    break;
                case "duplication":
                    data = await Db.QueryTherapeuticDuplication(QueryList("ids"));
                    break;
                case "allergies":
                    // categories are parsed with long.Parse, so a non-numeric id such as
                    // categories=abc throws FormatException instead of returning a JSend error
                    // here.
                    data = await Db.QueryDrugAllergyInteractions(QueryList("categories").Select(long.Parse).ToArray(), QueryList("allergydrugs"), QueryList("ids"));
                    break;
                // Reached for any other segment, and for "drugs" or "drugs/names" without a name,
                // such as drugs/names with no query.
                default:
                    return new JavaScriptRequestResponse()
                    {
                        Result = new JSendError("Invalid resource: " + FullResource).Serialize(false),
                        Status = false
                    };
            }
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(data).Serialize(false),
                Status = true
            };
        }
    }
}
