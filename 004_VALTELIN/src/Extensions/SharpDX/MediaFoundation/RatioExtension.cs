using global::SharpDX.MediaFoundation;

namespace VALTELIN.Extensions.SharpDX.MediaFoundation
{
	/// <summary>
	/// MediaFoundation の Ratio 構造体の拡張メソッドを定義するクラスです。
	/// </summary>
	public static class RatioExtension
	{
		/// <summary>
		/// Ratio構造体に指定された値を返します。
		/// </summary>
		/// <param name="this"><see cref="Ratio"/>構造体.</param>
		/// <returns>Ratio構造体に指定された値。</returns>
		public static float GetValue(this Ratio @this)
		{
			// Float division, so 30000/1001 gives about 29.97; a zero denominator gives infinity
			// or NaN rather than throwing.
			return (float)@this.Numerator / (float)@this.Denominator;
		}
	}
}
