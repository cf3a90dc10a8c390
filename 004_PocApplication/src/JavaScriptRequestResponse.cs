/*
 * Holds a string result and a boolean status for one request.
 */
namespace PocApplication
{
    public class JavaScriptRequestResponse
    {
        public string Result { get; set; }
        public bool Status { get; set; }
    }
}
