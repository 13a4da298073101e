using VALTELIN.Common;
using VALTELIN.Common.Security;
using VALTELIN.Common.Settings;
using System;
using System.Configuration;
using System.Diagnostics;
using SettingsProvider = VALTELIN.Common.Settings.SettingsProvider;

namespace VALTELIN.Settings
{
    /// <summary>
    /// Each settings section is read from the store under CommonApplicationData only on first
    /// access. Only sections that were accessed are saved.
    /// </summary>
    internal static class AppSettings
    {
        #region アプリケーションの各種設定

        public static string FolderPath
        {
            get { return sSettingsProvider.Value.GetSettingsStorage<SpecialFolderSettingsStore>().SettingFolderPath; }
        }
        public static FileInput FileInput { get { return sFileInputSetting.Value; } }
        public static LocalInput LocalInput { get { return sLocalInputSetting.Value; } }
        public static FileExport FileExport { get { return sFileExportSetting.Value; } }
        public static UserPreference UserPreference { get { return sUserPreferenceSetting.Value; } }

        #endregion

        #region  アプリケーション設定ファイル記載のビデオファイル暗号化方式

        // ビデオファイルの暗号化方式
        private static FileEncryptKind? m_VideoFileEncryptKind = null;
        public static FileEncryptKind VideoFileEncryptKind
        {
            get
            {
                if (!m_VideoFileEncryptKind.HasValue)
                {
                    FileEncryptKind result;
                    // Case-insensitive parse of the app.config value. A missing or unknown value
                    // falls back to Normal. The result is cached for the process lifetime, so a
                    // config change needs a restart.
                    if (!Enum.TryParse(ConfigurationManager.AppSettings["VideoFileEncryptKind"], true, out result))
                    {
                        result = FileEncryptKind.Normal;
                    }
                    m_VideoFileEncryptKind = result;
                }
                return m_VideoFileEncryptKind.Value;
            }
        }

        #endregion

        #region アプリケーションの各種設定づを保存

        #region 保存

        /// <summary>
        /// Returns true when the provider was never created. Otherwise each section is saved
        /// independently: a failure is traced and makes the result false without stopping the
        /// remaining saves.
        /// </summary>
        public static bool Save()
        {
            StackTrace st = new StackTrace(true);
            TraceUtil.Trace(st);

            // Checking IsValueCreated keeps Save from creating the provider just to save nothing.
            if (!sSettingsProvider.IsValueCreated || sSettingsProvider.Value == null)
            {
                // 一度も参照されていない 又は 正常な起動前
                return true;
            }
            bool result = true;

            // 設定クラスを保存（生成済みの物のみ）
            if (sFileInputSetting.IsValueCreated && sFileInputSetting.Value != null)
            {
                try
                {
                    sSettingsProvider.Value.SaveSettings(sFileInputSetting.Value);
                }
                catch (Exception e)
                {
                    TraceUtil.Exception(st, e, "Saving FileInputSetting is failed.");
                    result = false;
                }
            }
            if (sLocalInputSetting.IsValueCreated && sLocalInputSetting.Value != null)
            {
                try
                {
                    sSettingsProvider.Value.SaveSettings(sLocalInputSetting.Value);
                }
                catch (Exception e)
                {
                    TraceUtil.Exception(st, e, "Saving LocalFileSetting is failed.");
                    result = false;
                }
            }
            if (sFileExportSetting.IsValueCreated && sFileExportSetting.Value != null)
            {
                try
                {
                    sSettingsProvider.Value.SaveSettings(sFileExportSetting.Value);
                }
                catch (Exception e)
                {
                    TraceUtil.Exception(st, e, "Saving FileExportSetting is failed.");
                    result = false;
                }
            }
            if (sUserPreferenceSetting.IsValueCreated && sUserPreferenceSetting.Value != null)
            {
                try
                {
                    sSettingsProvider.Value.SaveSettings(sUserPreferenceSetting.Value);
                }
                catch (Exception e)
                {
                    TraceUtil.Exception(st, e, "Saving UserPreference is failed.");
                    result = false;
                }
            }

            return result;
        }

        #endregion

        #region 設定格納先

        /// <summary>
        /// Every section's Lazy reads this provider, so first access to any section also creates
        /// the provider.
        /// </summary>
        private static readonly Lazy<SettingsProvider> sSettingsProvider = new Lazy<SettingsProvider>(() =>
        {
            return new SettingsProvider(new SpecialFolderSettingsStore(Environment.SpecialFolder.CommonApplicationData, "Lormetix Data Service", "VALTELIN"));
        });

        #endregion

        #region 保存対象設定

        private static readonly Lazy<FileInput> sFileInputSetting
            = new Lazy<FileInput>(() => { return sSettingsProvider.Value.GetSettings<FileInput>(false); });

        private static readonly Lazy<LocalInput> sLocalInputSetting
            = new Lazy<LocalInput>(() => { return sSettingsProvider.Value.GetSettings<LocalInput>(false); });

        private static readonly Lazy<FileExport> sFileExportSetting
            = new Lazy<FileExport>(() => { return sSettingsProvider.Value.GetSettings<FileExport>(false); });

        private static readonly Lazy<UserPreference> sUserPreferenceSetting
            = new Lazy<UserPreference>(() => { return sSettingsProvider.Value.GetSettings<UserPreference>(false); });

        #endregion

        #endregion
    }
}
