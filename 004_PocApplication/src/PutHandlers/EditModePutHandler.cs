/*
 * Turns the shared edit mode on or off according to a PUT value of enter or exit, matched
 * regardless of case.
 */
using System.Threading.Tasks;
using Utilities;

namespace PocApplication.PutHandlers
{
    internal class EditModePutHandler
    {
        public string Resource => "editmode";

        public EditModePutHandler()
        {
        }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            if (value.ToLower() == "enter")
            {
                await EditMode.Instance.EnterEditMode();
            }
            else if (value.ToLower() == "exit")
            {
                await EditMode.Instance.ExitEditMode();
            }
            else
            {
                // Any other value leaves edit mode untouched and reports an error.
                return new JavaScriptRequestResponse() { Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendError("Invalid value PUT"), false), Status = false };
            }
            // The success envelope echoes value with its original casing, so Enter comes back as
            // Enter.
            return new JavaScriptRequestResponse() { Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendSuccess<string>(value), false), Status = true };
        }
    }
}
