/*
 * Serializes objects to JSON with shared Newtonsoft settings (camelCase names, ISO dates in UTC,
 * indented output, nulls left out unless asked for) and reads JSON back after percent-unescaping
 * it. Escape and Unescape form the percent-encoding pair, so text passed to Deserialize should be
 * escaped first or contain no percent sequences.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Text;

namespace Utilities
{
	public static class SerializationUtil
	{
		public static readonly JsonSerializerSettings DEFAULT_JSON_SETTINGS = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore,
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			DateFormatHandling = DateFormatHandling.IsoDateFormat,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
			Formatting = Newtonsoft.Json.Formatting.Indented,
		};

		public static readonly JsonSerializerSettings INCLUDE_NULL_JSON_SETTINGS = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Include,
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			DateFormatHandling = DateFormatHandling.IsoDateFormat,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
			Formatting = Newtonsoft.Json.Formatting.Indented,
		};

		/// <summary>
		/// Returns a fresh instance with the same values as DEFAULT_JSON_SETTINGS, so a caller can
		/// change settings without altering the shared object.
		/// </summary>
		public static JsonSerializerSettings CreateNewDefaultSettings()
		{
			return new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				DateFormatHandling = DateFormatHandling.IsoDateFormat,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				Formatting = Newtonsoft.Json.Formatting.Indented,
			};
		}

		public static string Serialize(this object value, bool includeNull = false)
		{
			return includeNull ? JsonConvert.SerializeObject(value, INCLUDE_NULL_JSON_SETTINGS) :
				JsonConvert.SerializeObject(value, DEFAULT_JSON_SETTINGS);
		}

		public static T Deserialize<T>(this string value)
		{
			// Reads with Newtonsoft's default settings, not the settings defined above.
			return JsonConvert.DeserializeObject<T>(Unescape(value));
		}

		/// <summary>
		/// obj only lets the compiler infer T; its value is not used.
		/// </summary>
		public static T Deserialize<T>(this string value, T obj)
		{
			return JsonConvert.DeserializeObject<T>(Unescape(value));
		}

		public static string Escape(string value)
		{
			StringBuilder sb = new StringBuilder();
			int start = 0;
			// Example: 12000 characters go out as chunks of 5000, 5000 and 2000 characters, each
			// escaped separately and then joined.
			while (value.Length - start > 5000)
			{
				// a chunk must not end between the two halves of a surrogate pair
				int length = char.IsHighSurrogate(value[start + 4999]) ? 4999 : 5000;
				sb.Append(Uri.EscapeDataString(value.Substring(start, length)));
				start += length;
			}
			sb.Append(Uri.EscapeDataString(value.Substring(start)));
			return sb.ToString();
		}

		public static string Unescape(string value)
		{
			// unescaping has no length limit; chunks would split escape sequences
			return Uri.UnescapeDataString(value);
		}
	}
}
