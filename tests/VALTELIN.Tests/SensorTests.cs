using System;
using System.IO;
using System.Linq;
using VALTELIN.Models;
using Xunit;

namespace VALTELIN.Tests
{
    /// <summary>Loading drive recorder 2 sensor logs.</summary>
    public class SensorTests : IDisposable
    {
        private static readonly DateTime s_Begin = new DateTime(2020, 1, 1, 12, 0, 0);

        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SensorTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void SensorLog_LastRecordCutShort_LoadsWholeRecords()
        {
            // The video's own folder stands for the decrypt folder, so no video is decrypted.
            var file = new SensorFile(WriteRecording(s_Begin, wholeRecords: 2, partialBytes: 20), m_Folder);

            Assert.Equal(new[] { s_Begin, s_Begin.AddSeconds(1) }, file.SensorDatas.Select(data => data.TimeStamp));
        }

        /// <summary>
        /// Writes an outside video and its drive recorder 2 log (48-byte header and records) with one
        /// record per second from <paramref name="begin"/>, then the first bytes of one more record.
        /// </summary>
        private string WriteRecording(DateTime begin, int wholeRecords, int partialBytes)
        {
            var name = Path.Combine(m_Folder, $"{begin:yyyyMMdd_HHmmss}M");
            File.WriteAllBytes(name + ".MOV", new byte[] { 0, 0, 0, 24, 0 });
            using (var writer = new BinaryWriter(File.Create(name + ".BIN")))
            {
                // Header: begin time, no GPIO polarity, speed pulse divisor 4.
                var header = new ushort[24];
                SetTime(header, begin);
                header[3] = 4 << 8;
                Array.ForEach(header, writer.Write);
                for (int i = 0; i <= wholeRecords; i++)
                {
                    // Record: time, GPIO, six acceleration words at the zero point 512, 10 speed pulses.
                    var record = new ushort[24];
                    SetTime(record, begin.AddSeconds(i));
                    for (int axis = 4; axis < 10; axis++) record[axis] = 512;
                    record[14] = 10;
                    var bytes = record.SelectMany(BitConverter.GetBytes).ToArray();
                    writer.Write(bytes, 0, i < wholeRecords ? bytes.Length : partialBytes);
                }
            }
            return name + ".MOV";
        }

        private static void SetTime(ushort[] words, DateTime time)
        {
            words[0] = (ushort)(((time.Year - 2000) << 9) | (time.Month << 5) | time.Day);
            words[1] = (ushort)((time.Hour << 6) | time.Minute);
            words[2] = (ushort)(time.Second << 10);
        }
    }
}
