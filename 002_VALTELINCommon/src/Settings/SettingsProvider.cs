/*
 * Loads and saves settings objects by type through an ISettingsStorage, using the type's simple
 * name as the storage key and keeping one cached instance per type. GetSettings reads through the
 * cache, SaveSettings updates the cache before writing, and ResetToDefaults writes a new instance
 * and then forces a reload.
 */
using System;
using System.Collections.Generic;

namespace VALTELIN.Common.Settings
{
    /// <summary>
    /// アプリケーション設定の読み書きを行います。この設定ファイルのファイルパスにはアセンブリ名が含まれているため、
    /// 同一環境下であっても、EXEごとにアプリケーション設定を持つことが出来ます。
    /// </summary>
    public class SettingsProvider : ISettingsProvider
    {
        public SettingsProvider(ISettingsStorage repository = null)
        {
            if (repository != null)
            {
                m_Repository = repository;
            }
            else
            {
                // Without an injected store, files go under the machine-wide CommonApplicationData
                // folder in a company and product subfolder.
                m_Repository = new SpecialFolderSettingsStore(Environment.SpecialFolder.CommonApplicationData, "Lormetix Data Service", "VALTELIN");
            }
        }

        /// <summary>
        /// 指定された型に対応するアプリケーション設定オブジェクトを取得します。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <param name="reload">true: 再読み込み; false: キャッシュがあればキャッシュを返す。</param>
        /// <returns>設定オブジェクトを返します。</returns>
        public T GetSettings<T>(bool reload = false) where T : new()
        {
            var type = typeof(T);
            if (!reload && m_Cache.ContainsKey(type)) { return (T)m_Cache[type]; }

            var key = GetKey<T>();
            var settings = m_Repository.Load<T>(key);
            m_Cache[typeof(T)] = settings;

            // 型が値型でなく null の場合は、新規に型引数で指定された型のデフォルトインスタンスを作成して、返し値とする。
            if (!typeof(T).IsValueType && settings == null) { return new T(); }

            return settings;
        }

        /// <summary>
        /// 指定されたオブジェクトをアプリケーション設定として保存します。その予めキャッシュしておきます。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <param name="settings">保存対象のオブジェクト</param>
        public void SaveSettings<T>(T settings)
        {
            m_Cache[typeof(T)] = settings;

            var key = GetKey<T>();
            m_Repository.Save(key, settings);
        }

        /// <summary>
        /// アプリケーション設定を既定値に戻します。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <returns>既定値の状態で再生成されたオブジェクトを返します。</returns>
        public T ResetToDefaults<T>() where T : new()
        {
            var key = GetKey<T>();
            m_Repository.Save(key, new T());
            // Reloading reads back what the store actually saved, so the returned object and the
            // cache hold the deserialized defaults, not just the in-memory new T().
            return GetSettings<T>(true);
        }

        public TSettingsStorage GetSettingsStorage<TSettingsStorage>() where TSettingsStorage : ISettingsStorage
        {
            // This is a direct cast: asking for a store type other than the one in use throws
            // InvalidCastException.
            return (TSettingsStorage)m_Repository;
        }

        private static string GetKey<T>()
        {
            var type = typeof(T);
            // Only the short name is used, so types with the same name in different namespaces
            // share one stored entry.
            return type.Name;
        }

        private readonly ISettingsStorage m_Repository;
        private readonly Dictionary<Type, object> m_Cache = new Dictionary<Type, object>();
    }
}
