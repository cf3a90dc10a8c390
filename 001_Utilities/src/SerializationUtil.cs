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

		public static string Serialize(object value, bool includeNull = false)
		{
			return includeNull ? JsonConvert.SerializeObject(value, INCLUDE_NULL_JSON_SETTINGS) :
				JsonConvert.SerializeObject(value, DEFAULT_JSON_SETTINGS);
		}

		public static T Deserialize<T>(string value)
		{
			return JsonConvert.DeserializeObject<T>(Unescape(value));
		}

		public static T Deserialize<T>(string value, T obj)
		{
			return JsonConvert.DeserializeObject<T>(Unescape(value));
		}

		public static string Escape(string value)
		{
			StringBuilder sb = new StringBuilder();
			int repeats = value.Length / 5000;
			for (int i = 0; i < repeats; i++)
			{
				sb.Append(Uri.EscapeDataString(value.Substring(i * 5000, 5000)));
			}
			sb.Append(Uri.EscapeDataString(value.Substring(repeats * 5000)));
			return sb.ToString();
		}

		public static string Unescape(string value)
		{
			StringBuilder sb = new StringBuilder();
			int repeats = value.Length / 5000;
			for (int i = 0; i < repeats; i++)
			{
				sb.Append(Uri.UnescapeDataString(value.Substring(i * 5000, 5000)));
			}
			sb.Append(Uri.UnescapeDataString(value.Substring(repeats * 5000)));
			return sb.ToString();
		}
	}
}
