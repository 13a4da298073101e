/*
 * Checks the VALTELIN.Common helpers for dates, searching, keyed exceptions and JSON, the
 * PasswordHash key and the FileHash SHA-1 check, each with fixed inputs and expected outputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using VALTELIN.Common.Extensions;
using VALTELIN.Common.Hash;
using Xunit;

namespace VALTELIN.Tests
{
    /// <summary>Rules of 002 that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Key type for the keyed exceptions; Copy is the key that must not match.
        /// </summary>
        private enum ErrorKey { Download, Copy }

        /// <summary>
        /// Memo is left null to show that null properties are still written.
        /// </summary>
        public class Sample
        {
            public string UserName { get; set; }
            public string Memo { get; set; }
        }

        [Fact]
        public void DateTime_TruncateRoundUpCheckInRange()
        {
            // With 789 ms, Truncate() drops the milliseconds to 12:34:56 and
            // Truncate(TimePart.Hour) gives midnight of the same day. RoundUp() moves to 12:34:57,
            // and a time already on a whole second stays as it is.
            var time = new DateTime(2024, 5, 6, 12, 34, 56, 789);

            Assert.Equal(new DateTime(2024, 5, 6, 12, 34, 56), time.Truncate());
            Assert.Equal(new DateTime(2024, 5, 6), time.Truncate(TimePart.Hour));
            Assert.Equal(new DateTime(2024, 5, 6, 12, 34, 57), time.RoundUp());
            Assert.Equal(new DateTime(2024, 5, 6, 12, 34, 56), new DateTime(2024, 5, 6, 12, 34, 56).RoundUp());

            // Both bounds carry 500 ms. A time inside them comes back unchanged. A time 600 ms
            // before min (11:59:59.900) comes back as 12:00:00, not as min itself. A time above
            // max, with no part given, comes back as max exactly.
            var min = new DateTime(2024, 5, 6, 12, 0, 0, 500);
            var max = new DateTime(2024, 5, 6, 13, 0, 0, 500);
            Assert.Equal(time, time.CheckInRange(min, max, TimePart.Millisecond));
            Assert.Equal(new DateTime(2024, 5, 6, 12, 0, 0), min.AddMilliseconds(-600).CheckInRange(min, max, TimePart.Millisecond));
            Assert.Equal(max, max.AddHours(1).CheckInRange(min, max));
        }

        [Fact]
        public void IndexOf_FirstMatchOrMinusOne()
        {
            var values = new[] { 5, 6, 7, 6 };

            // Indexes 1 and 3 both hold 6; the first, 1, is returned, and no match gives -1.
            Assert.Equal(1, values.IndexOf(value => value == 6));
            Assert.Equal(-1, values.IndexOf(value => value == 8));
        }

        [Fact]
        public void Exception_KeysAndWrapping()
        {
            // ThrowException throws a plain Exception whose message is the string and whose key
            // can be tested both by type and by value.
            var keyed = Assert.Throws<Exception>(() => "ダウンロード失敗".ThrowException(ErrorKey.Download));
            Assert.Equal("ダウンロード失敗", keyed.Message);
            Assert.True(keyed.IsMatchKeyType<ErrorKey>());
            Assert.True(keyed.IsMatchKey(ErrorKey.Download));
            Assert.False(keyed.IsMatchKey(ErrorKey.Copy));

            // The wrapped message is the new text, a blank line, then the message of the innermost
            // exception ("base", not "outer"). InnerException keeps the thrown exception itself.
            var inner = new InvalidOperationException("outer", new IOException("base"));
            var wrapped = Assert.Throws<Exception>(() => inner.ThrowWrappedException("保存失敗"));
            Assert.Same(inner, wrapped.InnerException);
            Assert.Equal("保存失敗" + Environment.NewLine + Environment.NewLine + "base", wrapped.Message);
            Assert.Equal("保存失敗", "保存失敗".AppendDetailMessage(null));
        }

        [Fact]
        public void Json_NamingAndNull()
        {
            var sample = new Sample { UserName = "a" };

            // Without a case kind, property names keep their declared form and order, and null is
            // written as null. A null object and an empty string both give null.
            Assert.Equal("{\"UserName\":\"a\",\"Memo\":null}", sample.SerializeJson());
            Assert.Equal("{\"userName\":\"a\",\"memo\":null}", sample.SerializeJson(WordCaseKind.Camel));
            Assert.Equal("{\"user_name\":\"a\",\"memo\":null}", sample.SerializeJson(WordCaseKind.Snake));
            Assert.Equal("b", "{\"user_name\":\"b\"}".DeserializeJson<Sample>(WordCaseKind.Snake).UserName);
            Assert.Null(((object)null).SerializeJson());
            Assert.Null(string.Empty.DeserializeJson<Sample>());
        }

        [Fact]
        public void PasswordHash_ToEncryptKey()
        {
            // The non-enhanced key of "pw" is a fixed value. The default, enhanced key is also 32
            // lowercase hex digits but differs from it, and an empty password gives an empty key.
            Assert.Equal("8f455db12bc0344f63fdd22900915534", PasswordHash.ToEncryptKey("pw", isEnhance: false));
            Assert.Matches(new Regex("^[0-9a-f]{32}$"), PasswordHash.ToEncryptKey("pw"));
            Assert.NotEqual(PasswordHash.ToEncryptKey("pw", isEnhance: false), PasswordHash.ToEncryptKey("pw"));
            Assert.Equal(string.Empty, PasswordHash.ToEncryptKey(string.Empty));
        }

        [Fact]
        public async System.Threading.Tasks.Task FileHash_MatchSha1()
        {
            var path = Path.GetTempFileName();
            try
            {
                // The expected value is the SHA-1 of the ASCII bytes "abc". The match is
                // case-sensitive, the list form succeeds if any entry matches, and a missing file
                // gives false instead of throwing.
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("abc"));
                const string sha1 = "a9993e364706816aba3e25717850c26c9cd0d89d";

                Assert.True(await FileHash.MatchHashSha1Async(path, sha1));
                Assert.False(await FileHash.MatchHashSha1Async(path, sha1.ToUpper()));
                Assert.True(await FileHash.MatchHashSha1Async(path, new List<string> { "0", sha1 }));
                Assert.False(await FileHash.MatchHashSha1Async(path + ".missing", sha1));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
