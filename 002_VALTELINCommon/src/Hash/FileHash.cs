/*
 * Checks whether a file's SHA-1 digest equals an expected value or appears in a list of accepted
 * values. Both match methods hash through GetHashSha1Async, turn the bytes into lowercase hex
 * without separators with PasswordHash.ToHexString, and compare strings exactly, so expected
 * hashes must be written in that same lowercase form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VALTELIN.Common.Hash
{
    public class FileHash
    {
        public static async Task<bool> MatchHashSha1Async(string filePath, string hash)
        {
            // A missing file counts as no match rather than an error.
            if (!File.Exists(filePath)) { return false; }

            var hashSha1 = await GetHashSha1Async(filePath);
            var hashStr = PasswordHash.ToHexString(hashSha1);
            return hashStr == hash;
        }

        public static async Task<bool> MatchHashSha1Async(string filePath, List<string> hashList)
        {
            if (!File.Exists(filePath)) { return false; }

            var hashSha1 = await GetHashSha1Async(filePath);
            var hashStr = PasswordHash.ToHexString(hashSha1);
            return hashList.Contains(hashStr);
        }

        public static async Task<byte[]> GetHashSha1Async(string filePath)
        {
            return await Task.Run(() =>
            {
                using (var fs = File.OpenRead(filePath))
                {
                    using (var sha1 = new SHA1Managed())
                    {
                        return sha1.ComputeHash(fs);
                    }
                }
            });
        }
    }
}
