/*
 * Installs the OpenH264 library as a command-line tool. With "-d DEST" it downloads the
 * bzip2-compressed build for the process bitness, checks its SHA-1, unpacks it in a temp folder
 * and copies the DLL to DEST. With "-c SRC DEST" it only copies. Main must set up the shared
 * EventLog before anything else runs, because FileCopy and the error paths write to it. Both paths
 * end in FileCopy, and the exit code is 0 on success and 1 on any failure.
 */
using Ionic.BZip2;
using VALTELIN.Common.Hash;
using VALTELIN.Common.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace VALTELIN.CiscoOpenH264Download
{
    class Program
    {
        /// <summary>
        /// Assigned in Main before DownloadAsync or FileCopy run, since both log through it.
        /// </summary>
        static EventLog Log;
        /// <summary>
        /// A 64-bit process gets the win64 build and a 32-bit one the win32 build, and
        /// OpenH264DownloadFileHash applies the same test, so the file name and its expected hash
        /// stay paired.
        /// </summary>
        private static string OpenH264DownloadFileName
        {
            get
            {
                if (Environment.Is64BitProcess)
                {
                    return "openh264-2.3.0-win64.dll.bz2";
                }
                else
                {
                    return "openh264-2.1.1-win32.dll.bz2";
                }

            }
        }

        private static string OpenH264DownloadUrl
        {
            get
            {
                return "http://ciscobinary.openh264.org/" + OpenH264DownloadFileName;
            }
        }

        private static string OpenH264DllFileName
        {
            get
            {
                return "libopenh264.dll";
            }
        }

        private static string OpenH264DownloadFilePath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Protect.FFmpegFilePath), OpenH264DownloadFileName);
            }
        }

        private static string OpenH264DllFilePath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Protect.FFmpegFilePath), OpenH264DllFileName);
            }
        }

        /// <summary>
        /// Hex SHA-1 of the compressed download, which DownloadAsync compares before decompressing.
        /// </summary>
        private static string OpenH264DownloadFileHash
        {
            get
            {
                if (Environment.Is64BitProcess)
                {
                    return "d37e9b2f6adc9a2c4965e1b4f9b8cd6b5e47a3f7";
                }
                else
                {
                    return "349dfffb30ac41e9de040522639748049c8eea8c";
                }

            }
        }

        private static List<string> OpenH264DllFileHashList
        {
            get
            {
                if (Environment.Is64BitProcess)
                {
                    return new List<string>() { "7ff08b2b7d95c9609e35edc3e476ce59abd71909" };
                }
                else
                {
                    return new List<string>() { "c93fcd3511f6f4eab4cbcf3d2d20f399bfd36e2e" };
                }

            }
        }

        static int Main(string[] args)
        {
            // The source is registered only on the first run; later runs find it and reuse it.
            if (!EventLog.SourceExists("VALTELIN.CiscoOpenH264Download"))
            {
                EventLog.CreateEventSource("VALTELIN.CiscoOpenH264Download", "Application");
            }

            Log = new EventLog();
            Log.Source = "VALTELIN.CiscoOpenH264Download";

            try
            {
                Log.WriteEntry(string.Format("call program ({0}bit) args :{1}", Environment.Is64BitProcess ? 64 : 32, string.Join(";", args)));
                // With no arguments this indexing throws, and the catch below logs it and returns
                // 1.
                var type = args[0];
                string destinationFilePath = "";
                // For example, "-d C:\app\libopenh264.dll" passes the length check, while "-d"
                // alone falls through to the ArgumentException.
                if (type == "-d" && args.Length > 1)
                {
                    destinationFilePath = args[1];
                    // Result wraps any failure in an AggregateException, so the catch below logs
                    // that wrapper's message. A failed copy into DEST ends with 1, as -c does.
                    return DownloadAsync(destinationFilePath).Result;
                }
                else if (type == "-c" && args.Length > 2)
                {
                    string sourceFilePath = args[1];
                    destinationFilePath = args[2];
                    return FileCopy(sourceFilePath, destinationFilePath);
                }
                else
                {
                    // Unknown switches and switches with too few arguments end here.
                    throw new ArgumentException("引数が正しくありません");
                }
            }
            catch (Exception e)
            {
                // Every escaped exception, including the argument error, becomes exit code 1.
                Log.WriteEntry(e.Message ?? "", EventLogEntryType.Error);
                return 1;
            }
        }

        private static async Task<int> DownloadAsync(string destinationFilePath)
        {
            // The finally block deletes this whole folder recursively, on success or failure,
            // along with anything else stored in it.
            var tempFolderPath = Path.Combine(Path.GetTempPath(), "valtelin", "Download");
            Directory.CreateDirectory(tempFolderPath);
            try
            {
                var downloadFilePath = Path.Combine(tempFolderPath, OpenH264DownloadFileName);
                var dllFilePath = Path.Combine(tempFolderPath, OpenH264DllFileName);

                var httpClient = new HttpClient();
                using (Stream httpStream = await httpClient.GetStreamAsync(OpenH264DownloadUrl))
                using (FileStream fileStream = new FileStream(downloadFilePath, FileMode.Create, FileAccess.Write))
                {
                    await httpStream.CopyToAsync(fileStream);
                }

                // Checking before unpacking keeps a corrupted or altered download from ever being
                // decompressed or copied, and the finally block still clears the temp files.
                if (!await FileHash.MatchHashSha1Async(downloadFilePath, OpenH264DownloadFileHash))
                {
                    throw new Exception("OpenH264ファイルハッシュが一致しません");
                }

                // The compressed file is read back from disk and decompressed while being copied
                // into the DLL file.
                using (FileStream fs = File.OpenRead(downloadFilePath))
                using (BZip2InputStream decompressStream = new BZip2InputStream(fs))
                using (FileStream fileStream = new FileStream(dllFilePath, FileMode.Create, FileAccess.Write))
                {
                    await decompressStream.CopyToAsync(fileStream);
                }
                // FileCopy's 0 or 1 becomes the value that Main returns.
                return FileCopy(dllFilePath, destinationFilePath);
            }
            catch (HttpRequestException e) when (e.InnerException is WebException we && we.Status == WebExceptionStatus.NameResolutionFailure)
            {
                // Only DNS name-resolution failures are rewrapped with this message; other HTTP
                // errors propagate unchanged and are logged by Main.
                throw new Exception("OpenH264ダウンロードURLにアクセスできません");
            }
            finally
            {
                // This runs after FileCopy has finished, so the copy at the destination does not
                // depend on the temp files.
                Directory.Delete(tempFolderPath, true);
            }
        }

        /// <summary>
        /// Returns 0 on success and 1 on any failure instead of throwing; the failure is written to the event log.
        /// </summary>
        private static int FileCopy(string sourceFilePath, string destinationFilePath)
        {
            try
            {
                var destinationBackupFilePath = destinationFilePath + ".bak";
                // A backup is made only when none exists yet, so the first file found at the
                // destination survives repeated runs. On a second run the existing .bak is kept
                // and the destination is simply overwritten.
                if (File.Exists(destinationFilePath) && !File.Exists(destinationBackupFilePath))
                {
                    File.Move(destinationFilePath, destinationBackupFilePath);
                }
                // Overwrite is needed because the destination is still present whenever a .bak
                // already existed.
                File.Copy(sourceFilePath, destinationFilePath, true);
                return 0;
            }
            catch (Exception e)
            {
                Log.WriteEntry(e.Message ?? "", EventLogEntryType.Error);
                return 1;
            }
        }
    }
}
