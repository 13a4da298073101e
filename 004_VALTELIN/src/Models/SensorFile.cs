/*
 * Loads one drive-recorder recording. From a video path it works out the recorder format, decrypts
 * the video pair into a working folder, and parses the matching binary sensor file into a header
 * plus one SensorDatum per record. CheckDriveRecorder must run first, because it fixes the field
 * sizes and the decrypt folder that SetFileInfo, DecryptVideoFile and the byte decoders
 * (ToDateTime, ToMapPosition, AdcToAccel, GetGpioState) all read; each decoder branches on
 * IsDriveRecorder4 between a 56-byte and a 48-byte record layout. When no sensor file exists, the
 * constructor instead reads the start time and duration from the video's mvhd box and fills one
 * blank record per second. Static helpers find video and TMY files in a folder, decrypt or check a
 * batch of SensorFile objects, and delete the working folders later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VALTELIN.Common;
using VALTELIN.Common.Security;
using VALTELIN.Settings;
using VALTELIN.ViewModels;

namespace VALTELIN.Models
{
    /// <summary>
    /// センサーファイルクラス
    /// ※ドライブレコーダデータ
    /// </summary>
    public class SensorFile
    {
        #region 構造体
        /// <summary>
        /// 加速度情報
        /// </summary>
        private struct Acceleration
        {
            /// <summary>
            /// 前後
            /// </summary>
            public double FrontRear { get; set; }

            /// <summary>
            /// 左右
            /// </summary>
            public double LeftRight { get; set; }

            /// <summary>
            /// 上下
            /// </summary>
            public double UpDown { get; set; }
        }

        /// <summary>
        /// GPIO状態
        /// </summary>
        private struct GpioState
        {
            /// <summary>
            /// 走行状態
            /// </summary>
            public bool IsRunning { get; set; }

            /// <summary>
            /// 右ウインカー
            /// </summary>
            public bool IsWinkerRight { get; set; }

            /// <summary>
            /// 左ウインカー
            /// </summary>
            public bool IsWinkerLeft { get; set; }

            /// <summary>
            /// ブレーキ
            /// </summary>
            public bool IsBraked { get; set; }

            /// <summary>
            /// ノイズフィルター入力
            /// </summary>
            public int IsNoiseFilter { get; set; }
        }
        #endregion

        #region 定数
        /// <summary>
        /// TMY同梱ファイルの接頭辞
        /// </summary>
        public const string TMY_INCLUDED_FILE_PREFIX = "Temp";
        #endregion

        #region フィールド
        /// <summary>
        /// 初回動画暗号化フラグ
        /// </summary>
        private bool m_IsFirstEncryptVideo;
        #endregion

        /// <summary>
        /// センサーファイルの情報
        /// </summary>
        public FileInfo SensorFileInfo { get; private set; }

        /// <summary>
        /// 動画：外部ファイルの情報
        /// </summary>
        public FileInfo VideoFileInfoM { get; set; }

        /// <summary>
        /// 動画：内部ファイルの情報
        /// </summary>
        public FileInfo VideoFileInfoS { get; set; }

        /// <summary>
        /// 動画の復号化フォルダのパス
        /// </summary>
        public string DecryptFolderPath { get; set; }

        /// <summary>
        /// ドライブレコーダヘッタデータ
        /// </summary>
        public SensorHeader HeaderData { get; private set; }

        /// <summary>
        /// ドライブレコーダーデータ
        /// </summary>
        public List<SensorDatum> SensorDatas { get; private set; }

        /// <summary>
        /// ドライブレコーダーデータが記録されている最初の時刻
        /// </summary>
        public DateTime FirstTimeStamp => HeaderData.BeginTime;

        /// <summary>
        /// ドライブレコーダーデータが記録されている最後の時刻
        /// </summary>
        public DateTime LastTimeStamp { get; private set; }

        /// <summary>
        /// Drive Recorder 4？
        /// </summary>
        public bool IsDriveRecorder4 { get; private set; }

        /// <summary>
        /// Drive Recorder 2？
        /// </summary>
        public bool IsDriveRecorder2 { get; private set; }

        /// <summary>
        /// ドライブレコーダーヘッダの長さ
        /// ※ushort型レジスタサイズ
        /// </summary>
        public int HeaderLength { get; private set; }

        /// <summary>
        /// ドライブレコーダーデータの長さ
        /// ※ushort型レジスタサイズ
        /// </summary>
        public int DataLength { get; private set; }

        /// <summary>
        /// タイムスタンプのインデックス
        /// </summary>
        public int TimeStampIndex { get; private set; }

        /// <summary>
        /// タイムスタンプの長さ
        /// ※ushort型レジスタサイズ
        /// </summary>
        public int TimeStampLength { get; private set; }

        /// <summary>
        /// ドライブレコーダーヘッダのサイズ
        /// </summary>
        public int HeaderSize { get; private set; } = 48;

        /// <summary>
        /// ドライブレコーダーデータのサイズ
        /// </summary>
        public int DataSize { get; private set; } = 48;

        /// <summary>
        /// タイムスタンプのサイズ
        /// </summary>
        public int TimeStampSize { get; private set; } = 6;

        /// <summary>
        /// 速度パルスカウントのインデックス
        /// </summary>
        public int SpeedPulseCountIndex { get; private set; } = 14;

        /// <summary>
        /// マップ座標のサイズ
        /// </summary>
        public int MapPositionSize { get; private set; } = 4;

        /// <summary>
        /// 未利用エリアサイズ（前）
        /// </summary>
        public int UnuseSize1 { get; private set; } = 8;

        /// <summary>
        /// 未利用エリアサイズ（後）
        /// </summary>
        public int UnuseSize2 { get; private set; } = 4;

        /// <summary>
        /// 適用時間間隔
        /// ※ドラレコ3のデータには、5秒間隔のデータが1秒間隔で格納されているため、5秒間隔にさせるために導入
        /// </summary>
        public TimeSpan ConsecutiveSensorDataInterval { get; private set; }

        /// <summary>
        /// isTMY
        /// ※混合運転時に用いられる（ファイル翻訳不要の場合）
        /// </summary>
        public bool IsTmy { get; private set; }

        /// <summary>
        /// 動画：外部ファイルの情報（動画サイズ含む）
        /// </summary>
        public VideoFileInfo OutsideVideoInfo { get; set; }

        /// <summary>
        /// 動画：内部ファイルの情報（動画サイズ含む）
        /// </summary>
        public VideoFileInfo InsideVideoInfo { get; set; }

        /// <summary>
        /// 外部動画フレームサイズが小さいのか
        /// </summary>
        public bool IsSmallerOutsideVideoFrameSize => OutsideVideoInfo.VideoFrameWidth < InsideVideoInfo.VideoFrameWidth;

        /// <summary>
        /// 内部動画フレームサイズが小さいのか
        /// </summary>
        public bool IsSmallerInsideVideoFrameSize => InsideVideoInfo.VideoFrameWidth < OutsideVideoInfo.VideoFrameWidth;

        /// <summary>
        /// センサーファイルのフィルター対象
        /// </summary>
        public SensorFileFilter FilterTarget { get; private set; }


        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="filename">ファイル名</param>
        /// <param name="decryptFolderPath">復号化フォルダパス（暗号化された動画ファイルのみ利用）</param>
        /// <exception cref="InvalidDataException">例外</exception>
        public SensorFile(string filename, string decryptFolderPath = null)
        {
            // boxInfo is a scratch buffer reused for every box header and for the 20 bytes read
            // from mvhd, so 32 bytes covers each read below.
            byte[] boxInfo = new byte[32];
            long boxPosition;       //動画ファイル内のボックス先頭位置
            long boxSize;           //動画ファイルのボックスサイズ
            long moovDataIndex = 0; //動画ファイル内のmoovデータ先頭インデックス
            long mvhdBoxSize;       //動画ファイルのmvhdボックスサイズ
            string boxType;         //動画ファイルのボックスの種類
            // time, timescale and duration stay 0 unless an mvhd box is parsed; the check after
            // the box walk relies on that to decide whether any records are built.
            UInt32 time = 0;
            UInt32 timescale = 0;
            UInt32 duration = 0;

            // The order matters: CheckDriveRecorder sets IsDriveRecorder4, the byte sizes and
            // DecryptFolderPath, and SetFileInfo's decryption and the parsing below read all of
            // them.
            CheckDriveRecorder(filename, decryptFolderPath);

            // The time taken from the file name is the fallback start when the header timestamp
            // cannot be decoded, and the starting point for the video-only path.
            DateTime nameTime = GetBeginRecordingDateTime(filename);

            // SetFileInfo throws FileNotFoundException if the video is missing or empty. It leaves
            // SensorFileInfo pointing at a *M.BIN or *.BIN path that may not exist.
            SetFileInfo(filename);

            // A missing or zero-length sensor file switches to the video-only path, which ends in
            // a return, so the binary parsing further down never runs.
            if (!SensorFileInfo.Exists || SensorFileInfo.Length <= 0)
            {
                //センサーファイルが無い場合は動画から記録開始時刻、記録終了時刻を取得
                DecryptVideoFile();

                HeaderData = new SensorHeader();
                SensorDatas = new List<SensorDatum>();

                HeaderData.BeginTime = nameTime;
                // 300 seconds after the start is only a placeholder end time; it is replaced once
                // mvhd yields a nonzero timescale.
                LastTimeStamp = HeaderData.BeginTime + TimeSpan.FromSeconds(300);

                // The box walk reads VideoFileInfoM, which by now is the decrypted copy (or the
                // original for a TMY-included file). It follows the ISO base media box layout:
                // each box starts with a 4-byte big-endian size and a 4-byte ASCII type.
                using (var reader = new FileStream(VideoFileInfoM.FullName, FileMode.Open, FileAccess.Read))
                {
                    // boxPosition tracks the file offset of the current top-level box, while the
                    // stream itself is moved by the Seek at the end of each pass, so both must
                    // advance by the same boxSize.
                    for (boxPosition = 0; boxPosition < VideoFileInfoM.Length;)
                    {
                        // ボックス情報を取得
                        if (reader.Read(boxInfo, 0, sizeof(UInt64)) < sizeof(UInt64))
                        {
                            break;
                        }
                        // currentIndex counts the header bytes already consumed from this box, 8
                        // normally or 16 with a 64-bit size, so the final Seek skips only the
                        // remaining body.
                        long currentIndex = sizeof(UInt64);

                        // サイズを取得
                        Array.Reverse(boxInfo, 0, sizeof(UInt32));       // boxsizeを取得して、
                        // BitConverter reads in machine byte order, so on a little-endian host the
                        // big-endian size is reversed first: bytes 00 00 00 18 become 24.
                        boxSize = BitConverter.ToUInt32(boxInfo, 0);    // long(Int64)型に変換

                        boxType = Encoding.ASCII.GetString(boxInfo, 4, 4);
                        // A size of 0 means the box runs to the end of the file. For ftyp the code
                        // uses a fixed 24 instead; any other type takes the rest of the file,
                        // which ends the loop after this box.
                        if (boxSize == 0)                               // サイズが0だったら
                        {
                            // size表記が可変の場合、ファイルの最後までボックスは続く
                            if (boxType.Equals("ftyp"))
                            {
                                boxSize = 24;                           // サイズを24にして、
                            }
                            else
                            {
                                boxSize = VideoFileInfoM.Length - boxPosition;
                            }
                        }
                        else if (boxSize == 1)                          // サイズが1の場合
                        {
                            // size表記が64bitの場合
                            reader.Read(boxInfo, 0, sizeof(Int64));     // ファイル名の8byte後から64bit分リードして
                            // The 64-bit size field sits right after the type, so the header grows
                            // to 16 bytes.
                            currentIndex += sizeof(Int64);
                            Array.Reverse(boxInfo, 0, sizeof(Int64));   // boxsizeを取得して、
                            boxSize = BitConverter.ToInt64(boxInfo, 0); // long型に変換
                        }

                        // ボックスヘッダより小さいサイズは解析できない
                        if (boxSize < currentIndex)
                        {
                            // A size smaller than the header bytes already read would make the
                            // Seek below move backward or not advance at all, so parsing stops
                            // here instead of looping.
                            break;
                        }

                        // Only moov is entered. After it the outer loop breaks, so boxes after
                        // moov are never visited.
                        if (boxType.Equals("moov"))            // ボックス名がmoovだったら
                        {
                            // moovDataIndex tracks child offsets inside moov, starting just after
                            // its 8-byte header; the stream is already positioned there because
                            // only that header was read.
                            moovDataIndex = boxPosition + 8;             // moovボックスの中身の先頭
                            for (; moovDataIndex < boxPosition + boxSize;)
                            {
                                if (reader.Read(boxInfo, 0, sizeof(UInt64)) < sizeof(UInt64))
                                {
                                    break;
                                }
                                long mvhIndex = sizeof(UInt64);

                                Array.Reverse(boxInfo, 0, sizeof(UInt32));      // boxsizeを取得して、
                                mvhdBoxSize = BitConverter.ToUInt32(boxInfo, 0);   // long型に変換
                                // A child size below its own 8-byte header would stall the child
                                // walk, so the walk stops.
                                if (mvhdBoxSize < mvhIndex)
                                {
                                    break;
                                }
                                boxType = Encoding.ASCII.GetString(boxInfo, 4, 4);
                                if (boxType.Equals("mvhd"))                     // ボックス名がmvhdだったら
                                {
                                    // The 20 bytes after the mvhd header follow the version-0 mvhd
                                    // layout: 4 bytes of version and flags, then creation time,
                                    // modification time, timescale and duration, each a 32-bit
                                    // big-endian value at offsets 4, 8, 12 and 16.
                                    reader.Read(boxInfo, 0, 20);                // で、さらに20byte分リード

                                    Array.Reverse(boxInfo, 4, 4);               // boxsizeを取得して、
                                    time = BitConverter.ToUInt32(boxInfo, 4);   // UInt32型に変換

                                    try
                                    {
                                        if (time > 0)
                                        {
                                            // mvhd times count seconds from the start of 1904. The
                                            // creation time replaces the file-name start only when
                                            // it is nonzero, and the empty catch keeps the
                                            // file-name time if the addition fails.
                                            HeaderData.BeginTime = new DateTime(1904, 1, 1, 0, 0, 0) + TimeSpan.FromSeconds(Convert.ToDouble(time));
                                        }
                                    }
                                    catch { }

                                    Array.Reverse(boxInfo, 12, 4);
                                    timescale = BitConverter.ToUInt32(boxInfo, 12); // UInt32型に変換

                                    // A zero timescale would divide by zero below. Breaking here
                                    // leaves duration at 0, so the record-building step is
                                    // skipped.
                                    if (timescale == 0)
                                    {
                                        break;
                                    }

                                    Array.Reverse(boxInfo, 16, 4);
                                    duration = BitConverter.ToUInt32(boxInfo, 16);  // UInt32型に変換

                                    // duration / timescale is unsigned integer division, so
                                    // fractions are dropped: duration 179999 with timescale 600
                                    // gives 299 seconds, not 299.998.
                                    LastTimeStamp = HeaderData.BeginTime + TimeSpan.FromSeconds(Convert.ToDouble(duration / timescale));

                                    break;
                                }
                                // 次のボックスへ移動
                                moovDataIndex += mvhdBoxSize;
                                // Skip the rest of this child; mvhIndex is the 8 header bytes
                                // already read.
                                reader.Seek(mvhdBoxSize - mvhIndex, SeekOrigin.Current);
                            }
                            break;
                        }

                        // 次のボックスへ移動
                        boxPosition += boxSize;
                        // Move the stream to the start of the next top-level box.
                        reader.Seek(boxSize - currentIndex, SeekOrigin.Current);
                    }
                }
                
                // Records are built only when mvhd supplied both values; otherwise SensorDatas
                // stays empty and the throw below fires.
                if (duration != 0 && timescale != 0)
                {
                    // One header buffer, holding only the start timestamp, is shared by every
                    // synthetic record as m_ReadDataHead.
                    ushort[] headerReadBuffer = new ushort[HeaderLength];
                    SetTimeStamp(headerReadBuffer, HeaderData.BeginTime);

                    // The loop creates one record per whole second of video. For example, duration
                    // 180000 with timescale 600 yields 300 records, one second apart, each with
                    // its own time written into its raw buffer by SetTimeStamp. Speed,
                    // acceleration and GPIO fields keep their defaults.
                    for (int i = 0; i < (long)(duration / timescale); i++)
                    {
                        var tmpTimeStamp = HeaderData.BeginTime + TimeSpan.FromSeconds(Convert.ToDouble(i));
                        ushort[] readBuffer = new ushort[DataLength];
                        SetTimeStamp(readBuffer, tmpTimeStamp);
                        SensorDatum sensorDatum = new SensorDatum()
                        {
                            TimeStamp = tmpTimeStamp,
                            m_ReadDataHead = headerReadBuffer,
                            m_ReadData = readBuffer
                        };
                        SensorDatas.Add(sensorDatum);
                    }
                }

                // The list is also empty when the video is shorter than one second, because the
                // integer division then gives 0.
                if (!SensorDatas.Any())
                {
                    throw new InvalidDataException($"センサーファイルが存在しません。また、ビデオデータに異常があります。時間情報が取得できません。\nファイル名: {filename}");
                }

                return;
            }

            HeaderData = new SensorHeader();
            SensorDatas = new List<SensorDatum>();


            // buffer becomes the header copy shared by every record parsed from this file.
            ushort[] buffer;
            
            //センサーファイルの時刻を取得し、
            //センサーファイルの時刻をセンサーファイルのバイナリから取ってきた時刻であるとみなしてセンサーファイルを読み込む
            using (BinaryReader sensorDataReader = new BinaryReader(SensorFileInfo.Open(FileMode.Open, FileAccess.Read)))
            {
                //ヘッダ情報全体をバイト配列に取得
                byte[] rawHeaderData = sensorDataReader.ReadBytes(HeaderSize);

                //ヘッダ情報の考慮を
                //読み飛ばし部分をなくし、ushort型に配列としてコピーする
                buffer = new ushort[HeaderLength];
                int index = 0;
                // The raw header is copied as 16-bit words in machine order. If the file is
                // shorter than HeaderSize, only the bytes actually read are copied and the
                // remaining words stay 0.
                Buffer.BlockCopy(rawHeaderData, 0, buffer, 0, rawHeaderData.Length);

                //---------------------------
                //基準時間
                HeaderData.BeginTime = ToDateTime(rawHeaderData, index) ?? nameTime;

                // The header holds a timestamp (6 or 10 bytes), then one GPIO flag byte, then one
                // speed-pulse byte: bytes 6 and 7 in the 48-byte format, bytes 10 and 11 in the
                // 56-byte format.
                index += TimeStampSize;

                // GPIO flags are read only from files ending in .bin, in any letter case. Any
                // other sensor file gets 0, which GetGpioState then compares each record against.
                if (SensorFileInfo.Name.ToLower().EndsWith(".bin"))
                {
                    //---------------------------
                    //GPIO入力状態
                    HeaderData.GpioFlags = rawHeaderData[index];
                }
                else
                {
                    HeaderData.GpioFlags = 0;
                }

                index += 1;

                //---------------------------
                //速度パルス
                HeaderData.SpeedPulse = rawHeaderData[index++];
                // SpeedPulse is a divisor in ToSpeed, so 0 is replaced by 4, with a warning,
                // rather than dividing by zero.
                if (HeaderData.SpeedPulse == 0)
                {
                    TraceUtil.Warn(new StackTrace(true), $"Speed pulse is 0!! (Use 4 instead) file:{filename}");
                    HeaderData.SpeedPulse = 4;
                }

                //記録データの開始時刻となるheaderDataの基準時刻として初期化しておく
                LastTimeStamp = HeaderData.BeginTime;
                
                //記録データの分取得
                while (sensorDataReader.BaseStream.Position < sensorDataReader.BaseStream.Length)
                {
                    //生データの読込
                    byte[] rawData = sensorDataReader.ReadBytes(DataSize);
                    // Record layout in the 48-byte format: timestamp 0-5, GPIO 6-7, six
                    // acceleration words 8-19, unused 20-27, pulse count 28-29, end time 30-35,
                    // unused 36-39, latitude 40-43, longitude 44-47. The 56-byte format moves
                    // these to 0-9, 10-11, 12-23, 24-25, 26-27, 28-37, 38-39, 40-47 and 48-55.
                    // count walks these offsets using the sizes set in CheckDriveRecorder.
                    int count = 0;

                    // Two leading zero bytes mark the end of valid records; everything after is
                    // ignored. A last record cut short, as when recording stops abruptly, is
                    // skipped too.
                    if (rawData.Length < DataSize || rawData[0] == 0 && rawData[1] == 0)
                        break;

                    //記録時刻の取得
                    ushort[] readBuffer = new ushort[DataLength];
                    // Each record keeps its own raw 16-bit copy in m_ReadData, which the debug CSV
                    // reads by word index.
                    Buffer.BlockCopy(rawData, 0, readBuffer, 0, rawData.Length);

                    // An undecodable timestamp becomes one second after the previous record, so
                    // the list keeps advancing in time.
                    DateTime datetime = ToDateTime(rawData, count) ?? LastTimeStamp.AddSeconds(1);

                    count += TimeStampSize;

                    //GPIO入力状態の取得
                    UInt16 gpio = BitConverter.ToUInt16(rawData, count);
                    count += 2;

                    //加速度の取得
                    Acceleration accel = GetAcceleration(rawData, count);
                    // The 12 bytes are six 16-bit values, a min and max pair per axis, which
                    // GetAcceleration has already read.
                    count += 12;

                    count += UnuseSize1;

                    //速度パルス数の取得
                    UInt16 pulse = BitConverter.ToUInt16(rawData, count);
                    count += 2;

                    //記録終了時間
                    DateTime endTime = ToDateTime(rawData, count) ?? new DateTime();
                    count += TimeStampSize;

                    //不使用部分
                    count += UnuseSize2;

                    //マップ座標の取得
                    double latitude = ToMapPosition(rawData, count);
                    count += MapPositionSize;
                    double longitude = ToMapPosition(rawData, count);
                    count += MapPositionSize;

                    //1つ前の記録時間との間の秒数
                    double sec = (datetime - LastTimeStamp).TotalSeconds;
                    //0の場合は除算エラーを抜けるために1にしておく
                    if (sec == 0)
                    {
                        sec = 1;
                    }

                    //GPIOのビットフラグ化
                    GpioState gpioState = GetGpioState(gpio);

                    //ドライブレコーダーデータの構造体作成
                    SensorDatum sensorDatum = new SensorDatum
                    {
                        TimeStamp = datetime,
                        Speed = ToSpeed(pulse, HeaderData.SpeedPulse, sec),
                        AccelerationFrontRear = accel.FrontRear,
                        AccelerationLeftRight = accel.LeftRight,
                        AccelerationUpDown = accel.UpDown,
                        IsRunning = gpioState.IsRunning,
                        IsWinkerR = gpioState.IsWinkerRight,
                        IsWinkerL = gpioState.IsWinkerLeft,
                        IsBraked = gpioState.IsBraked,
                        m_Latitude = (float)latitude,
                        m_Longitude = (float)longitude,
                        m_ReadData = readBuffer,
                        m_ReadDataHead = buffer,
                        m_iIsRunning = gpioState.IsNoiseFilter
                    };

                    //そのデータをリストへ追加
                    SensorDatas.Add(sensorDatum);

                    //終了時刻を次の開始の時刻とする
                    LastTimeStamp = datetime;
                }
            }
            
            // The list is empty when the first record is shorter than DataSize or starts with two
            // zero bytes.
            if (!SensorDatas.Any())
            {
                throw new InvalidDataException($"センサーファイルに異常があります。\nファイル名: {SensorFileInfo.Name}");
            }
        }

        /// <summary>
        /// センサーの種類をチェックしてデータフォーマットを切り替える
        /// </summary>
        /// <param name="fileName">センサーファイル名</param>
        /// <param name="decryptFolderPath">復号化する際の保存するフォルダパス</param>
        private void CheckDriveRecorder(string fileName, string decryptFolderPath)
        {
            // f is the file name without directory or extension.
            string f = Path.GetFileNameWithoutExtension(fileName);
            IsTmy = IsTmyIncludedFile(f);
            // The recorder letter is expected 17 characters from the end, just before the eight
            // digits, underscore, six digits and M/S letter; a TMY-included name has it straight
            // after the prefix instead, so "Temp" followed by a J name gives index 4. A name
            // shorter than 17 characters gives a negative index, ElementAtOrDefault returns '\0',
            // and the file is treated as Drive Recorder 2.
            int dr4Index = IsTmy ? TMY_INCLUDED_FILE_PREFIX.Length : f.Length - 17;
            // Only 'J' or 'j' at that position selects the 56-byte format; anything else selects
            // the 48-byte one, so the two flags are always opposite.
            IsDriveRecorder4 = "Jj".Contains(f.ElementAtOrDefault(dr4Index));
            IsDriveRecorder2 = !IsDriveRecorder4;

            // The default property values describe the 48-byte layout. This branch overrides every
            // size, and it sets ConsecutiveSensorDataInterval to 5 seconds against 1 second
            // otherwise.
            if (IsDriveRecorder4)
            {
                //ドライブレコーダ4の場合、データのサイズを変更する
                HeaderSize = 56;
                DataSize = 56;
                TimeStampSize = 10;
                SpeedPulseCountIndex = 13;
                MapPositionSize = 8;
                UnuseSize1 = 2;
                UnuseSize2 = 2;
                ConsecutiveSensorDataInterval = TimeSpan.FromSeconds(5);
            }
            else
            {
                ConsecutiveSensorDataInterval = TimeSpan.FromSeconds(1);
            }

            //動画の復号化が必要であればその場合はフォルダを作成
            if (IsDriveRecorder4 || !IsTmy)
            {
                // Without a caller-supplied folder, a new folder named after the current tick
                // count is used under the temp path. A TMY-included file of the 48-byte format
                // gets no folder, because DecryptVideoFile uses that video in place.
                DecryptFolderPath = decryptFolderPath ?? Path.Combine(Path.GetTempPath(), $"{DateTime.Now.Ticks}");

                if (decryptFolderPath == null)
                {
                    //動画の復号化フォルダのパスを作る
                    Directory.CreateDirectory(DecryptFolderPath);
                    // m_IsFirstEncryptVideo marks that this instance owns the folder. Only then
                    // does SetFileInfo decrypt at once, and only then is the folder deleted after
                    // a CryptographicException; with a caller-supplied folder, decryption waits
                    // for DecryptVideoFile().
                    m_IsFirstEncryptVideo = true;
                }
            }

            // Lengths are counted in 16-bit words: 48 bytes give 24, 56 give 28, and timestamps
            // give 3 or 5.
            HeaderLength = HeaderSize / sizeof(ushort);
            DataLength = DataSize / sizeof(ushort);
            TimeStampLength = TimeStampSize / sizeof(ushort);
        }
        #endregion

        /// <summary>
        /// ドライブレコーダーデータが記録されている時刻取得
        /// ※ファイル名から取得する
        /// </summary>
        /// <param name="fileName">動画のファイル名</param>
        /// <returns>記録開始時刻</returns>
        public DateTime GetBeginRecordingDateTime(string fileName)
        {
            // This fixed value is returned whenever the name is too short or its digits do not
            // parse.
            DateTime nType = new DateTime(2015, 1, 1, 0, 0, 0);
            const string nFormat = "yyyyMMdd_HHmmss";
            // nLen is 16: the 15-character stamp plus the single M/S letter before the extension.
            int nLen = nFormat.Length + 1;    // 「+1」は「M」「S」の分

            int endPos = fileName.LastIndexOf('.');
            endPos = (endPos >= 0) ? endPos : fileName.Length;
            // For a name ending in "_HHmmssM.MOV", the stamp starts 16 characters before the dot;
            // with no dot, the end of the string is used. A full path may be passed, because only
            // its tail is read.
            int index = endPos - nLen;
            if (index < 0)
            {
                return nType;
            }

            var sub = fileName.Substring(index, nFormat.Length);
            // Parsing uses the current culture and no styles, so any mismatch, such as a
            // non-digit, falls back to the fixed value.
            if (DateTime.TryParseExact(sub, nFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out var result))
            {
                return result;
            }
            else
            {
                return nType;
            }
        }

        #region private メソッド
        /// <summary>
        /// ファイル情報のセット
        /// </summary>
        /// <param name="videoFilePath">ビデオファイルパス</param>
        private void SetFileInfo(string videoFilePath)
        {
            // ビデオファイルパスのチェック
            FileInfo videoFileInfo = new FileInfo(videoFilePath);
            // A missing or empty video aborts construction: the sensor file may be absent, but the
            // video may not.
            if (!videoFileInfo.Exists || videoFileInfo.Length <= 0)
            {
                throw new FileNotFoundException(Properties.Messages.センサーファイル読込_ビデオファイル未存在, videoFileInfo.FullName);
            }

            // 外部ビデオファイルパスへ置換
            string outsideVideoFilePath = DecryptVideoFile(videoFilePath, true);

            // 外部ビデオファイル情報のセット
            VideoFileInfoM = new FileInfo(outsideVideoFilePath);

            // 内部ビデオファイルパスの生成
            FileInfo insideVideoFileInfo = new FileInfo(Regex.Replace(videoFilePath, @"m.mov$", "S.MOV", RegexOptions.IgnoreCase));
            // The inside video is looked for next to the original, but recorded beside
            // VideoFileInfoM, where its decrypted copy is written. Example: "...123456M.MOV"
            // becomes "...123456S.MOV".
            if (insideVideoFileInfo.Exists && insideVideoFileInfo.Length > 0)
            {
                VideoFileInfoS = new FileInfo(Path.Combine(VideoFileInfoM.DirectoryName, insideVideoFileInfo.Name));
            }

            // センサーファイルパスへ置換
            string sensorFilePath = Regex.Replace(videoFilePath, @"m.mov$", "M.BIN", RegexOptions.IgnoreCase);

            // If "<stem>M.BIN" is absent, the M is dropped and "<stem>.BIN" is used. That path is
            // stored even if it is absent too, which the constructor treats as having no sensor
            // file.
            if (!File.Exists(sensorFilePath))
            {
                //温度ファイルだった場合の追加処理
                sensorFilePath = Regex.Replace(videoFilePath, @"m.mov$", ".BIN", RegexOptions.IgnoreCase);
            }

            // センサーファイル情報のセット
            SensorFileInfo = new FileInfo(sensorFilePath);
        }

        /// <summary>
        /// ビデオファイル情報のセット
        /// </summary>
        /// <param name="videoFilePath">ビデオファイルパス</param>
        /// <param name="isBoth">ペアの動画を解析するか</param>
        private void SetVideoInfo(string videoFilePath, bool isBoth = false)
        {
            // Outside means the path ends with M.MOV in any letter case; anything else is read as
            // the inside video.
            bool isOutside = IsOutsideVideoFile(videoFilePath);

            if (isOutside)
            {
                OutsideVideoInfo = VideoFileInfo.GetVideoFileInfo(videoFilePath);

                // With isBoth, the S partner is read as well when it exists; otherwise only
                // OutsideVideoInfo is set.
                if (isBoth)
                {
                    videoFilePath = GetInsideVideoFilePath(videoFilePath);
                    if (!File.Exists(videoFilePath))
                    {
                        isBoth = false;
                    }
                }
            }

            if (!isOutside || isBoth)
            {
                InsideVideoInfo = VideoFileInfo.GetVideoFileInfo(videoFilePath);
            }
        }

        /// <summary>
        /// 検索パス配下に解析すべき動画ファイルが在るか
        /// </summary>
        /// <param name="folderPath">ディレクトリパス</param>
        /// <returns>在る／無い</returns>
        public static bool IsExistVideoFile(string folderPath)
        {
            // Stops at the first matching file, because GetVideoFilePaths enumerates lazily.
            return GetVideoFilePaths(folderPath).Any();
        }

        /// <summary>
        /// 再生すべき動画ファイルのパスを取得
        /// </summary>
        /// <param name="folderPath">動画が格納されているフォルダ</param>
        /// <returns>ファイルパス</returns>
        public static IEnumerable<string> GetVideoFilePaths(string folderPath)
        {
            // Matches names made of an optional J, eight digits, an underscore, six digits and M
            // or S, with a .mov extension in any letter case; the test runs on the file name only.
            var videoFileRegex = new Regex(@"^J?\d{8}_\d{6}[MS]\.mov$", RegexOptions.IgnoreCase);
            return Directory.EnumerateFiles(folderPath, $"*.mov").Where(filePath => videoFileRegex.IsMatch(Path.GetFileName(filePath)));
        }

        /// <summary>
        /// 復号化処理_複数
        /// </summary>
        /// <param name="sensorFiles">センサーファイル</param>
        public static void DecryptVideoFile(IEnumerable<SensorFile> sensorFiles)
        {
            foreach (var sensorFile in sensorFiles)
            {
                // Each object decrypts its own pair; an exception from one object stops the rest.
                sensorFile.DecryptVideoFile();
            }
        }

        /// <summary>
        /// 復号化処理_シングル
        /// </summary>
        public void DecryptVideoFile()
        {
            // 解析するファイルは動画の外部ファイル（「*M.MOV」ファイル）とする
            if (VideoFileInfoM.Exists)
            {
                return;
            }

            // The encrypted source has the same name in the sensor file's folder. This runs only
            // when the decrypted outside copy is missing, for example when a caller-supplied
            // folder made the constructor skip decryption.
            string videoFilePath = Path.Combine(SensorFileInfo.DirectoryName, VideoFileInfoM.Name);

            //パスワードを指定して復号化
            DecryptVideoFile(videoFilePath);
            //解析するファイルを更新する
            VideoFileInfoM.Refresh();
            // Refresh makes Exists and Length reflect the newly written files, which
            // WithNotDecryptVideoFile and the box walk read. VideoFileInfoS is null when no inside
            // video was found.
            VideoFileInfoS?.Refresh();
        }

        /// <summary>
        /// 復号化処理_共通
        /// </summary>
        /// <param name="videoFilePath">暗号化された動画パス</param>
        /// <param name="isFirstVideoOnly">復号化処理を最初の動画のみで良いか</param>
        /// <returns>復号化した動画パス（TMY同梱ファイルの場合はそのままの動画パス）</returns>
        private string DecryptVideoFile(string videoFilePath, bool isFirstVideoOnly = false)
        {
            // For TMY-included files of the 48-byte format, nothing is decrypted: both video infos
            // are read from the original, and its own path is returned.
            string videoFileName = Path.GetFileName(videoFilePath);

            // TMY同梱ファイルの場合
            if (!IsDriveRecorder4 && IsTmyIncludedFile(videoFileName))
            {
                // 動画情報のセット
                SetVideoInfo(videoFilePath, true);

                // そのまま動画の参照先へ
                return videoFilePath;
            }

            string password = AppSettings.UserPreference.PasswordVideo;
            string extension = Path.GetExtension(videoFileName);// ドラレコ4は「.mov」、MKビューアは「.dat」という区分

            // The letter before the extension is replaced with '?', so the search matches both the
            // M and the S file: "...123456M.MOV" becomes "...123456?.MOV".
            string findName = videoFileName.Substring(0, videoFileName.LastIndexOf('.') - 1) + "?" + extension;      // 動画ファイルで「m」or「s」の大小文字区別を行わない
            // file_m is the decrypted location of the name passed in. It is returned whether or
            // not decryption happens now.
            string file_m = Path.Combine(DecryptFolderPath, videoFileName);

            // 先頭ファイルのみで良いとき、復号化処理する必要がないので終了
            if (isFirstVideoOnly && !m_IsFirstEncryptVideo)
            {
                // When the folder came from the caller, the first-only call from SetFileInfo
                // returns without decrypting; the files are decrypted later through
                // DecryptVideoFile().
                return file_m;
            }

            Action<string, string> decrypt;

            // The 56-byte format is decrypted with the user's video password and the configured
            // encryption kind; the other format goes through Protect.UnprotectVideoFile, with no
            // password passed.
            if (IsDriveRecorder4)
            {
                decrypt = (sourceFilePath, destinationFilePath) =>
                {
                    Protect.DecryptFile(sourceFilePath, destinationFilePath, password, AppSettings.VideoFileEncryptKind);
                };
            }
            else
            {
                decrypt = (sourceFilePath, destinationFilePath) =>
                {
                    Protect.UnprotectVideoFile(sourceFilePath, destinationFilePath);
                };
            }

            try
            {
                // 内部フォルダ内の暗号化#されてる動画ファイルで復号化及び動画情報をセットする                
                foreach (string sourceFilePath in Directory.EnumerateFiles(Path.GetDirectoryName(videoFilePath), findName))
                {
                    string destinationFilePath = Path.Combine(DecryptFolderPath, Path.GetFileName(sourceFilePath));

                    // 復号化処理
                    decrypt(sourceFilePath, destinationFilePath);

                    // 動画情報のセット
                    SetVideoInfo(destinationFilePath, false);
                }
            }
            catch (CryptographicException)
            {
                // Only a folder this instance created is deleted; a caller-supplied folder is left
                // in place. The exception is rethrown either way.
                if (m_IsFirstEncryptVideo)
                {
                    DeleteDecryptFolder(DecryptFolderPath);
                }
                throw;
            }

            return file_m;
        }

        /// <summary>
        /// 未復号化動画が在るか
        /// </summary>
        /// <param name="sensorFiles">センサーファイル</param>
        /// <returns>在る／無い</returns>
        public static bool WithNotDecryptVideoFile(IEnumerable<SensorFile> sensorFiles)
        {
            // True if any outside copy is missing, or if an inside FileInfo exists but its file
            // does not; a null VideoFileInfoS counts as nothing to decrypt. FileInfo.Exists is
            // cached, so results depend on the last Refresh.
            return sensorFiles.Any(sensorFile => !sensorFile.VideoFileInfoM.Exists || !(sensorFile.VideoFileInfoS?.Exists ?? true));
        }

        /// <summary>
        /// 復号化フォルダ、その配下のファイルを削除する
        /// </summary>
        /// <param name="decryptFolderPaths">復号化フォルダパス郡</param>
        /// <param name="delay">処理を遅延させる時間</param>
        public static async void DeleteDecryptFolder(List<string> decryptFolderPaths, TimeSpan? delay = null)
        {
            // 動画再生部との同期を取る
            await Task.Delay(delay ?? TimeSpan.Zero);

            // フォルダを削除する
            foreach (string decryptFolderPath in decryptFolderPaths)
            {
                // Each folder goes through the single-path overload, so a missing folder or a
                // failed delete is skipped silently. Being async void, the method cannot be
                // awaited: the list is cleared only after the delay and all deletes, so a caller
                // reading it straight away still sees the paths.
                DeleteDecryptFolder(decryptFolderPath);
            }

            // コレクションを初期化しておく
            decryptFolderPaths.Clear();
        }

        /// <summary>
        /// 復号化フォルダ、その配下のファイルを削除する
        /// </summary>
        /// <param name="decryptFolderPath">復号化フォルダパス</param>
        public static void DeleteDecryptFolder(string decryptFolderPath)
        {
            // Null or absent paths return at once.
            if (decryptFolderPath == null || !Directory.Exists(decryptFolderPath))
            {
                return;
            }

            try
            {
                // The delete is recursive, and any exception it raises is swallowed.
                Directory.Delete(decryptFolderPath, true);
            }
            catch (Exception)
            {
                // 削除に失敗しても例外は出さない
            }
        }

        /// <summary>
        /// 復号化動画のバックアップを作成する
        /// </summary>
        /// <param name="backupFolderPath">バックアップフォルダパス</param>
        public void BackupFile(string backupFolderPath)
        {
            if (backupFolderPath == null)
            {
                // A null folder means no backup is made.
                return;
            }

            // 元フォルダ内の同じ記録の動画ファイルをコピーする
            string decryptVideoFile = VideoFileInfoM.Name;
            // The pattern is the outside name's stem with its last letter replaced by '?', plus
            // any extension. It is matched in the sensor file's original folder, so the encrypted
            // M and S videos and a "<stem>M.BIN" file are copied, overwriting existing copies.
            string findName = decryptVideoFile.Substring(0, decryptVideoFile.LastIndexOf('.') - 1) + "?.*";      // 動画ファイルで「m」or「s」の大小文字区別を行わない
            foreach (string sourceFilePath in Directory.EnumerateFiles(SensorFileInfo.DirectoryName, findName))
            {
                string destinationFilePath = Path.Combine(backupFolderPath, Path.GetFileName(sourceFilePath));

                // コピー
                File.Copy(sourceFilePath, destinationFilePath, true);
            }
        }

        /// <summary>
        /// 検索パス配下に解析すべきTMYフォーマットファイルが在るか
        /// </summary>
        /// <param name="folderPath">ディレクトリパス</param>
        /// <returns>在る／無い</returns>
        public static bool IsExistTmyFile(string folderPath)
        {
            return GetTmyFilePaths(folderPath).Any();
        }

        /// <summary>
        /// 再生すべきTMYフォーマットファイルのパスを取得
        /// </summary>
        /// <param name="folderPath">TMYフォーマットファイルが格納されているフォルダ</param>
        /// <returns>ファイルパス</returns>
        public static IEnumerable<string> GetTmyFilePaths(string folderPath)
        {
            // Returns every *.tmy file directly in the folder, lazily, with no name check like the
            // one for videos.
            return Directory.EnumerateFiles(folderPath, "*.tmy");
        }

        /// <summary>
        /// 対象ファイルがTMY同梱ファイルかどうか
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>結果</returns>
        public bool IsTmyIncludedFile(string fileName = null)
        {
            bool result;

            // With no argument, the outside video name is used, so VideoFileInfoM must already be
            // set; CheckDriveRecorder passes a name because it runs before that.
            fileName = fileName ?? VideoFileInfoM.Name;
            // The prefix test ignores case under the current culture.
            result = fileName.StartsWith(TMY_INCLUDED_FILE_PREFIX, StringComparison.CurrentCultureIgnoreCase);

            return result;
        }

        /// <summary>
        /// 解像度の大きいフレームサイズを取得
        /// </summary>
        /// <returns>フレームサイズ</returns>
        public (uint, uint) GetLargeVideoFrameSize()
        {
            // Ties go to the outside video. Both OutsideVideoInfo and InsideVideoInfo must be set
            // before calling.
            if (OutsideVideoInfo.VideoFrameWidth < InsideVideoInfo.VideoFrameWidth)
            {
                return (InsideVideoInfo.VideoFrameWidth, InsideVideoInfo.VideoFrameHeight);
            }
            else
            {
                return (OutsideVideoInfo.VideoFrameWidth, OutsideVideoInfo.VideoFrameHeight);
            }
        }

        /// <summary>
        /// 解像度の大きい解像度を取得
        /// </summary>
        /// <returns>解像度利用区分</returns>
        public VideoFrameResolution GetLargeVideoFrameResolution()
        {
            // Same choice as GetLargeVideoFrameSize, but the width itself is cast directly to
            // VideoFrameResolution.
            if (OutsideVideoInfo.VideoFrameWidth < InsideVideoInfo.VideoFrameWidth)
            {
                return (VideoFrameResolution)InsideVideoInfo.VideoFrameWidth;
            }
            else
            {
                return (VideoFrameResolution)OutsideVideoInfo.VideoFrameWidth;
            }
        }

        /// <summary>
        /// 外部動画ファイルなのか
        /// </summary>
        /// <param name="videoFilePath">動画パス</param>
        /// <returns>結果</returns>
        public static bool IsOutsideVideoFile(string videoFilePath)
        {
            // The suffix check covers the whole path, uses the invariant culture and ignores case.
            return videoFilePath.EndsWith("M.MOV", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// 外部動画パスから内部動画パスを取得
        /// </summary>
        /// <param name="outsideVideoFilePath">外部動画パス</param>
        /// <returns>内部動画パス</returns>
        public static string GetInsideVideoFilePath(string outsideVideoFilePath)
        {
            // Only a trailing M.MOV is replaced, in any letter case; other paths come back
            // unchanged.
            return Regex.Replace(outsideVideoFilePath, @"M.MOV$", "S.MOV", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// センサーファイルのフィルター利用対象のセット
        /// </summary>
        public void SetFilterTargetFlag()
        {
            // 異常加速度のフィルターを利用する
            if (SensorDatas.Any(sensorData => sensorData.AccelPeak > AppSettings.FileInput.AnomalyAccelThreshold))
            {
                // Flags are only ORed in and never cleared, so repeated calls add nothing new, and
                // a flag once set stays set. AccelPeak must strictly exceed the threshold.
                FilterTarget |= SensorFileFilter.Acceleration;
            }
            // 走行状態のフィルターを利用する
            if (SensorDatas.Any(sensorData => sensorData.IsRunning))
            {
                FilterTarget |= SensorFileFilter.Running;
            }
        }
        #endregion

        #region protected メソッド
        /// <summary>
        /// byte型配列から日時型に変換する
        /// </summary>
        /// <param name="rawBytes">データバイト配列</param>
        /// <param name="startIndex">開始インデックス</param>
        /// <returns>日時型に変換された値</returns>
        public DateTime? ToDateTime(byte[] rawBytes, int startIndex)
        {
            int i = startIndex;
            DateTime? date;

            try
            {
                // The 56-byte format stores a 16-bit year, then one byte each for month, day,
                // hour, minute and second, one skipped byte, and a 16-bit millisecond: 10 bytes,
                // matching the DR4 branch of SetTimeStamp.
                if (IsDriveRecorder4)
                {
                    // cnt starts at 2, just past the year. The five post-increments read offsets 2
                    // to 6, then ++cnt makes it 8, skipping offset 7 before the millisecond word.
                    int cnt = sizeof(ushort);
                    date = new DateTime(
                        BitConverter.ToUInt16(rawBytes, i),             //年
                        rawBytes[i + cnt++],                            //月
                        rawBytes[i + cnt++],                            //日
                        rawBytes[i + cnt++],                            //時
                        rawBytes[i + cnt++],                            //分
                        rawBytes[i + cnt++],                            //秒
                        BitConverter.ToUInt16(rawBytes, i + ++cnt)      //ミリ秒（1バイト空けて格納）
                    );
                }
                else
                {
                    // The 48-byte format packs the time into three 16-bit words read in machine
                    // order.
                    ushort ymd = BitConverter.ToUInt16(rawBytes, i);      //年月日
                    i += sizeof(ushort);
                    ushort hms = BitConverter.ToUInt16(rawBytes, i);      //時分秒
                    i += sizeof(ushort);
                    ushort mms = BitConverter.ToUInt16(rawBytes, i);      //秒・ミリ秒
                    i += sizeof(ushort);


                    // ymd holds year minus 2000 in bits 15-9, month in bits 8-5 and day in bits
                    // 4-0; hms holds hour in bits 10-6 and minute in bits 5-0; mms holds second in
                    // bits 15-10 and millisecond in bits 9-0. Example: hms 926 = (14<<6)|30 gives
                    // 14:30, and mms 46580 = (45<<10)|500 gives 45.500 seconds. The result is
                    // marked UTC, unlike the other branch.
                    date = new DateTime(
                        2000 + ((ymd >> 9) & 0b_0111_1111),
                        (ymd >> 5) & 0b_1111,
                        ymd & 0b_1_1111,
                        (hms >> 6) & 0b_1_1111,
                        hms & 0b_11_1111,
                        (mms >> 10) & 0b_11_1111,
                        mms & 0b_0011_1111_1111,
                        DateTimeKind.Utc
                    );
                }
            }
            catch
            {
                // Any out-of-range field (month 0, day 32, hour 24 or more, millisecond 1000 or
                // more) or an array too short makes the DateTime constructor throw. Returning null
                // lets callers substitute a time.
                date = null;
            }

            return date;
        }
        #endregion

        #region タイムスタンプのデータ変換
        /// <summary>
        /// タイムスタンプのデータ変換
        /// </summary>
        /// <param name="rawDatas">生データ</param>
        /// <param name="timeStamp">時間情報</param>
        /// <param name="startIndex">タイムスタンプ開始インデックス</param>
        public void SetTimeStamp(UInt16[] rawDatas, DateTime timeStamp, int? startIndex = null)
        {
            // TimeStampIndex is never assigned in this class, so by default the stamp goes to word
            // 0, where the header and record timestamps sit. rawDatas needs at least 5 words in
            // the 56-byte format, or 3 otherwise.
            int i = startIndex ?? TimeStampIndex;
            if (IsDriveRecorder4)
            {
                rawDatas[i++] = (ushort)timeStamp.Year;
                // Month goes in the low byte and day in the high byte, so on a little-endian host
                // the bytes land in the order ToDateTime reads them.
                rawDatas[i++] = ToUInt16((byte)timeStamp.Month, (byte)timeStamp.Day);
                rawDatas[i++] = ToUInt16((byte)timeStamp.Hour, (byte)timeStamp.Minute);
                rawDatas[i++] = ToUInt16((byte)timeStamp.Second, 0);
                rawDatas[i++] = (ushort)timeStamp.Millisecond;
            }
            else
            {
                // This is the reverse of the ToDateTime packing: 14:30 gives (14<<6)|30 = 926.
                // Only 7 bits of year minus 2000 are kept, so years outside 2000-2127 wrap around.
                rawDatas[i++] = (ushort)(((ushort)(((timeStamp.Year - 2000) & 0b_0111_1111) << 9)) | ((ushort)((timeStamp.Month & 0b_1111) << 5)) | ((ushort)(timeStamp.Day & 0b_1_1111)));
                rawDatas[i++] = (ushort)((ushort)((timeStamp.Hour & 0b_1_1111) << 6) | (ushort)(timeStamp.Minute & 0b_11_1111));
                rawDatas[i++] = (ushort)(((ushort)(timeStamp.Second & 0b_11_1111) << 10) | (ushort)(timeStamp.Millisecond & 0b_11_1111_1111));
            }
        }
        
        /// <summary>
        /// タイムスタンプのデータを別配列に移し変える
        /// </summary>
        /// <param name="source">元配列</param>
        /// <param name="destination">先配列</param>
        public void CopyTimeStamp(ushort[] source, ushort[] destination)
        {
            // 同じ長さだから参照元から移し変えていく
            Array.Copy(source, TimeStampIndex, destination, TimeStampIndex, TimeStampLength);
        }
        #endregion

        #region マップ座標のデータ変換
        /// <summary>
        /// byte配列からマップ座標に変換する
        /// </summary>
        /// <param name="rawBytes">データバイト配列</param>
        /// <param name="startIndex">開始インデックス</param>
        /// <returns>マップ座標に変換された値</returns>
        public double ToMapPosition(byte[] rawBytes, int startIndex)
        {
            int i = startIndex;
            double position;
            // 単位：10進法
            if (IsDriveRecorder4)
            {
                // The 56-byte format stores each coordinate as an 8-byte double, used as is.
                position = BitConverter.ToDouble(rawBytes, i);
            }
            // 単位：60進法
            else
            {
                ushort degree = BitConverter.ToUInt16(rawBytes, i);
                i += sizeof(ushort);
                ushort minute = BitConverter.ToUInt16(rawBytes, i);
                i += sizeof(ushort);

                // The first word holds whole degrees in its high byte and minutes in its low byte.
                // The second word's low bit is dropped and the rest is divided by 600000. Example:
                // 0x2321 and 60000 give 35 + 33/60 + 30000/600000 = 35.6.
                position = (degree >> 8) + (degree & 0b_1111_1111) / 60d + (minute >> 1) / 600000d;    // 度＋分＋分（1分の1/60の1 / 600000をかけたもの）
            }

            return position;
        }
        #endregion

        #region 加速度のデータ変換
        /// <summary>
        /// 加速度の取得
        /// </summary>
        /// <param name="rawBytes">データバイト配列</param>
        /// <param name="startIndex">開始インデックス</param>
        /// <returns>加速度</returns>
        private Acceleration GetAcceleration(byte[] rawBytes, int startIndex)
        {
            int i = startIndex;
            // Six 16-bit words follow, a min then a max for each of the three stored axes;
            // AdcToAccel reduces each pair to one value.
            ushort frontRearMin = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);
            ushort frontRearMax = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);

            ushort leftRightMin = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);
            ushort leftRightMax = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);

            ushort upDownMin = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);
            ushort upDownMax = BitConverter.ToUInt16(rawBytes, i);
            i += sizeof(ushort);

            double stdFrontRear = AdcToAccel(frontRearMin, frontRearMax);
            double stdLeftRight = AdcToAccel(leftRightMin, leftRightMax);
            double stdUpDown = AdcToAccel(upDownMin, upDownMax);

            Acceleration acceleration = new Acceleration();

            if (IsDriveRecorder4)
            {
                acceleration.FrontRear = stdFrontRear;
                acceleration.LeftRight = stdLeftRight;
                acceleration.UpDown = stdUpDown;
            }
            else
            {
                // The 48-byte format maps the stored axes differently: the third pair, negated,
                // becomes front-rear, and the first pair becomes up-down. This matches the column
                // order in WriteAccelerationSensorValue.
                acceleration.FrontRear = stdUpDown * -1;
                acceleration.LeftRight = stdLeftRight;
                acceleration.UpDown = stdFrontRear;
            }
            // 上下方向の加速度から重力加速度を差し引く
            acceleration.UpDown -= 1.0;

            return acceleration;
        }
        /// <summary>
        /// ADコンバータの数値（0~1023 10bit）から加速度（red'G'）に変換する
        /// </summary>
        /// <param name="minValue">最小値</param>
        /// <param name="maxValue">最大値</param>
        /// <param name="isReverseSign">反転させるか</param>
        /// <returns>加速度</returns>
        public double AdcToAccel(ushort minValue, ushort maxValue, bool isReverseSign = false)
        {
            double minAccel = 0d;
            double maxAccel = 0d;
            if (IsDriveRecorder4)
            {
                // ■ドライブレコーダ４の場合
                // 値 / 128
                // 最小値は符号反転。
                minAccel = -(minValue / 128.0);
                // Example: min 64 and max 32 give -0.5 and 0.25, so -0.5 is chosen below. The
                // value with the larger magnitude wins, and a tie picks the max.
                maxAccel = maxValue / 128.0;
            }
            else
            {
                // A raw 512 maps to 0, and each raw step is 10/1023. Example: min 400 gives
                // (512-400)*10/1023 ≈ 1.095, and max 600 gives ≈ -0.860, so 1.095 is chosen.
                minAccel = (512d - minValue) * 10d / 1023d;
                maxAccel = (512d - maxValue) * 10d / 1023d;


            }

            // 絶対値の大きい方を採用
            double acceleration = Math.Abs(minAccel) > Math.Abs(maxAccel) ? minAccel : maxAccel;
            // isReverseSign defaults to false, and GetAcceleration never passes it.
            if (isReverseSign)
            {
                acceleration *= -1;
            }
            return acceleration;
        }
        #endregion

        #region GPIOのデータ変換
        /// <summary>
        /// GPIO状態の取得
        /// </summary>
        /// <param name="gpio">GPIO数値</param>
        /// <returns>GPIO状態</returns>
        private GpioState GetGpioState(UInt16 gpio)
        {
            // isBitEqual compares one bit of the header's GpioFlags with the same bit of the
            // record's GPIO word, so the header serves as the reference state for each input.
            bool isBitEqual(int targetBit) => (HeaderData.GpioFlags & targetBit) == (gpio & targetBit);

            GpioState state = new GpioState();

            if (IsDriveRecorder4)
            {
                // In the 56-byte format, running is set when bit 0 differs from the header, and
                // the right signal, left signal and brake when bits 2, 4 and 6 match it.
                // IsNoiseFilter stays 0.
                state.IsRunning = !isBitEqual(0b_1);
                state.IsWinkerRight = isBitEqual(0b_100);
                state.IsWinkerLeft = isBitEqual(0b_1_0000);
                state.IsBraked = isBitEqual(0b_100_0000);
            }
            else
            {
                bool running = true;
                bool winkerRight = true;
                bool winkerLeft = true;
                bool braked = true;

                // Each channel is a 2-bit value: channel 0 in bits 1-0, through channel 3 in bits
                // 7-6.
                int nullFlag = GetGpioValue(gpio, 0); //<0:ヌルフラグ
                int flag1 = GetGpioValue(gpio, 1);
                int flag2 = GetGpioValue(gpio, 2);
                int flag3 = GetGpioValue(gpio, 3);

                // nullXor is 0 or 2, taken from header bit 0, so running is true only when channel
                // 0 equals it: value 0 with the bit clear, value 2 with the bit set.
                int nullXor = (HeaderData.GpioFlags & 1) << 1;
                running = (nullFlag ^ nullXor) != 0 ? false : true;

                // After the running test, only the low bit of channel 0 is kept, as the
                // noise-filter value.
                nullFlag &= 1;

                // Header bits 1-3 choose the accepted values for channels 1-3. With the bit set,
                // values 0 or 1 count as on; with it clear, 1 or 2 do, so 1 is always on and 3 is
                // always off. Example: gpio 36 (0b10_01_00) with flags 0 gives running, right on,
                // left on, brake off.
                if (((HeaderData.GpioFlags >> 1) & 1) == 1)
                {
                    if (flag1 == 0 || flag1 == 1)
                    {
                        winkerRight = true;
                    }
                    else
                    {
                        winkerRight = false;
                    }
                }
                else
                {
                    if (flag1 == 1 || flag1 == 2)    //1:振動 2:ON
                    {
                        winkerRight = true;
                    }
                    else
                    {
                        winkerRight = false;
                    }
                }

                if (((HeaderData.GpioFlags >> 2) & 1) == 1)
                {
                    if (flag2 == 0 || flag2 == 1)
                    {
                        winkerLeft = true;
                    }
                    else
                    {
                        winkerLeft = false;
                    }
                }
                else
                {
                    if (flag2 == 1 || flag2 == 2)
                    {
                        winkerLeft = true;
                    }
                    else
                    {
                        winkerLeft = false;
                    }
                }

                if (((HeaderData.GpioFlags >> 3) & 1) == 1)
                {
                    if (flag3 == 0 || flag3 == 1)
                    {
                        braked = true;
                    }
                    else
                    {
                        braked = false;
                    }
                }
                else
                {
                    if (flag3 == 1 || flag3 == 2)
                    {
                        braked = true;
                    }
                    else
                    {
                        braked = false;
                    }
                }

                state.IsRunning = running;
                state.IsWinkerRight = winkerRight;
                state.IsWinkerLeft = winkerLeft;
                state.IsBraked = braked;
                state.IsNoiseFilter = nullFlag;
            }

            return state;
        }

        /// <summary>
        /// GPIOの値を取得する
        /// </summary>
        /// <param name="gpio">GPIO数値</param>
        /// <param name="channel">チャンネル</param>
        /// <returns>GPIOの状態</returns>
        private int GetGpioValue(UInt16 gpio, int channel)
        {
            // Example: gpio 36 with channel 2 shifts right by 4 to 2, and the mask keeps 2.
            return (gpio >> (channel * 2)) & 0b_11;
        }
        #endregion

        #region 速度のデータ変換
        /// <summary>
        /// 速力の取得
        /// </summary>
        /// <param name="speedPulseCount">速度パルス数</param>
        /// <param name="speedPulseDivision">速度パルス分割数</param>
        /// <param name="elapsedTime">経過時間（sec）</param>
        /// <returns>速力</returns>
        private double ToSpeed(UInt16 speedPulseCount, byte speedPulseDivision, double elapsedTime)
        {
            // 3600 * speedPulseCount is computed in int, at most 3600 * 65535, before the double
            // divisions. Example: 100 pulses, division 4 and 1 second give 360000/637/4 ≈ 141.29;
            // the same pulses over 5 seconds give about 28.26.
            return 3600 * speedPulseCount / 637d / speedPulseDivision / elapsedTime;
        }
        #endregion

        #region 回避データ対応
        /// <summary>
        /// 回避データへ変更する
        /// ※センサーが回避条件を満たした場合１の段階では複数保持できないため、２秒期間保持する
        ///  その際に先頭へ回避データがないと動画再生（高速ダイナミックでは）がエラーが発生するため、
        ///  一つ前にダミー回避データを挿入する実装となる
        /// </summary>
        public void AddAfterZeroData()
        {
            // Each call moves LastTimeStamp one second past the current last record and appends a
            // zero record at that time, so the list and LastTimeStamp stay in step. m_ReadDataHead
            // is not set on this record.
            LastTimeStamp = LastTimeStamp.AddSeconds(1);

            // The dummy words are all 0, including the timestamp words.
            ushort[] dummyRawData = new ushort[DataLength];
            for (int i = 0; i < DataLength; i++)
            {
                dummyRawData[i] = 0;
            }

            SensorDatas.Add(new SensorDatum
            {
                TimeStamp = LastTimeStamp,
                Speed = 0d,
                AccelerationUpDown = 0d,
                AccelerationLeftRight = 0d,
                AccelerationFrontRear = 0d,
                IsRunning = false,
                IsWinkerR = false,
                IsWinkerL = false,
                IsBraked = false,
                m_ReadData = dummyRawData
            });
        }

        /// <summary>
        /// 前回避データへ変更する
        /// </summary>
        public void AddBeforeZeroData()
        {
            // With an empty list, nothing is inserted.
            var first = SensorDatas.FirstOrDefault();

            if (first == null)
            {
                return;
            }

            ushort[] dummyRawData = new ushort[DataLength];
            for (int i = 0; i < DataLength; i++)
            {
                dummyRawData[i] = 0;
            }

            // The dummy is one tick earlier than the first record, so it comes first while barely
            // widening the time range. FirstTimeStamp, taken from the header, is not moved.
            SensorDatas.Insert(0, new SensorDatum
            {
                TimeStamp = first.TimeStamp.Subtract(TimeSpan.FromTicks(1)),
                Speed = 0d,
                AccelerationUpDown = 0d,
                AccelerationLeftRight = 0d,
                AccelerationFrontRear = 0d,
                IsRunning = false,
                IsWinkerR = false,
                IsWinkerL = false,
                IsBraked = false,
                m_iIsRunning = 0,
                m_ReadData = dummyRawData
            });
        }
        #endregion

        #region 静的共通
        /// <summary>
        /// ２つのbytesをushortにする
        /// </summary>
        /// <param name="value1">下位バイト</param>
        /// <param name="value2">上位バイト</param>
        /// <returns>ushort値</returns>
        public static ushort ToUInt16(byte value1, byte value2)
        {
            // value1 is the low byte: ToUInt16(0x34, 0x12) returns 0x1234.
            return (ushort)((value2 << 8) | value1);
        }
        #endregion

        #region デバッグ（ファイル書き込み）
        /// <summary>
        /// デバッグ(ファイル書き込み)
        /// </summary>
        [Conditional("DEBUG")]
        private void WriteObject()
        {
            // 出力先のパスを定義。
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"VALTELIN Test\SensorFile\" + SensorFileInfo.Directory.Parent.Name);

            // ファイルが存在しているか確認。
            if (!Directory.Exists(file))
            {
                // ファイルが存在しなければ作成。
                Directory.CreateDirectory(file);
            }

            // 出力内容。
            using (StreamWriter sw = new StreamWriter(Path.Combine(file, Path.ChangeExtension(SensorFileInfo.Name, "txt")), false, Encoding.UTF8))
            {
                // Runs only in builds that define DEBUG. It writes one text file per sensor file
                // under the user's documents folder, in "VALTELIN Test\SensorFile\<parent folder
                // name>", overwriting it each time, and lists the header fields and every record
                // with its raw words in hex.
                sw.WriteLine("【共通部分】");
                sw.WriteLine($"  SensorFileInfo: {SensorFileInfo.FullName}");
                sw.WriteLine($"  {nameof(LastTimeStamp)}: {LastTimeStamp:yyyy/MM/dd HH:mm:ss.fffffff}");

                sw.WriteLine("【ヘッダ部分】");
                sw.WriteLine($"  {nameof(HeaderData.BeginTime)}: {HeaderData.BeginTime:yyyy/MM/dd HH:mm:ss.fffffff}");
                sw.WriteLine($"  GpioFlags: {Convert.ToString(HeaderData.GpioFlags, 2).PadLeft(8, '0')}");
                sw.WriteLine($"  {nameof(HeaderData.SpeedPulse)}: {HeaderData.SpeedPulse}");
                // The header words are read from the first record, so the list must not be empty
                // here.
                sw.WriteLine($"  生データ: " + String.Join(",", SensorDatas.ElementAt(0).m_ReadDataHead.Select(rawElm => $"{rawElm:X4}")));

                sw.WriteLine("【データ部分】");
                int i = 0;
                foreach (var sd in SensorDatas)
                {
                    sw.WriteLine($"  《{i}》");
                    sw.WriteLine($"    {nameof(sd.TimeStamp)}: {sd.TimeStamp:yyyy/MM/dd HH:mm:ss.fffffff}");
                    sw.WriteLine($"    {nameof(sd.Speed)}: {sd.Speed}");
                    sw.WriteLine($"    {nameof(sd.AccelerationUpDown)}: {sd.AccelerationUpDown}");
                    sw.WriteLine($"    {nameof(sd.AccelerationLeftRight)}: {sd.AccelerationLeftRight}");
                    sw.WriteLine($"    {nameof(sd.AccelerationFrontRear)}: {sd.AccelerationFrontRear}");
                    sw.WriteLine($"    {nameof(sd.IsRunning)}: {sd.IsRunning}");
                    sw.WriteLine($"    {nameof(sd.IsWinkerR)}: {sd.IsWinkerR}");
                    sw.WriteLine($"    {nameof(sd.IsWinkerL)}: {sd.IsWinkerL}");
                    sw.WriteLine($"    {nameof(sd.IsBraked)}: {sd.IsBraked}");
                    sw.WriteLine($"    {nameof(sd.m_Latitude)}: {sd.m_Latitude}");
                    sw.WriteLine($"    {nameof(sd.m_Longitude)}: {sd.m_Longitude}");
                    sw.WriteLine($"    {nameof(sd.m_iIsRunning)}: {sd.m_iIsRunning}");
                    sw.WriteLine($"    生データ: " + String.Join(",", sd.m_ReadData.Select(rawElm => $"{rawElm:X4}")));
                    ++i;
                }
            }
        }

        /// <summary>
        /// 注目しているセンサーの書き込み出力
        /// </summary>
        [Conditional("DEBUG")]
        private void WriteAccelerationSensorValue()
        {
            // 出力先のパスを定義。
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"VALTELIN Test\AccelerationSensor\" + SensorFileInfo.Directory.Parent.Name);

            // ファイルが存在しているか確認。
            if (!Directory.Exists(file))
            {
                // ファイルが存在しなければ作成。
                Directory.CreateDirectory(file);
            }

            // 出力内容。
            using (StreamWriter sw = new StreamWriter(Path.Combine(file, Path.ChangeExtension(SensorFileInfo.Name, "csv")), false, Encoding.GetEncoding("shift_jis")))
            {
                // Writes a Shift_JIS CSV under "VALTELIN Test\AccelerationSensor\<parent folder
                // name>", one row per record, with the raw min/max words followed by the converted
                // values.
                sw.Write("インデックス,タイムスタンプ,");
                sw.WriteLine(IsDriveRecorder4 ? "前後(X軸)最小値,前後(X軸)最大値,左右(Y軸)最小値,左右(Y軸)最大値,上下(Z軸)最小値,上下(Z軸)最大値,,前後(X軸)G値,左右(Y軸)G値,上下(Z軸)G値(-1.0G済)" : "前後(Z軸)最小値,前後(Z軸)最大値,左右(Y軸)最小値,左右(Y軸)最大値,上下(X軸)最小値,上下(X軸)最大値,,前後(Z軸)G値(符号反転済),左右(Y軸)G値,上下(X軸)G値(-1.0G済)");

                int i = 0;
                foreach (var sd in SensorDatas)
                {
                    sw.Write($"{i},");
                    sw.Write($"{sd.TimeStamp:yyyy/MM/dd HH:mm:ss.fffffff},");
                    // The raw word indexes follow the record layout. The 56-byte format's
                    // acceleration words are words 6-11 in stored order; the 48-byte format's are
                    // words 4-9, printed as 8,9, 6,7, 4,5 to match the axis swap in
                    // GetAcceleration.
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 6 : 8]},");
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 7 : 9]},");
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 8 : 6]},");
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 9 : 7]},");
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 10 : 4]},");
                    sw.Write($"{sd.m_ReadData[IsDriveRecorder4 ? 11 : 5]},");
                    sw.Write(',');
                    sw.Write($"{sd.AccelerationFrontRear},");
                    sw.Write($"{sd.AccelerationLeftRight},");
                    sw.Write($"{sd.AccelerationUpDown}");
                    sw.Write(Environment.NewLine);

                    ++i;
                }
            }
        }
        #endregion
    }
}
