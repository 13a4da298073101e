using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VALTELIN.ViewModels
{
	/// <summary>
    /// ブールからグリッド長への変換
	/// </summary>
	public sealed class BooleanToGridLengthConverter : IValueConverter
	{
		/// <summary>
        /// 変換
		/// </summary>
		/// <param name="value">値</param>
		/// <param name="targetType">タイプ</param>
		/// <param name="parameter">パラメータ</param>
		/// <param name="culture">言語</param>
		/// <returns>グリッド長</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if(value is Boolean && (Boolean)value)
			{
				// Checks, in order: a GridLength passes through, then a number means pixels, then
				// any text containing * becomes a star size, else Auto.
				if (parameter is GridLength)
				{
					return (GridLength)parameter;
				}

				// A null parameter reads as empty text, which gives Auto.
				var parameterString = parameter?.ToString() ?? string.Empty;
				double pixel;
				if( double.TryParse( parameterString, out pixel ) )
				{
					return new GridLength(pixel, GridUnitType.Pixel);
				}

				if( parameterString.Contains( "*" ) )
				{
					// The star weight is the number before the *, so "*" gives 1* and "3*" gives 3*.
					double star;
					return new GridLength(double.TryParse(parameterString.TrimEnd('*'), out star) ? star : 1, GridUnitType.Star);
				}

				return new GridLength(1, GridUnitType.Auto);
			}
			// A false or non-bool value collapses the row or column to zero pixels.
			return new GridLength(0, GridUnitType.Pixel);
		}

		/// <summary>
        /// 変換
		/// </summary>
		/// <param name="value">値</param>
		/// <param name="targetType">ターゲットタイプ</param>
		/// <param name="parameter">パラメータ</param>
		/// <param name="culture">言語</param>
		/// <returns>結果</returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Star and Auto lengths count as true; pixel lengths count as true only when greater
			// than zero.
			return value is GridLength
				&& (((GridLength)value).IsAbsolute == false || ((GridLength)value).Value > 0);
		}
	}
}
