/*
 * Serializes and deserializes JSON with Newtonsoft.Json, building fresh settings on each call so
 * property names are kept as declared, camel-cased or snake-cased, with optional indentation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VALTELIN.Common.Extensions
{
	public enum WordCaseKind
	{
		None,
		Camel,
		Snake,
	}

	public static class JsonExtension
	{
		public static string SerializeJson(this object @this, WordCaseKind wordCaseKind = WordCaseKind.None, bool isIndent = false)
		{
			// A null object gives null rather than the JSON text null.
			if (@this == null) return null;

			var settings = CreateSerializerSettings(wordCaseKind, isIndent);
			return JsonConvert.SerializeObject(@this, settings);
		}

		public static TObject DeserializeJson<TObject>(this string @this, WordCaseKind wordCaseKind = WordCaseKind.None) where TObject : class
		{
			// Null or empty text gives null instead of a parse error; TObject is limited to
			// classes so that null can be returned.
			if (string.IsNullOrEmpty(@this)) return null;

			var settings = CreateSerializerSettings(wordCaseKind, isIndent: false);
			return JsonConvert.DeserializeObject<TObject>(@this, settings);
		}

		public static JsonSerializerSettings CreateSerializerSettings(WordCaseKind wordCaseKind = WordCaseKind.None, bool isIndent = false) => new JsonSerializerSettings
		{
			ContractResolver = CreateContractResolver(wordCaseKind),
			Formatting = isIndent ? Formatting.Indented : Formatting.None,
		};

		/// <summary>
		/// Camel returns the dedicated camel-case resolver, Snake puts a snake_case naming strategy
		/// on a default resolver, and None keeps the declared names.
		/// </summary>
		public static DefaultContractResolver CreateContractResolver(WordCaseKind wordCaseKind = WordCaseKind.None)
		{
			if (wordCaseKind == WordCaseKind.Camel) return new CamelCasePropertyNamesContractResolver();

			var resolver = new DefaultContractResolver();
			if (wordCaseKind == WordCaseKind.Snake) resolver.NamingStrategy = new SnakeCaseNamingStrategy();
			return resolver;
		}
	}
}
