/*
 * Truncates, rounds up and clamps DateTime values at a chosen TimePart, all built on
 * GetTruncateTick, which maps the named part to the tick unit whose remainder Truncate strips, so
 * that part and everything smaller is cleared.
 */
using System;

namespace VALTELIN.Common.Extensions
{
	public enum TimePart
	{
		Hour = 1,
		Minute = 2,
		Second = 3,
		Millisecond = 4,
	}

	public static class DateTimeExtension
	{
		/// <summary>
		/// Clamps to [min, max], comparing truncated copies when truncatePart is given: 10:00:00.7
		/// against min 10:00:00.9 at Millisecond compares equal and is returned unchanged, while an
		/// out-of-range value returns the truncated bound.
		/// </summary>
		public static DateTime CheckInRange(this DateTime @this, DateTime min, DateTime max, TimePart? truncatePart = null)
		{
			var backup = @this;

			if (truncatePart != null)
			{
				@this = @this.Truncate(truncatePart.Value);
				min = min.Truncate(truncatePart.Value);
				max = max.Truncate(truncatePart.Value);
			}

			if (@this < min) return min;
			if (@this > max) return max;
			return backup;
		}

		public static DateTime Truncate(this DateTime @this, TimePart truncatePart = TimePart.Millisecond)
		{
			var truncateTick = GetTruncateTick(truncatePart);
			return @this.AddTicks(-(@this.Ticks % truncateTick));
		}

		/// <summary>
		/// An already aligned value comes back unchanged; otherwise one unit is added, so
		/// 10:23:45.2 at Millisecond becomes 10:23:46.
		/// </summary>
		public static DateTime RoundUp(this DateTime @this, TimePart roundUpPart = TimePart.Millisecond)
		{
			var truncateTick = GetTruncateTick(roundUpPart);
			var truncatedDateTime = @this.Truncate(roundUpPart);
			if (@this == truncatedDateTime) return @this;
			return truncatedDateTime.AddTicks(truncateTick);
		}

		/// <summary>
		/// Undefined TimePart values give 0, which makes Truncate throw DivideByZeroException.
		/// </summary>
		public static long GetTruncateTick(this TimePart @this) => @this switch
		{
			TimePart.Millisecond => TimeSpan.TicksPerSecond,
			TimePart.Second => TimeSpan.TicksPerMinute,
			TimePart.Minute => TimeSpan.TicksPerHour,
			TimePart.Hour => TimeSpan.TicksPerDay,
			_ => 0L,
		};
	}
}
