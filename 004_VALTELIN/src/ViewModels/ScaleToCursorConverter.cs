using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;

namespace VALTELIN.ViewModels
{
	/// <summary>
    /// 転換カーソル
	/// </summary>
	public sealed class ScaleToCursorConverter : IValueConverter
	{
		/// <summary>
		/// 変換
		/// </summary>
		/// <param name="value">値</param>
		/// <param name="targetType">ターゲットタイプ</param>
		/// <param name="parameter">パラメータ</param>
		/// <param name="culture">カルチャ</param>
		/// <returns>結果</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value must be a boxed int; a double scale would throw InvalidCastException here.
			var scale = (int)value;

			// At 2x zoom or more, the hand cursor hints that the video can be panned.
			if(scale >= 2)
			{
				return Cursors.Hand;
			}
			return Cursors.Arrow;
		}

		/// <summary>
		/// 変換
		/// </summary>
		/// <param name="value">値</param>
		/// <param name="targetType">ターゲットタイプ</param>
		/// <param name="parameter">パラメータ</param>
		/// <param name="culture">カルチャ</param>
		/// <returns>結果</returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
