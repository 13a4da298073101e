/*
 * Splits a 64-bit value into its upper and lower 32-bit halves and packs them back; Pack(1, 2)
 * gives 0x0000000100000002.
 */
namespace VALTELIN.Common.Extensions
{
	public static class IntegerExtension
	{
		public static uint GetHigh(this ulong @this) => (uint)(@this >> 32);

		public static uint GetLow(this ulong @this) => (uint)(@this & 0xFFFFFFFF);

		public static ulong Pack(uint high, uint low) => ((ulong)high << 32) + low;
	}
}
