/*
 * Converts between millisecond counts since the Unix epoch and UTC DateTime values; converting
 * back to milliseconds drops any sub-millisecond ticks by integer division.
 */
using System;

namespace Utilities
{
	public class DateTimeUtils
	{
		public static DateTime ConvertJavaDateTime(long javaVal)
		{
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return unixEpoch.Add(new TimeSpan(javaVal * TimeSpan.TicksPerMillisecond)).ToUniversalTime();
		}

		public static long ConvertCSharpDateTime(DateTime csVal)
		{
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return (csVal.ToUniversalTime() - unixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
		}
	}
}
