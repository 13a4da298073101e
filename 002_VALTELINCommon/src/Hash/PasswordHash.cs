using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VALTELIN.Common.Hash
{
    /// <summary>データを暗号化して取り出すことができないハッシュアクセスを行います。</summary>
    /// <remarks>
    /// ソルトに関して詳しくは Wikipedia 等を参照してください。
    /// 処理内容は <c>ハッシュ( 静的なソルト + ハッシュ(生データ + 動的なソルト) )</c> です。
    /// 今回は動的なソルトとして「生データ」を/「ハッシュ(生データ」として利用しています。
    /// 時間が経過してもハッシュされた「ハッシュ(生データ」が一定であるためマッチング ( 照合・特定 ) のために
    /// 利用することが出来ます。
    /// </remarks>
    public static class PasswordHash
    {
        /// <summary>ハッシュ化を行います。</summary>
        /// <remarks>
        /// ソルトに関して詳しくは Wikipedia 等を参照してください。
        /// 処理内容は <c>ハッシュ( 静的なソルト + ハッシュ(生データ + 動的なソルト) )</c> です。
        /// 今回は動的なソルトとして「生データ」を利用しています。
        /// </remarks>
        /// <param name="salt">ハッシュに使用するソルト(静的)</param>
        /// <param name="stretch">ストレッチング回数</param>
        /// <param name="password">対象となる文字列(データ)</param>
        /// <returns>ハッシュ化した文字列</returns>
        public static string GetHashData(string salt, int stretch, string password)
        {
            // Computes H(H(salt) + previous) repeated `stretch` times, starting from the raw
            // password; a stretch of 0 returns the password unchanged.
            var hashed_salt = ComputeHash(salt);
            //http://security.stackexchange.com/questions/16311/salting-before-or-after-hashing
            return Enumerable.Repeat(0, stretch).Aggregate(seed: password, func: (current, _) => ComputeHash(hashed_salt + current));
        }

        /// <summary>SHA512 でのハッシュ化を行います。</summary>
        /// <param name="input">ハッシュ化対象の文字列</param>
        /// <returns>ハッシュ化した文字列</returns>
        private static string ComputeHash(string input)
        {
            // The SHA512 instance is not disposed here.
            return Convert.ToBase64String(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        /// <summary>MD5 & SHA256 でのハッシュ化を行います。</summary>
        /// <param name="password">ハッシュ化対象の文字列</param>
        /// <returns>ハッシュ化した文字列</returns>
        public static string ToEncryptKey(string password, bool isEnhance = true)
        {
            // An empty password maps to an empty key, so ffmpeg would receive an empty key
            // argument; EncryptFile and DecryptFile reject it before this point.
            if (string.IsNullOrEmpty(password)) { return string.Empty; }
            if (isEnhance) { password = ToEncryptPassword(password); }

            using (var crypto = new MD5CryptoServiceProvider())
            {
                var data = Encoding.UTF8.GetBytes(password);
                // Output is 32 lowercase hex characters (16 bytes), the length ffmpeg expects for
                // an AES-128 key.
                return PasswordHash.ToHexString(crypto.ComputeHash(data));
            }
        }

        /// <summary>強化SHA256 でのハッシュ化を行います。</summary>
        /// <param name="password">ハッシュ化対象の文字列</param>
        /// <returns>ハッシュ化した文字列</returns>
        public static string ToEncryptPassword(string password)
        {
            var buffer = Encoding.UTF8.GetBytes(password);

            using (var cryptoSha256 = new SHA256Managed())
            {
                // Returns 64 lowercase hex characters, which are then hashed again by
                // ToEncryptKey.
                return PasswordHash.ToHexString(cryptoSha256.ComputeHash(buffer));
            }
        }

        public static string ToHexString(params byte[] dataBytes)
        {
            // Example: bytes {0xAB, 0x01} give "ab01".
            return BitConverter.ToString(dataBytes).Replace("-", string.Empty).ToLower();
        }
    }
}
