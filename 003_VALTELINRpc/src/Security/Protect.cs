/*
 * Encrypts a password with the Windows data protection API at machine scope and returns Base64
 * text, or null for a null password. Unless entropy is passed in, the executing assembly's GUID
 * attribute supplies it, so decrypting needs those same bytes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VALTELIN.Rpc.Security
{
    public static class Protect
    {
        public static string EncryptPassword(string password, byte[] entropyBytes = null)
        {
            if(password == null)
            {
                return null;
            }
            var bytes = Encoding.UTF8.GetBytes(password);
            entropyBytes ??= GetAssemblyGuid().ToByteArray();
            var encryptedData = ProtectedData.Protect(bytes, entropyBytes, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        public static Guid GetAssemblyGuid(Assembly assembly = null)
        {
            assembly ??= Assembly.GetExecutingAssembly();
            // First throws when the assembly carries no GuidAttribute.
            var guidString = assembly.GetCustomAttributes<GuidAttribute>().First().Value;
            return new Guid(guidString);
        }
    }
}
