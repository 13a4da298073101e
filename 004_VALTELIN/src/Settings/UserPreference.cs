/*
 * Serializable user settings with password helpers: password hashes, a video password kept
 * encrypted, cache and report periods, and the RPC port and retry count. Hashing reads the entry
 * assembly's GuidAttribute, and encryption and decryption key on its GUID, so stored values depend
 * on that attribute staying the same.
 */
using VALTELIN.Common.Hash;
using VALTELIN.Common.Security;
using VALTELIN.Common.Settings;
using VALTELIN.Rpc.Client;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace VALTELIN.Settings
{
    [DataContract]
    internal class UserPreference
    {
        // オンライン認証時に登録する物
        // ・認証済みのハッシュ化済みパスワード

        #region   パスワードハッシュ化文字列 (SHA512)

        private string m_HashedPassword;
        [DataMember]
        public string HashedPassword
        {
            get { return m_HashedPassword; }
            set
            {
                bool overUpgrade = false;
                // With overUpgrade false, the setter stores the value as given, including null.
                m_HashedPassword = (overUpgrade && value == null) ? GetHashedPassword("password") : value;
            }
        }

        #endregion
        #region  WMV用にハッシュ化した物 (SHA512)

        [DataMember]
        [DefaultValue("")]
        public string HashedPasswordWmv { get; set; }

        #endregion

        #region  動画暗号化 パスワード　ハッシュ化

        [DataMember]
        [DefaultValue(null)]
        public string EncryptedPasswordVideo { get; set; }
        public string PasswordVideo
        {
            // Gives an empty string when nothing is stored; otherwise it decrypts with the entry
            // assembly's GUID.
            get { return EncryptedPasswordVideo != null ? DecryptPassword(EncryptedPasswordVideo) : ""; }
        }

        #endregion

        #region   縮小図データのキャッシュ有効期間

        [DataMember]
        [DefaultValue(typeof(TimeSpan), "30.00:00:00")]
        public TimeSpan MapTileImageCacheExpiration { get; set; }

        #endregion

        #region  動作レポート作成時の、過去データ有効日数

        [DataMember]
        [DefaultValue(4)]
        public int PastDayCountInReportFile { get; set; }

        #endregion

        #region  動作レポート 送信先接続情報

        private int m_ServicePortNo;
        [DataMember]
        public int ServicePortNo
        {
            get { return m_ServicePortNo; }
            // A value of 0 or below, such as -1, is replaced by
            // ServiceCaller.DefaultServicePortNo.
            set { m_ServicePortNo = value > 0 ? value : ServiceCaller.DefaultServicePortNo; }
        }

        private int m_ServiceRetryCount;
        [DataMember]
        public int ServiceRetryCount
        {
            get { return m_ServiceRetryCount; }
            // Likewise, a retry count of 0 or below becomes
            // ServiceCaller.DefaultServiceRetryCount.
            set { m_ServiceRetryCount = value > 0 ? value : ServiceCaller.DefaultServiceRetryCount; }
        }

        #endregion

        #region ハッシュ計算等

        public static string GetHashedPassword(string password)
        {
            // Passes the ToString of the entry assembly's first GuidAttribute, the number 10 and
            // the password to GetHashData; First throws if there is no such attribute.
            return PasswordHash.GetHashData(Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false).First().ToString(),
                10, password);
        }

        public static string EncryptPassword(string password)
        {
            // EncryptPassword and DecryptPassword use the same GUID bytes, so text encrypted here
            // decrypts only under the same entry assembly GUID.
            return Protect.EncryptPassword(password, GetAssemblyGuid().ToByteArray());
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            return Protect.DecryptPassword(encryptedPassword, GetAssemblyGuid().ToByteArray());
        }

        public static Guid GetAssemblyGuid(Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetEntryAssembly();
            // First throws InvalidOperationException when the assembly has no GuidAttribute.
            return new Guid(assembly.GetCustomAttributes<GuidAttribute>().First().Value);
        }

        #endregion
    }

}
