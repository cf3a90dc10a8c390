/*
 * JSend error reply; both constructors set Status to error, and the second also stores the
 * message.
 */
namespace PocApplication.Serialization
{
    /// <summary>{"status":"error","message":...}</summary>
    public class JSendError : JSendResponse
    {
        public string Message { get; set; }

        public JSendError() { Status = StatusValue.error; }

        public JSendError(string message) : this() { Message = message; }
    }
}
