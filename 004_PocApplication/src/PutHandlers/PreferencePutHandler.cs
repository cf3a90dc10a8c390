/*
 * Stores a single preference sent from the JavaScript side. The request body is deserialized as a
 * key/value Preference and written into the application preferences.
 */
using System.Threading.Tasks;
using Preferences;
using SQLite2Json;

using PocApplication.DataObjects;
using Utilities;

using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.PutHandlers
{
    internal class PreferencePutHandler : AbstractResourceHandler
    {
        override public string Resource => "preference";
        /// <summary>
        /// This is assigned through the property rather than the constructor, so it must be set
        /// before the first request is handled.
        /// </summary>
        public ApplicationPreferences Preferences { get; set; }
        private ILogger Log = Logging.CreateLogger<PreferencePutHandler>();


        /// <summary>
        /// Request state such as Value comes from the base handler, which receives the database and
        /// both ids.
        /// </summary>
        public PreferencePutHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            var pref = SerializationUtil.Deserialize<Preference>(Value);
            Log.Trace("JavaScript Preferences (PUT): Current keys are: " + string.Join(", ", Preferences.GetPreferenceKeys()));
            Log.Trace("JavaScript Preferences (PUT): Setting preference " + pref.Key + " TO " + pref.Value);
            Preferences.SetPreference(pref.Key, pref.Value);
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendSuccess<object>(null), false),
                Status = true
            });
        }
    }
}
