/*
 * Describes one pending network change: an HTTP method, a target URL, a JSON body, a hash string
 * and an optional last id.
 */
using Newtonsoft.Json;
using PocApplication.Serialization;

namespace PocApplication.ChangeTracker
{
    public enum NetworkMethod
    {
        POST
        , PUT
        , DELETE
        , INVALID
    }

    public struct Change
    {
        public NetworkMethod Method;
        public string Url;
        public string Json;
        public string Hash;
        /// <summary>
        /// Nullable, so a change may carry no last id.
        /// </summary>
        public long? LastId;
    }
}
