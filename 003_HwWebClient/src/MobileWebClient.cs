/*
 * Configures every request this client sends and inspects every response it receives. Requests get
 * the timeouts, optional content type and device headers, plus either a session cookie or Basic
 * credentials. Automatic redirects are turned off, and any redirect status is raised as a
 * WebException rather than followed. Each response's JSESSIONID cookie is stored in SessionId, so
 * later requests on the same instance send the cookie instead of the Basic header.
 */
using System;
using System.Linq;
using System.Net;

namespace HwWebClient
{
	public class MobileWebClient : WebClient
	{
		public MobileWebClient ()
		{
			Timeout = DEFAULT_TIMEOUT_MS;
			ReadWriteTimeout = DEFAULT_READ_WRITE_TIMEOUT_MS;
		}

		/// <summary>
		/// These equal 300000 ms (five minutes) and 1500000 ms (twenty-five minutes).
		/// </summary>
		public const int DEFAULT_TIMEOUT_MS = 5 * 60 * 1000;
		public const int DEFAULT_READ_WRITE_TIMEOUT_MS = 25 * 60 * 1000;

		public string UserName { get; set; }
		public string Password { private get; set; }
		public long DeviceId { get; set; }
		public string UniqueIdHash { private get; set; }

		/// <summary>
		/// Gets or sets the timeout for the request.
		/// </summary>
		/// <value>The timeout</value>
		public int Timeout { get; set; }

		/// <summary>
		/// Gets or sets the read/write timeout for the request.
		/// </summary>
		/// <value>The read/write timeout</value>
		public int ReadWriteTimeout { get; set; }

		/// <summary>
		/// Gets or sets the content Type of the request. This will override and default or
		/// specified Content-Type headers.
		/// </summary>
		/// <value>The type of the content.</value>
		public string ContentType { get; set; }

		/// <summary>
		/// Gets or sets the session identifier for a request. If set, this will override basic auth
		/// </summary>
		/// <value>The session identifier.</value>
		public string SessionId { get; set; }

		protected override WebRequest GetWebRequest (Uri address)
		{
			WebRequest request = base.GetWebRequest (address);
			request.Timeout = Timeout;
			request.PreAuthenticate = false;
			var httpRequest = request as HttpWebRequest;
			if (httpRequest != null) {
				// With auto-redirect off, the 3xx response itself reaches GetWebResponse, where
				// IsRedirect turns it into an exception.
				httpRequest.AllowAutoRedirect = false;
				httpRequest.PreAuthenticate = false;
				httpRequest.ReadWriteTimeout = ReadWriteTimeout;
			}

			// A null or empty value leaves the request's own content type in place.
			if (ContentType != null && ContentType.Length > 0) {
				request.ContentType = ContentType;
			}

			// A zero or negative id sends no device header.
			if (DeviceId > 0) {
				request.Headers.Add ("X-BRAVOTRO-DEVICE-ID", DeviceId.ToString ());
			}

			if (UniqueIdHash != null) {
				request.Headers.Add ("X-BRAVOTRO-UNIQUE-ID", UniqueIdHash);
			}

			// A stored session wins; the Basic header is sent only when there is no session and
			// both UserName and Password are set.
			if (SessionId != null) {
				request.Headers.Add ("Cookie", "JSESSIONID=" + SessionId);
			} else if (UserName != null && Password != null) {
				request.Headers.Add (
					"Authorization", "Basic " + CreateAuthorizationString ());
			}
			return request;
		}

		protected override WebResponse GetWebResponse (WebRequest request, IAsyncResult result)
		{
			WebResponse response = base.GetWebResponse (request, result);
			// A null result keeps the earlier session, so a response without the cookie does not
			// clear it. This runs before the redirect check, so a cookie on a redirect response is
			// still kept.
			SessionId = GetSession (response) ?? SessionId;
			string location;
			if (IsRedirect (response, out location)) {
				// The response is passed along so callers can read its status and headers.
				throw new WebException ("Server attempting to redirect to " + location, null,
					                WebExceptionStatus.ProtocolError, response);
			}
			return response;
		}

		protected override WebResponse GetWebResponse (WebRequest request)
		{
			WebResponse response = base.GetWebResponse (request);
			SessionId = GetSession (response) ?? SessionId;
			string location;
			if (IsRedirect (response, out location)) {
				throw new WebException ("Server attempting to redirect to " + location, null,
					                WebExceptionStatus.ProtocolError, response);
			}
			return response;
		}

		public static bool IsRedirect (WebResponse response, out string location)
		{
			location = null;
			var httpResponse = response as HttpWebResponse;
			if (httpResponse == null) {
				return false;
			}

			switch (httpResponse.StatusCode) {
			case HttpStatusCode.MovedPermanently:
			case HttpStatusCode.Found:
			case HttpStatusCode.SeeOther:
			case HttpStatusCode.TemporaryRedirect:
				// With no Location header, the result is still true and location stays null.
				if (httpResponse.Headers.AllKeys.Contains ("Location")) {
					location = httpResponse.Headers ["Location"];
				}
				return true;
			default:
				break;
			}
			return false;
		}

		protected virtual string CreateAuthorizationString ()
		{
			string usernamePassword = UserName + ":" + Password;
			// For example, UserName "u" and Password "p" give "u:p", which encodes to "dTpw".
			return Convert.ToBase64String (System.Text.Encoding.Default.GetBytes (usernamePassword));
		}

		public static string GetSession (WebResponse r)
		{
			var httpResponse = r as HttpWebResponse;
			if (httpResponse == null) {
				return null;
			}
			string[] cookies = httpResponse.Headers.GetValues ("Set-Cookie");
			if (cookies != null && cookies.Length > 0) {
				// The first header with a matching segment wins; within it, "JSESSIONID=abc;
				// Path=/" yields "abc".
				foreach (string c in cookies) {
					String sid =
						c.Split (';')
						.Where (x => x.StartsWith ("JSESSIONID="))
						.Select (x => x.Substring ("JSESSIONID=".Length))
						.FirstOrDefault ();
					if (sid != null) {
						return sid;
					}
				}
			}
			return null;
		}
	}
}
