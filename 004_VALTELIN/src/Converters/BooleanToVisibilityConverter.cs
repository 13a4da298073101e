using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VALTELIN.Converters
{
	/// <summary>
	/// Convert a boolean value to visibility value
	/// </summary>
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public sealed class BooleanToVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Returns the False Value (Collapsed | Hidden)
		/// Default: Collapsed
		/// </summary>
		public Visibility FalseValue
		{
			get; set;
		} = Visibility.Collapsed;

		/// <summary>
		/// Invert the boolean value
		/// </summary>
		public bool IsNot
		{
			get; set;
		}

		/// <summary>
		/// Convert a boolean value to visibility value
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything that is not a bool, including null, counts as false, so an unset binding
			// shows FalseValue unless IsNot is set.
			bool temp = value is bool && (bool)value;

			if (IsNot)
			{
				temp = !temp;
			}

			// Only true maps to Visible; false maps to whichever of Collapsed or Hidden FalseValue
			// holds.
			return temp ? Visibility.Visible : FalseValue;
		}

		/// <summary>
		/// Convert a visibility value to boolean value
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Both Hidden and Collapsed read back as false, so the round trip never restores which
			// one was used.
			bool temp = false;

			if (value is Visibility)
			{
				temp = (Visibility)value == Visibility.Visible;
			}

			// IsNot is applied after the comparison, so the inversion mirrors Convert.
			if (IsNot)
			{
				temp = !temp;
			}

			return temp;
		}
	}
}
