/*
 * Turns settings objects into indented JSON files named after a key and reads them back, leaving
 * the actual file access to subclasses through WriteTextFile and ReadTextFile.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace VALTELIN.Common.Settings
{
    public abstract class JsonNetSettingsStoreBase : ISettingsStorage
    {
        /// <summary>
        /// Omits nulls and default values when writing, and when reading fills in members that
        /// declare a DefaultValue; Json.NET trace output goes to TraceUtilWriter.
        /// </summary>
        private readonly static JsonSerializerSettings s_Setting = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            TraceWriter = new TraceUtilWriter(),
        };
        private const string m_FileExtention = ".config.json";

        public void Save<T>(string key, T settings)
        {
            var filename = key + m_FileExtention;
            var json = JsonConvert.SerializeObject(settings, s_Setting);
            this.WriteTextFile(filename, json);
        }

        public T Load<T>(string key) where T : new()
        {
            var filename = key + m_FileExtention;
            var json = this.ReadTextFile(filename);
            // Missing or empty content is deserialized from "{}", so the new object gets those
            // populated defaults rather than a bare new T(); for example, key "AppSettings" reads
            // AppSettings.config.json.
            if (string.IsNullOrEmpty(json))
            {
                TraceUtil.Debug(new StackTrace(true), "Create new {0}.", key);
                return JsonConvert.DeserializeObject<T>("{}", s_Setting);
            }
            else
            {
                return JsonConvert.DeserializeObject<T>(json, s_Setting);
            }
        }

        protected abstract void WriteTextFile(string filename, string contents);
        protected abstract string ReadTextFile(string filename);
    }
}
