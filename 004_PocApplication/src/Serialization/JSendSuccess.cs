/*
 * Generic JSend success reply; both constructors set Status to success, and the second also stores
 * Data.
 */
namespace PocApplication.Serialization
{
    /// <summary>{"status":"success","data":...}</summary>
    public class JSendSuccess<T> : JSendResponse
    {
        public T Data { get; set; }

        public JSendSuccess() { Status = StatusValue.success; }

        public JSendSuccess(T data) : this() { Data = data; }
    }
}
