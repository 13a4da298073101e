/*
 * Checks the Protect helpers: a file's round trip through the Old encryption, a failure on a fixed
 * ciphertext with the wrong password, null for a null password, and a login password encrypted by
 * the Rpc library and decrypted in the app. Each instance gets its own temporary folder, deleted
 * in Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using VALTELIN.Common.Security;
using VALTELIN.Rpc.Models;
using Xunit;

namespace VALTELIN.Tests
{
    public class SecurityTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(m_Folder, true);

        /// <summary>"動画データ" encrypted once by EncryptFile (Old) with the password "secret".</summary>
        private const string OldEncryptedFile = "Bp7zHRyEzJKHbiSQj1suTeQyDn0WLu63jdyAieGBo+eA4OHWJ+HyPhmXCPvSG5kB";

        [Fact]
        public void OldFileEncryption_RoundTrip()
        {
            var source = Path.Combine(m_Folder, "video.mp4");
            File.WriteAllBytes(source, Encoding.UTF8.GetBytes(new string('x', 5000) + "動画データ"));

            Protect.EncryptFile(source, source + ".enc", "secret", FileEncryptKind.Old);
            Protect.DecryptFile(source + ".enc", source + ".dec", "secret", FileEncryptKind.Old);

            // The .enc file must differ from the source, and the .dec file must equal it byte for
            // byte.
            Assert.NotEqual(File.ReadAllBytes(source), File.ReadAllBytes(source + ".enc"));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(source + ".dec"));
        }

        [Fact]
        public void OldFileEncryption_WrongPasswordThrows()
        {
            var encrypted = Path.Combine(m_Folder, "video.enc");
            File.WriteAllBytes(encrypted, Convert.FromBase64String(OldEncryptedFile));

            // The fixed ciphertext is read with the wrong password, and that must raise
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => Protect.DecryptFile(encrypted, encrypted + ".dec", "wrong", FileEncryptKind.Old));
        }

        [Fact]
        public void Password_EmptyInputDecryptsToNull()
        {
            var entropy = Guid.NewGuid().ToByteArray();

            Assert.Null(Protect.DecryptPassword(null, entropy));
        }

        [Fact]
        public void LoginPassword_FromRpcDecryptsInApp()
        {
            var encrypted = Rpc.Security.Protect.EncryptPassword("login-password");

            // The entropy is the GuidAttribute of the assembly holding LoginArgument, as bytes.
            // Given that entropy, the app side must get back the plain text the Rpc side
            // encrypted.
            var guid = new Guid(typeof(LoginArgument).Assembly.GetCustomAttribute<GuidAttribute>().Value);
            Assert.Equal("login-password", Protect.DecryptPassword(encrypted, guid.ToByteArray()));
        }
    }
}
