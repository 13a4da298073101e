/*
 * Truncates a TimeSpan with the same units as DateTime Truncate; negative spans move toward zero,
 * so -90 seconds at Second becomes -1 minute.
 */
using System;

namespace VALTELIN.Common.Extensions
{
	public static class TimeSpanExtension
	{
		public static TimeSpan Truncate(this TimeSpan @this, TimePart truncatePart = TimePart.Millisecond)
		{
			var truncateTick = DateTimeExtension.GetTruncateTick(truncatePart);
			return TimeSpan.FromTicks(@this.Ticks - (@this.Ticks % truncateTick));
		}
	}
}
