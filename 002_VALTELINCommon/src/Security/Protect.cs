/*
 * Protects passwords with Windows DPAPI and protects files in two ways: a legacy AES-CBC container
 * built here when the kind is FileEncryptKind.Old, and otherwise a run of the bundled ffmpeg with
 * common-encryption options and a hex key from PasswordHash.ToEncryptKey. A file must be decrypted
 * with the kind used to encrypt it, since the kind picks both the format and the key derivation.
 * UnprotectVideoFile stands apart: it copies a file and may patch one header byte.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using VALTELIN.Common.Hash;

namespace VALTELIN.Common.Security
{
    /// <summary>Provides helper methods for encrypting and decrypting passwords.</summary>
    public static class Protect
    {
        /// <summary>
        /// Keys under which decryption failures store ffmpeg's exit code and error text in
        /// Exception.Data.
        /// </summary>
        public static readonly string ExceptionDataKeyFfmpegExitCode = "FfmpegExitCode";
        public static readonly string ExceptionDataKeyFfmpegError = "FfmpegError";

        /// <summary>
        /// Recomputed on each access from the entry assembly's folder plus FFMpeg\ffmpeg.exe.
        /// </summary>
        public static string FFmpegFilePath => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "FFMpeg", "ffmpeg.exe");

        /// <summary>パスワードを暗号化します。</summary>
        /// <returns>暗号化した文字列</returns>
        public static string EncryptPassword(string password, byte[] entropyBytes)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            // LocalMachine scope lets any account on this machine decrypt the result with the same
            // entropy bytes; other machines cannot decrypt it.
            byte[] encryptPasswordBytes = ProtectedData.Protect(passwordBytes, entropyBytes, DataProtectionScope.LocalMachine);

            return Convert.ToBase64String(encryptPasswordBytes);
        }

        /// <summary>暗号化データを複合化します。</summary>
        /// <returns>複合化したパスワード</returns>
        public static string DecryptPassword(string encryptedPassword, byte[] entropyBytes)
        {
            if (string.IsNullOrEmpty(encryptedPassword)) { return null; }

            var encryptedPasswordBytes = Convert.FromBase64String(encryptedPassword);
            // Throws CryptographicException when the entropy or machine does not match.
            byte[] passwordBytes = ProtectedData.Unprotect(encryptedPasswordBytes, entropyBytes, DataProtectionScope.LocalMachine);

            return Encoding.UTF8.GetString(passwordBytes);
        }

        public static void EncryptFile(
            string sourceFilePath,
            string destinationFilePath,
            string password,
            FileEncryptKind encryptKind = FileEncryptKind.Normal)
        {
            // Checked before anything is opened, so no output file is created when the password is
            // missing.
            if (string.IsNullOrEmpty(password)) { throw new CryptographicException("パスワードが未指定です。"); }

            if (encryptKind == FileEncryptKind.Old)
            {
                using (var outFile = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (var algorithm = new AesManaged())
                    {
                        algorithm.BlockSize = 128;
                        algorithm.KeySize = 128;
                        algorithm.Mode = CipherMode.CBC;
                        algorithm.Padding = PaddingMode.PKCS7;
                        //http://security.stackexchange.com/questions/27130/aes-why-do-we-need-iv-while-ecb-is-not-secure
                        var key_stretching_password = new Rfc2898DeriveBytes(password, 16);
                        algorithm.Key = key_stretching_password.GetBytes(16);
                        algorithm.GenerateIV();
                        var transform = algorithm.CreateEncryptor(algorithm.Key, algorithm.IV);
                        using (var cryptoStream = new CryptoStream(outFile, transform, CryptoStreamMode.Write))
                        {
                            // Salt and IV go directly to the file before any ciphertext, giving
                            // the layout 16 salt bytes, 16 IV bytes, then the CBC ciphertext;
                            // DecryptFile reads in this exact order.
                            outFile.Write(key_stretching_password.Salt, 0, 16);
                            outFile.Write(algorithm.IV, 0, 16);
                            using (var inFile = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                            {
                                int length;
                                var data = new byte[4096];
                                // Copies in 4096-byte chunks; the final PKCS7-padded block is
                                // written only when the CryptoStream is disposed at the end of its
                                // using block.
                                while ((length = inFile.Read(data, 0, data.Length)) > 0)
                                {
                                    cryptoStream.Write(data, 0, length);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                var exitCode = ExecuteFfmpeg(
                    sourceFilePath,
                    destinationFilePath,
                    password,
                    encryptKind,
                    true);

                if (exitCode != 0) { throw new CryptographicException("暗号化に失敗しました。"); }
            }

        }

        public static void DecryptFile(
            string sourceFilePath,
            string destinationFilePath,
            string password,
            FileEncryptKind encryptKind = FileEncryptKind.Normal)
        {
            if (string.IsNullOrEmpty(password)) { throw new CryptographicException("パスワードが未指定です。"); }

            if (encryptKind == FileEncryptKind.Old)
            {
                using (var outFile = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (var inFile = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var algorithm = new AesManaged())
                        {
                            algorithm.BlockSize = 128;
                            algorithm.KeySize = 128;
                            algorithm.Mode = CipherMode.CBC;
                            algorithm.Padding = PaddingMode.PKCS7;
                            var salt = new byte[16];
                            // Reads the salt and then the IV, leaving the stream at the ciphertext
                            // the CryptoStream decrypts.
                            inFile.Read(salt, 0, 16);
                            var iv = new byte[16];
                            inFile.Read(iv, 0, 16);
                            algorithm.IV = iv;
                            // Uses the stored salt and the same default iteration count as
                            // EncryptFile, so only the original password reproduces the original
                            // 16-byte key.
                            var key_stretching_password = new Rfc2898DeriveBytes(password, salt);
                            algorithm.Key = key_stretching_password.GetBytes(16);
                            var transform = algorithm.CreateDecryptor(algorithm.Key, algorithm.IV);
                            using (var cryptoStream = new CryptoStream(inFile, transform, CryptoStreamMode.Read))
                            {
                                int length;
                                var data = new byte[4096];
                                while ((length = cryptoStream.Read(data, 0, data.Length)) > 0)
                                {
                                    outFile.Write(data, 0, length);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The returned exit code is ignored; the callback below throws on failure instead.
                ExecuteFfmpeg(
                    sourceFilePath,
                    destinationFilePath,
                    password,
                    encryptKind,
                    false,
                    validateConsoleOutputCallback: (exitCode, standardErrorOutput) =>
                    {
                        string message = null;
                        if (exitCode != 0)
                        {
                            message = "復号に失敗しました。";
                            // Exit code 1 with ffmpeg's invalid-data message is reported as an
                            // invalid file format; any other non-zero code keeps the generic
                            // failure message.
                            if (exitCode == 1 && Regex.IsMatch(standardErrorOutput, ": Invalid data found when processing input\\r\\n"))
                            {
                                message = "ファイル形式が無効です。";
                            }
                            throw new Exception(message)
                            {
                                Data =
                                {
                                    [ExceptionDataKeyFfmpegExitCode] = exitCode,
                                    [ExceptionDataKeyFfmpegError] = standardErrorOutput,
                                }
                            };
                        }
                        else if (Regex.IsMatch(standardErrorOutput, "\\] no frame!\\r\\n"))
                        {
                            // A zero exit code is not enough: a "no frame" line in the error
                            // output also counts as a failed decryption.
                            throw new CryptographicException("復号に失敗しました。");
                        }
                    });
            }

        }

        private static int ExecuteFfmpeg(
            string sourceFilePath,
            string destinationFilePath,
            string password,
            FileEncryptKind encryptKind,
            bool isEncrypt,
            Action<int, string> validateConsoleOutputCallback = null)
        {
            // The key is the MD5 of the password as 32 hex characters, or the MD5 of the
            // password's SHA-256 hex string when the kind is Encryption; so Normal hashes the
            // password once and Encryption hashes it twice.
            var encryptKeyString = PasswordHash.ToEncryptKey(password, isEnhance: encryptKind == FileEncryptKind.Encryption);
            // Null strings interpolate as empty, so the command carries only the encryption
            // options when encrypting or only the decryption key when decrypting.
            var encryptKeyStr = !isEncrypt ? null : $"-encryption_scheme cenc-aes-ctr -encryption_key {encryptKeyString} -encryption_kid a7e61c373e219033c21091fa607bcccc";
            var decryptKeyStr = isEncrypt ? null : $"-decryption_key {encryptKeyString}";
            using (var p = new Process())
            {
                p.StartInfo.FileName = FFmpegFilePath;
                // -y overwrites the destination and -c copy keeps the streams without re-encoding;
                // the quotes keep paths with spaces intact.
                p.StartInfo.Arguments = $"-loglevel error -y {decryptKeyStr} -i \"{sourceFilePath}\" -c copy {encryptKeyStr} \"{destinationFilePath}\"";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                p.Start();
                // Reading standard error to the end before WaitForExit keeps ffmpeg from blocking
                // on a full pipe while this process waits for it.
                var standardErrorOutput = p.StandardError.ReadToEnd();
                p.WaitForExit();

                if (validateConsoleOutputCallback != null) { validateConsoleOutputCallback(p.ExitCode, standardErrorOutput); }

                return p.ExitCode;
            }
        }

        public static void UnprotectVideoFile(string sourceFilePath, string destinationFilePath)
        {
            // Copies first, so the destination starts as an exact copy; File.Copy throws if the
            // destination already exists.
            File.Copy(sourceFilePath, destinationFilePath);

            using (var stream = new BinaryReader(new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read)))
            {
                var sizeByteArray = stream.ReadBytes(4);
                Array.Reverse(sizeByteArray);
                // The first four bytes are read as a big-endian unsigned size; a non-zero size
                // leaves the copy untouched.
                if (BitConverter.ToUInt32(sizeByteArray, 0) > 0) { return; }
            }

            using (var stream = new BinaryWriter(File.OpenWrite(destinationFilePath)))
            {
                if (stream.BaseStream.Length >= 4)
                {
                    // For a zero size the fourth byte is set to 24, so the first four bytes then
                    // read 00 00 00 18, which is 24 in big-endian order.
                    stream.Seek(3, SeekOrigin.Begin);
                    stream.Write((byte)24);
                }
            }
        }
    }
}
