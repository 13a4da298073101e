using global::SharpDX.MediaFoundation;
using VALTELIN.Common.Extensions;

namespace VALTELIN.Extensions.SharpDX.MediaFoundation
{
	/// <summary>
	/// Microsoft Media Foundation Extension.
	/// </summary>
	public static class MediaTypeExtension
	{
		/// <summary>
		/// サイズ情報 (Size2) を返します。
		/// </summary>
		/// <param name="this"></param>
		/// <param name="sizeGuid"></param>
		/// <returns></returns>
		/// <remarks>
		/// sizeGuid は
		/// MF_MT_FRAME_SIZE または
		/// MF_MT_FRAME_RATE_RANGE_MAX を指定することを想定しています。
		/// </remarks>
		public static (ulong packValue, global::SharpDX.Size2 value) GetSize(this MediaType @this, global::System.Guid sizeGuid)
		{
            // The 64-bit attribute packs width in the high 32 bits and height in the low 32 bits,
            // so a 1920x1080 frame reads back as Size2(1920, 1080); the raw packed value is
            // returned too so it can be written back unchanged.
            var packValue = @this.Get<ulong>(sizeGuid);
			return (packValue, new global::SharpDX.Size2((int)packValue.GetHigh(), (int)packValue.GetLow()));
		}

        public static (ulong packValue, Ratio value) GetRate(this MediaType @this, global::System.Guid rateGuid)
        {
            // Frame rates pack numerator high and denominator low, so 30000/1001 becomes Ratio {
            // Numerator = 30000, Denominator = 1001 }.
            var packValue = @this.Get<ulong>(rateGuid);
            return (packValue, new Ratio() { Numerator = (int)packValue.GetHigh(), Denominator = (int)packValue.GetLow() });
        }

        /// <summary>
        /// 上位・下位の値をまとめて設定します。
        /// </summary>
        /// <param name="this"></param>
        /// <param name="attributeGuid"></param>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <remarks>
        /// attributeGuid は
        /// MF_MT_FRAME_SIZE または
        /// MF_MT_FRAME_RATE_RANGE_MAX を指定することを想定しています。
        /// </remarks>
        public static void Set(this MediaType @this, global::System.Guid attributeGuid, uint high, uint low)
        {
            // The high word goes first, matching the order GetSize and GetRate unpack: width or
            // numerator high, height or denominator low.
            var pack = IntegerExtension.Pack(high, low);
            @this.Set(attributeGuid, pack);
		}
	}
}
