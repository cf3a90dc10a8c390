/*
 * Wipes or refreshes stored application data according to the query string in the request's
 * resource path. A full wipe takes priority. Otherwise a server plus a type selects one of three
 * narrower operations, and any other combination yields an error.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Utilities;

namespace PocApplication.PutHandlers
{
    internal class WipePutHandler
    {
        public string Resource => "wipe";
        private PointOfCareApplication application;

        public WipePutHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // The resource is unescaped first so that query values are parsed in their decoded
            // form.
            resource = SerializationUtil.Unescape(resource);
            AbstractResourceHandler.ParseResourceString(resource, out string baseResource, out string first, out string second, out string third, out Dictionary<string, string> qs);

            // One success envelope is built up front and shared by every successful branch.
            JavaScriptRequestResponse jsResponse = new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendSuccess<object>(null), false),
                Status = true
            };

            // wipeall is compared regardless of case and wins over any server and type also
            // present, so wipeall=TRUE wipes everything.
            if (qs.TryGetValue("wipeall", out string wipeAll) && wipeAll.ToLower() == "true")
            {
                application.WipeApplicationData();
                return Task.FromResult(jsResponse);
            }

            if (qs.TryGetValue("server", out string server) && qs.TryGetValue("type", out string wipeType))
            {
                // type is matched case-sensitively, so type=User falls through to the error, as
                // does a request missing either server or type.
                if (wipeType == "all")
                {
                    application.RefreshData(server);
                    return Task.FromResult(jsResponse);
                }
                else if (wipeType == "user")
                {
                    application.WipeDeviceDb(server);
                    return Task.FromResult(jsResponse);
                }
                else if (wipeType == "agency")
                {
                    application.WipeAgencyDb(server);
                    return Task.FromResult(jsResponse);
                }
            }

            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendError("Invalid query string params (use wipeall=true/false, server=url)"), false),
                Status = false
            });
        }
    }
}
