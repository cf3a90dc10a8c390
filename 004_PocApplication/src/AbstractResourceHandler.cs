/*
 * Base class for handlers that answer request strings coming from web pages. HandleJsRequest
 * admits one call at a time through a one-slot semaphore, unescapes the resource, and splits it
 * into a base, three parts and query pairs. It stores these in protected properties and then calls
 * the subclass's DoHandleJsRequest, which reads them. The properties are per-instance state that
 * each request overwrites, so they only hold one request's values while the semaphore is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using SQLite2Json;
using System.Threading;
using Newtonsoft.Json;
using Utilities;


namespace PocApplication
{
    public abstract class AbstractResourceHandler : IDisposable
    {
        /// <summary>
        /// One-slot gate: a second request waits asynchronously until the first has finished
        /// DoHandleJsRequest, so the shared request properties cannot be overwritten mid-request.
        /// </summary>
        private SemaphoreSlim synch = new SemaphoreSlim(1, 1);


        public AbstractResourceHandler(SQLite2JsonDb db, long userId, long personId)
        {
            this.Db = db;
            this.UserId = userId;
            this.PersonId = personId;
        }

        public AbstractResourceHandler()
        {
        }

        protected SQLite2JsonDb Db { get; set; }

        protected long UserId { get; set; }

        protected long PersonId { get; set; }

        protected string FullResource { get; private set; }
        protected string BaseResource { get; private set; }
        protected string First { get; private set; }
        protected string Second { get; private set; }
        protected string Third { get; private set; }
        protected Dictionary<string, string> QueryValues { get; private set; }
        protected string Value { get; private set; }

        /// <summary>The comma-separated values of a query key; empty when the key is missing or blank.</summary>
        protected string[] QueryList(string key)
        {
            return QueryValues.TryGetValue(key, out string value) && value.Length > 0 ? value.Split(',') : new string[0];
        }

        public async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            await synch.WaitAsync();
            try
            {
                resource = SerializationUtil.Unescape(resource);
                ParseResourceString(resource, out string baseResource, out string first, out string second, out string third, out Dictionary<string, string> queryValues);

                // The properties are assigned only after parsing returns, so if parsing throws
                // they keep the previous request's values.
                FullResource = resource;
                BaseResource = baseResource;
                First = first;
                Second = second;
                Third = third;
                QueryValues = queryValues;
                Value = value;

                // Awaited inside the try so the semaphore is released only after the subclass has
                // finished, even when it throws.
                return await DoHandleJsRequest();
            }
            finally
            {
                synch.Release();
            }
        }

        public abstract string Resource { get; }

        public static void ParseResourceString(string resource, out string baseResource, out string first, out string second, out string third, out Dictionary<string, string> queryValues)
        {
            int index = resource.IndexOf('?');

            queryValues = new();
            baseResource = resource;

            // The test is index > 0, not >= 0: a '?' at position 0 leaves the whole string as the
            // base and no query values.
            if (index > 0)
            {
                // Group 1 is the key and group 3 is the value, which is empty when there is no
                // '='. For "a/b?x=1&y", this gives base "a/b" and {x:"1", y:""}. A repeated key
                // makes ToDictionary throw.
                queryValues = Regex.Matches(resource.Substring(index + 1), "([^?=&]+)(=([^&]*))?").Cast<Match>().ToDictionary(x => x.Groups[1].Value, x => x.Groups[3].Value);
                baseResource = resource.Substring(0, index);
            }


            first = baseResource.FirstPart();
            second = baseResource.SecondPart();
            third = baseResource.ThirdPart();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        { 
            // Setting the field to null makes a repeated Dispose call do nothing.
            if (synch != null)
            {
                synch.Dispose();
                synch = null;
            }
        }

        protected abstract Task<JavaScriptRequestResponse> DoHandleJsRequest();
    }
}
