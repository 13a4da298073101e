/*
 * Compares two doubles within a tolerance of 1e-6. RatioDisplayConverter also calls the static
 * ValueEquals directly.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VALTELIN.ViewModels
{
    /// <summary>
    /// 倍率の値を比較するコンパレータです。
    /// </summary>
    public sealed class ValueEqualityConverter : IValueConverter
    {
        /// <summary>
        /// 誤差許容値
        /// </summary>
        private const double EPSILON = 1e-6;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both value and parameter are unboxed as double, so a parameter of any other type,
            // such as a string, throws InvalidCastException.
            return ValueEqualityConverter.ValueEquals((double)value, (double)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 倍率の値を等しいかどう判断する
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static bool ValueEquals(double x, double y)
        {
            // Values like 0.0100000001 and 0.01 count as equal, which avoids exact-equality misses
            // on computed ratios.
            return Math.Abs(x - y) < ValueEqualityConverter.EPSILON;
        }
    }
}
