/*
 * Builds and throws exceptions and tags them with enum keys in Exception.Data, so callers can
 * later test for one key or for any key of an enum type.
 */
using System;
using System.Linq;

namespace VALTELIN.Common.Extensions
{
	public static class ExceptionExtension
	{
		public static void ThrowWrappedException(this Exception @this, string message, bool isBaseExceptionMessage = true)
		{
			var detailMessage = isBaseExceptionMessage ? @this.GetBaseException().Message : @this.Message;
			throw new Exception(message.AppendDetailMessage(detailMessage), @this);
		}

		public static void ThrowException<TEnum>(this string @this, TEnum key) where TEnum : Enum
		{
			var exception = new Exception(@this);
			exception.SetKey(key);
			throw exception;
		}

		/// <summary>
		/// Null or empty detail leaves the text unchanged.
		/// </summary>
		public static string AppendDetailMessage(this string @this, string detailMessage = null) => string.IsNullOrEmpty(detailMessage)
			? @this
			: $@"{@this}{Environment.NewLine}{Environment.NewLine}{detailMessage}";

		/// <summary>
		/// Setting the same key again overwrites true; only the key's presence is ever checked.
		/// </summary>
		public static void SetKey<TEnum>(this Exception @this, TEnum key) where TEnum : Enum => @this.Data[key] = true;

		public static bool IsMatchKeyType<TEnum>(this Exception @this) where TEnum : Enum => @this.Data.Keys.OfType<TEnum>().Any();

		public static bool IsMatchKey<TEnum>(this Exception @this, TEnum key) where TEnum : Enum => @this.Data.Keys.OfType<TEnum>().Contains(key);
	}
}
