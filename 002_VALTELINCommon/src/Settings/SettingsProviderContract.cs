using System;
using System.Diagnostics.Contracts;

namespace VALTELIN.Common.Settings
{
    /// <summary>
    /// Code Contracts class that states the preconditions of ISettingsProvider; its method bodies
    /// are placeholders that are never executed.
    /// </summary>
    [ContractClassFor(typeof(ISettingsProvider))]
    abstract class SettingsProviderContract : ISettingsProvider
    {
        /// <summary>
        /// 指定された型に対応するアプリケーション設定オブジェクトを取得します。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <param name="reload">true: 再読み込み; false: キャッシュがあればキャッシュを返す。</param>
        /// <returns>設定オブジェクトを返します。</returns>
        public T GetSettings<T>(bool reload = false) where T : new() { return default(T); }

        /// <summary>
        /// 指定されたオブジェクトをアプリケーション設定として保存します。その予めキャッシュしておきます。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <param name="settings">保存対象のオブジェクト</param>
        public void SaveSettings<T>(T settings)
        {
            // Null is rejected only for reference types, because a value type can never be null.
            Contract.Requires<ArgumentNullException>(typeof(T).IsValueType || settings != null);
        }

        /// <summary>
        /// アプリケーション設定を既定値に戻します。
        /// </summary>
        /// <typeparam name="T">型引数</typeparam>
        /// <returns>既定値の状態で再生成されたオブジェクトを返します。</returns>
        public T ResetToDefaults<T>() where T : new() { return default(T); }
    }
}
