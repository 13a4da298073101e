using System;
using System.Globalization;
using System.Windows.Data;

namespace VALTELIN.ViewModels
{
	/// <summary>
    /// 変化率のコンバーター
	/// </summary>
	public sealed class RatioDisplayConverter : IValueConverter
	{
        /// <summary>
        /// 変換
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
		public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
		{
			var num = (double)value;

			// 0.01 is checked first and shown as x-1, before the general fraction branch would
			// render it as x1/100.
			if (ValueEqualityConverter.ValueEquals(num, 0.01))
			{
				return $"x-1";
			}
			else if (ValueEqualityConverter.ValueEquals(num, 1.0))
			{
				return $"x1";
			}
			else if (num > 1)
			{
				// Truncates to an integer, so 1.5 shows as x1 and 2.9 shows as x2.
				return $"x{(int)num}";
			}
            else if (num > 0)
            {
				// Shows the reciprocal truncated, so 0.5 shows as x1/2 and 0.3 shows as x1/3.
				return $"x1/{(int)(1 / num)}";
			}
			else
			{
				// Zero and negative rates show nothing.
				return $"";
			}
		}

        /// <summary>
        /// 逆変換
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, Object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
