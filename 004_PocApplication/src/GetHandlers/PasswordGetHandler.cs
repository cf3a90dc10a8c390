/*
 * Asks the server for the days until the user's password expires and returns the count as a JSend
 * integer.
 */
using System.Threading.Tasks;
using PocApplication.Rest;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// days until the user's password expires, as the server reports them
    /// </summary>
    internal class PasswordGetHandler : AbstractResourceHandler
    {
        public override string Resource => "password";

        public PasswordGetHandler(SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        /// <summary>
        /// Every request makes a server call and nothing is cached. A failing call is not caught
        /// here, so its exception leaves this method.
        /// </summary>
        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<int>(await PocRestCalls.GetPasswordExpirationDays()).Serialize(false),
                Status = true
            };
        }
    }
}
