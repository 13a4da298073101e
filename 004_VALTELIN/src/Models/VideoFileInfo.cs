/*
 * Describes a video file's duration, frame size and rate, and audio stream, filled by one of two
 * readers. GetVideoFileInfo reads the Windows Shell's detail columns as text and parses them,
 * using column indices that the nested PropertyIndex singleton works out once.
 * GetVideoFileInfoByMediaFoundation opens the file as a Media Foundation source and reads each
 * stream's media type attributes. Both return a value with only IsNoInfo set when reading fails,
 * and WithAudio is derived from AudioBitrate.
 */
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Extensions.SharpDX.MediaFoundation;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace VALTELIN.Models
{
    /// <summary>
    /// 動画ファイルのプロパティ情報。
    /// </summary>
    public struct VideoFileInfo
    {
        /// <summary>
        /// 再生時間。
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// フレーム幅。
        /// </summary>
        public uint VideoFrameWidth { get; set; }

        /// <summary>
        /// フレーム高。
        /// </summary>
        public uint VideoFrameHeight { get; set; }

        /// <summary>
        /// フレームレート。
        /// </summary>
        public float VideoFrameRate { get; set; }

        /// <summary>
        /// 音声付きの場合はtrue、音声なしの場合はfalseを返す。
        /// </summary>
        public bool WithAudio => AudioBitrate != 0;

        /// <summary>
        /// 動画ファイル情報の取得に失敗した場合はtrue。
        /// </summary>
        public bool IsNoInfo { get; private set; }

        /// <summary>
        /// Shellを使用して、動画ファイルからプロパティを取得。
        /// </summary>
        /// <param name="videoFilePath"></param>
        /// <returns></returns>
        public static VideoFileInfo GetVideoFileInfo(string videoFilePath)
        {
            // Returns the first run of digits, so "1,234" gives "1". Empty text gives "0", but
            // non-empty text without digits gives an empty string, which makes uint.Parse throw
            // and sends the call to the catch.
            string getDigitText(string propertyValue)
            {
                if (propertyValue != string.Empty)
                {
                    return Regex.Match(propertyValue, @"\d+").Value;
                }
                return "0";
            }

            string getRealText(string propertyValue)
            {
                // Takes the first decimal or integer number, so text such as a rate with a unit
                // parses as a float; text with no number maps to zero, like getDigitText.
                var match = Regex.Match(propertyValue, @"(\d+\.\d+|\d+)");
                return match.Success ? match.Value : "0";
            }

            // These setup steps are outside the try, so a failure here reaches the caller instead
            // of producing an IsNoInfo value.
            string fileName = Path.GetFileName(videoFilePath);
            string directoryName = Path.GetDirectoryName(videoFilePath);
            // Shell.Application is created late-bound by ProgID, and its NameSpace method is
            // called through reflection to get the file's folder.
            Type shell = Type.GetTypeFromProgID("Shell.Application");
            object shellObject = Activator.CreateInstance(shell);
            var rootFolder = (Shell32.Folder)shell.InvokeMember("NameSpace",
                BindingFlags.InvokeMethod,
                null,
                shellObject,
                new object[] { directoryName });
            var folderItem = rootFolder.ParseName(fileName);

            // Each helper reads one detail column of the file as display text; TimeSpan.Parse
            // needs text such as "00:01:30", which gives 90 seconds.
            TimeSpan GetTimeSpan(int propertyIndex) => TimeSpan.Parse(rootFolder.GetDetailsOf(folderItem, propertyIndex));
            uint GetUint(int propertyIndex) => uint.Parse(getDigitText(rootFolder.GetDetailsOf(folderItem, propertyIndex)));
            float GetFloat(int propertyIndex) => float.Parse(getRealText(rootFolder.GetDetailsOf(folderItem, propertyIndex)));

            try
            {
                // The first use of PropertyIndex runs the column scan; because it is inside the
                // try, a failing scan also ends in IsNoInfo.
                var index = PropertyIndex.Instance;
                // Only these six values are filled on this path; the stream indices, StreamCount
                // and the packed values keep their defaults.
                return new VideoFileInfo
                {
                    Duration               = GetTimeSpan(index.Duration),
                    VideoBitrate           = GetUint(index.VideoBitrate),
                    VideoFrameWidth        = GetUint(index.VideoFrameWidth),
                    VideoFrameHeight       = GetUint(index.VideoFrameHeight),
                    VideoFrameRate         = GetFloat(index.VideoFrameRate),
                    AudioBitrate           = GetUint(index.AudioBitrate),
                };
            }
            catch (Exception)
            {

                // Any parse failure discards every value read so far.
                return new VideoFileInfo { IsNoInfo = true };
            }
        }

        /// <summary>
        /// MediaFoundationを使用して動画ファイルからプロパティを取得。
        /// </summary>
        /// <param name="videoFilePath"></param>
        /// <returns></returns>
        public static VideoFileInfo GetVideoFileInfoByMediaFoundation(string videoFilePath, bool isThrowException = false)
        {
            // The resolver, COM object and media source are using declarations, so they are
            // disposed when the method exits, after the finally block has run.
            using var sourceResolver = new SharpDX.MediaFoundation.SourceResolver();

            // ContentDoesNotHaveToMatchExtensionOrMimeType lets the resolver choose a source by
            // content rather than by file extension.
            using var unknownPtr = sourceResolver.CreateObjectFromURL(
                videoFilePath,
                SharpDX.MediaFoundation.SourceResolverFlags.MediaSource | SharpDX.MediaFoundation.SourceResolverFlags.ContentDoesNotHaveToMatchExtensionOrMimeType,
                out var objectType) as SharpDX.ComObject;

            using var mediaSource = unknownPtr.QueryInterface<SharpDX.MediaFoundation.MediaSource>();

            SharpDX.MediaFoundation.PresentationDescriptor presentationDescriptor = null;

            try
            {
                mediaSource.CreatePresentationDescriptor(out presentationDescriptor);

                var info = new VideoFileInfo();

                // 動画時間
                var duration = presentationDescriptor.Get<long>(SharpDX.MediaFoundation.PresentationDescriptionAttributeKeys.Duration.Guid);
                // The duration attribute is in 100-nanosecond units, the same as TimeSpan ticks,
                // so 10,000,000 gives one second.
                info.Duration = TimeSpan.FromTicks(duration);


                // メディア タイプ
                // @see https://docs.microsoft.com/en-us/windows/desktop/medfound/media-types
                // @see https://docs.microsoft.com/en-us/windows/desktop/medfound/mf-mt-major-type-attribute
                // @see https://docs.microsoft.com/en-us/windows/desktop/medfound/mf-mt-subtype-attribute
                var streamCount = presentationDescriptor.StreamDescriptorCount;
                for (int i = 0; i < streamCount; i++)
                {
                    using var streamDescriptor = presentationDescriptor.GetStreamDescriptorByIndex(i, out SharpDX.Mathematics.Interop.RawBool selected);

                    // Streams that are not selected by default are marked as selected in the
                    // descriptor.
                    if (!selected)
                    {
                        presentationDescriptor.SelectStream(i);
                    }
                    using var mediaTypeHandler = streamDescriptor.MediaTypeHandler;
                    // The current media type gives the stream's format; it and the handler are
                    // released at the end of each iteration.
                    using var currentMediaType = mediaTypeHandler.CurrentMediaType;

                    // ビデオストリームの場合
                    if (mediaTypeHandler.MajorType == SharpDX.MediaFoundation.MediaTypeGuids.Video)
                    {
                        // If there are several video streams, the last one's index and values win;
                        // StreamCount counts only video and audio streams.
                        info.VideoStreamIndex = i;
                        info.StreamCount++;

                        // ビデオ解像度
                        var (packedVideoSize, videoFrameSize) = currentMediaType
                            .GetSize(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameSize.Guid);

                        // ビデオフレームレート
                        var (packedVideoFrameRate, videoFrameRate) = currentMediaType
                            .GetRate(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameRate.Guid);

                        info.VideoFrameWidth    = (uint)videoFrameSize.Width;
                        info.VideoFrameHeight   = (uint)videoFrameSize.Height;
                        info.VideoFrameRate     = videoFrameRate.GetValue();
                        // An exception from any of these attribute reads ends in the catch and
                        // discards the whole result.
                        info.VideoBitrate       = currentMediaType.Get<uint>(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AvgBitrate.Guid);
                        info.PackedVideoFrameSize = packedVideoSize;
                        info.PackedVideoFrameRate = packedVideoFrameRate;

                        // Skips the audio test, since a stream has only one major type.
                        continue;
                    }
                    // オーディオストリームの場合
                    if (mediaTypeHandler.MajorType == SharpDX.MediaFoundation.MediaTypeGuids.Audio)
                    {
                        info.AudioStreamIndex = i;
                        info.StreamCount++;

                        info.AudioBytesPerSecond    = currentMediaType.Get<uint>(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AudioAvgBytesPerSecond.Guid);
                        // Bitrate is bytes per second times eight, so 16,000 B/s gives 128,000
                        // bit/s; a nonzero value makes WithAudio true.
                        info.AudioBitrate           = info.AudioBytesPerSecond * 8;
                        info.AudioSampleRate        = currentMediaType.Get<uint>(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AudioSamplesPerSecond.Guid);
                        info.AudioSampleSize        = currentMediaType.Get<uint>(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AudioBitsPerSample.Guid);
                        info.AudioChannelCount      = currentMediaType.Get<uint>(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AudioNumChannels.Guid);
                    }
                }

                return info;
            }
            catch (Exception)
            {
                // With isThrowException set, the original exception is rethrown with its stack;
                // otherwise the caller gets an IsNoInfo value.
                if (isThrowException)
                {
                    throw;
                }
                return new VideoFileInfo { IsNoInfo = true };
            }
            finally
            {
                // The descriptor exists only if CreatePresentationDescriptor succeeded; the media
                // source is shut down before its using declaration releases it.
                presentationDescriptor?.Dispose();
                mediaSource.Shutdown();
            }
        }

        /// <summary>
        /// プロパティのインデックス情報を保持。
        /// </summary>
        private class PropertyIndex
        {
            /// <summary>
            /// Fallback indices are chosen by OS version, and height, rate and width are assumed to
            /// follow the bitrate column at +1, +2 and +3. LoadIndex then overwrites whichever of
            /// these it finds. Duration and AudioBitrate use fixed indices and are never scanned.
            /// </summary>
            private PropertyIndex()
            {
                VideoBitrate = OperatingSystemExtension.IsWindows8_1(Environment.OSVersion)
                    ? 298
                    : OperatingSystemExtension.IsWindows7(Environment.OSVersion)
                        ? 282
                        : 313;

                VideoFrameHeight = VideoBitrate + 1;
                VideoFrameRate = VideoBitrate + 2;
                VideoFrameWidth = VideoBitrate + 3;

                LoadIndex();
            }

            private void LoadIndex()
            {
                // Column headers are read from the C:\ folder; GetDetailsOf with a null item
                // returns the header name of column i.
                Type shell = Type.GetTypeFromProgID("Shell.Application");
                object shellObject = Activator.CreateInstance(shell);
                var rootFolder = (Shell32.Folder)shell.InvokeMember("NameSpace",
                    BindingFlags.InvokeMethod,
                    null,
                    shellObject,
                    new object[] { @"C:\" });

                // One StackTrace with file information is captured and passed to both log calls.
                var st = new StackTrace(true);

                TraceUtil.Info(st, "load property index.");

                var stb = new StringBuilder();
                stb.AppendLine("loaded properties information.");

                // Counts the hits so the scan can stop once all four columns are found.
                int matchCount = 0;

                // とりあえず、ビットレート、フレーム高、フレーム率、フレーム幅が固有結果を取得できればよい
                // 例)Windows10の場合、InvokeMember("GetDetailsOf" ,..., span)の結果は
                // span＝298のとき"データ速度"
                // span＝299のとき"フレーム高"
                // span＝300のとき"フレーム率"
                // span＝301のとき"フレーム幅"
                for (int i = 280; i < 330; i++)
                {
                    // Scans columns 280 to 329, a range that covers all the fallback values. Names
                    // are compared as exact strings, so if the shell's column names differ,
                    // nothing matches and the fallbacks stay.
                    var propertyAlias = rootFolder.GetDetailsOf(null, i);

                    // Each index and name is recorded, giving a listing of every column that was
                    // seen.
                    stb.AppendFormat("{0}:{1}\r\n", i, propertyAlias);

                    switch (propertyAlias)
                    {
                        case "データ速度":
                            VideoBitrate = i;
                            stb.AppendLine("hit! VideoBitrate.");
                            matchCount++;
                            break;
                        case "フレーム高":
                            VideoFrameHeight = i;
                            stb.AppendLine("hit! VideoFrameHeight.");
                            matchCount++;
                            break;
                        case "フレーム率":
                            VideoFrameRate = i;
                            stb.AppendLine("hit! VideoFrameRate.");
                            matchCount++;
                            break;
                        case "フレーム幅":
                            VideoFrameWidth = i;
                            stb.AppendLine("hit! VideoFrameWidth.");
                            matchCount++;
                            break;
                    }

                    if (matchCount == 4)
                    {
                        break;
                    }
                }

                // The whole listing is written as a single TraceUtil.Info entry.
                TraceUtil.Info(st, stb.ToString());
            }

            /// <summary>
            /// シングルトンのインスタンス。
            /// </summary>
            public static PropertyIndex Instance { get; } = new PropertyIndex();

            /// <summary>
            /// 再生時間。
            /// </summary>
            public int Duration { get; } = 27;

            /// <summary>
            /// ビットレート。
            /// </summary>
            public int VideoBitrate { get; private set; }

            /// <summary>
            /// フレーム高。
            /// </summary>
            public int VideoFrameHeight { get; private set; }

            /// <summary>
            /// フレーム幅。
            /// </summary>
            public int VideoFrameWidth { get; private set; }

            /// <summary>
            /// フレーム率。
            /// </summary>
            public int VideoFrameRate { get; private set; }

            /// <summary>
            /// 音声ビットレート。
            /// </summary>
            public int AudioBitrate { get; } = 28;
        }

        /// <summary>
        /// ストリームの数。
        /// </summary>
        public int StreamCount { get; private set; }

        /// <summary>
        /// ビデオストリームのインデックス。
        /// </summary>
        public int? VideoStreamIndex { get; set; }

        /// <summary>
        /// ビデオビットレート。
        /// </summary>
        public uint VideoBitrate { get; set; }

        /// <summary>
        /// ビデオフレームサイズ。
        /// </summary>
        public ulong PackedVideoFrameSize { get; set; }

        /// <summary>
        /// ビデオフレームレート。
        /// </summary>
        public ulong PackedVideoFrameRate { get; set; }

        /// <summary>
        /// ビデオフレームサイズ。
        /// </summary>
        public SharpDX.Size2 VideoFrameSize => new SharpDX.Size2((int)VideoFrameWidth, (int)VideoFrameHeight);

        /// <summary>
        /// 音声ストリームのインデックス。
        /// </summary>
        public int? AudioStreamIndex { get; set; }

        /// <summary>
        /// 音声バイト数/秒。
        /// </summary>
        public uint AudioBytesPerSecond { get; set; }

        /// <summary>
        /// 音声ビットレート。
        /// </summary>
        public uint AudioBitrate { get; set; }

        /// <summary>
        /// 音声サンプルレート/秒。
        /// </summary>
        public uint AudioSampleRate { get; set; }

        /// <summary>
        /// 音声サンプルサイズ。
        /// </summary>
        public uint AudioSampleSize { get; set; }

        /// <summary>
        /// 音声チャンネル数。
        /// </summary>
        public uint AudioChannelCount { get; set; }
    }
}
