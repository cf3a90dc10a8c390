using System;

namespace Utilities
{
	public class DateTimeUtils
	{
		public static DateTime ConvertJavaDateTime(long javaVal)
		{
			DateTime gregorianCalendarStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return gregorianCalendarStart.Add(new TimeSpan(javaVal * TimeSpan.TicksPerMillisecond)).ToUniversalTime();
		}

		public static long ConvertCSharpDateTime(DateTime csVal)
		{
			DateTime gregorianCalendarStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return (csVal.ToUniversalTime() - gregorianCalendarStart).Ticks / TimeSpan.TicksPerMillisecond;
		}
	}
}
