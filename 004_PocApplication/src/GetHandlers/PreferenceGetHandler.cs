using System.Linq;
using System.Threading.Tasks;
using Preferences;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// Reads the page's preferences: "preference/{key}" gives that value (absent when not set),
    /// "preference" gives every {key, value} pair, the shape PUT preference takes.
    /// </summary>
    internal class PreferenceGetHandler : AbstractResourceHandler
    {
        public override string Resource => "preference";
        public ApplicationPreferences Preferences { get; set; }

        public PreferenceGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            object data = Second != null
                ? (object)Preferences.GetPreference(Second)
                : Preferences.GetPreferenceKeys().Select(x => new Preference(x, Preferences.GetPreference(x))).ToArray();
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(data).Serialize(false),
                Status = true
            });
        }
    }
}
