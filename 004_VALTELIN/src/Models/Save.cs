/*
 * Exports a chosen time range of recorded sensor-file groups, either as a TMY archive (cut videos
 * plus a cut sensor file, zipped) or as separate videos that are then re-encoded to WMV. The
 * public SetData must run first: it stores the range, picks the groups that overlap it and
 * configures the overlay and mosaic. CutOutVideoFileWithinRangeAsync copies, joins and trims the
 * source videos with FFmpeg and OpenH264 in a temp folder. For WMV output, TranscodeVideoFileAsync
 * then re-encodes each cut file with Media Foundation, passing every frame through RGB32 so the
 * overlay can draw on it. Progress across both phases is shared through the completed and total
 * step counters, and a single cancellation source stops FFmpeg runs, encryption and the transcode
 * loop. IsDownloadedAsync and DownloadAsync check and install the OpenH264 DLL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ionic.BZip2;
using VALTELIN.Common;
using VALTELIN.Common.Extensions;
using VALTELIN.Common.Hash;
using VALTELIN.Common.Security;
using VALTELIN.Controls;
using VALTELIN.Extensions.SharpDX.MediaFoundation;
using VALTELIN.Properties;
using VALTELIN.Settings;
using VALTELIN.ViewModels;
using SharpDX;
using SharpDX.MediaFoundation;

namespace VALTELIN.Models
{
	public partial class Save : IDisposable
	{
		/// <summary>
		/// Receives every decoded RGB32 frame during transcoding; the public SetData fills its
		/// mosaic and overlay settings, and each transcode resets it to the source frame size.
		/// </summary>
		private OverlayWithMosaic m_OverlayWithMosaic;

		/// <summary>
		/// Created once per instance and never replaced, so after Cancel every later FFmpeg run,
		/// encryption step and transcode on this object sees a cancelled token.
		/// </summary>
		private CancellationTokenSource m_CancelTokenSource;

		/// <summary>
		/// Number of output steps already finished; ToTotalProgressRate raises it each time a step
		/// reports exactly 100.
		/// </summary>
		private int m_CompletedFileCount;

		/// <summary>
		/// Set by GetTotalFileCount at the start of the cut-out and then used as the divisor for
		/// all progress of both phases, so the cut-out must run before any transcode on the same
		/// instance.
		/// </summary>
		private int m_TotalFileCount;

		/// <summary>
		/// Groups overlapping the inclusive range, in view-model order. Element 0 supplies the
		/// reference timestamp and recorder flags, so an empty list makes the cut-out throw on
		/// indexing.
		/// </summary>
		private List<SensorFileGroup> m_TargetGroups;

		private DateTime m_BeginDateTime;

		private DateTime m_EndDateTime;

		public OverlayWithMosaic OverlayWithMosaic => m_OverlayWithMosaic;

		/// <summary>
		/// Chooses the compressed download by process bitness; the matching hash in
		/// OpenH264DownloadFileHash and OpenH264DllFileHashList follows the same test.
		/// </summary>
		private static string OpenH264DownloadFileName
		{
			get
			{
				if (!Environment.Is64BitProcess)
				{
					return "openh264-2.1.1-win32.dll.bz2";
				}
				return "openh264-2.3.0-win64.dll.bz2";
			}
		}

		private static string OpenH264DownloadUrl => "http://ciscobinary.openh264.org/" + OpenH264DownloadFileName;

		private static string OpenH264DownloadFilePath => Path.Combine(Path.GetDirectoryName(Protect.FFmpegFilePath), OpenH264DownloadFileName);

		/// <summary>
		/// The DLL sits beside the FFmpeg executable; IsDownloadedAsync hashes this path and the
		/// elevated helper writes to it.
		/// </summary>
		private static string OpenH264DllFilePath => Path.Combine(Path.GetDirectoryName(Protect.FFmpegFilePath), "libopenh264.dll");

		/// <summary>
		/// SHA-1 of the compressed download, checked before it is decompressed.
		/// </summary>
		private static string OpenH264DownloadFileHash
		{
			get
			{
				if (!Environment.Is64BitProcess)
				{
					return "349dfffb30ac41e9de040522639748049c8eea8c";
				}
				return "b0e207f92e5e0f5aa3fb5abbb01e3311f2d11db3";
			}
		}

		/// <summary>
		/// SHA-1 values accepted for the installed DLL, one per bitness, given as a list for
		/// MatchHashSha1Async.
		/// </summary>
		private static List<string> OpenH264DllFileHashList
		{
			get
			{
				List<string> list = new List<string>();
				if (!Environment.Is64BitProcess)
				{
					list.Add("c93fcd3511f6f4eab4cbcf3d2d20f399bfd36e2e");
				}
				else
				{
					list.Add("7ff08b2b7d95c9609e35edc3e476ce59abd71909");
				}
				return list;
			}
		}

		/// <summary>
		/// Helper program next to the entry assembly that DownloadAsync runs elevated to copy the
		/// DLL into place.
		/// </summary>
		private static string CopyFileFilePath => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "cisco_openh264_download.exe");

		/// <summary>
		/// When false, the export is a TMY archive instead of separate video files.
		/// </summary>
		public bool IsSaveWmv { get; private set; }

		public bool IsSaveOutsideVideo { get; private set; }

		public bool IsSaveInsideVideo { get; private set; }

		public bool IsSaveBothVideo { get; private set; }

		/// <summary>
		/// Destination that the finished TMY archive is copied to, overwriting any file there.
		/// </summary>
		public string TmyFilePath { get; set; }

		/// <summary>
		/// Holds every file of each target group, while the cut-out uses only the first file of
		/// each group.
		/// </summary>
		public List<SensorFile> TargetSensorFiles { get; private set; }

		public Save()
		{
			m_OverlayWithMosaic = new OverlayWithMosaic();
			m_CancelTokenSource = new CancellationTokenSource();
		}

		/// <summary>
		/// Returns a numerator and denominator applied to the joined frame, whose width is doubled
		/// by padding. For example, (1, 2) turns a padded 2w x h frame into w x h/2; any resolution
		/// not listed falls back to (1, 2).
		/// </summary>
		private (int, int) GetBothVideoScaleDownRate(SensorFile sensorFile)
		{
			VideoFrameResolution videoFrameResolution = sensorFile.GetLargeVideoFrameResolution();
			if (videoFrameResolution == VideoFrameResolution.FullHd)
			{
				return (1, 2);
			}
			if (videoFrameResolution == VideoFrameResolution.Hd)
			{
				return (3, 4);
			}
			if (videoFrameResolution == VideoFrameResolution.QuarterHd)
			{
				return (2, 3);
			}
			return (1, 2);
		}

		/// <summary>
		/// Counts the progress steps of one export. For example, WMV with outside and joined
		/// selected gives 3 cut-out steps (inside, outside, joined) plus 2 transcodes, so 5; a TMY
		/// export of a recording with an inside video gives 2.
		/// </summary>
		private int GetTotalFileCount(bool isAddAudio)
		{
			int cutOutFileCount;
			if (!IsSaveWmv)
			{
				// The archive cuts the inside video only when the recording has one.
				cutOutFileCount = ((m_TargetGroups[0].Files[0].VideoFileInfoS != null) ? 2 : 1);
			}
			else if (IsSaveBothVideo)
			{
				cutOutFileCount = 3;
			}
			else
			{
				cutOutFileCount = ((!IsSaveOutsideVideo || !IsSaveInsideVideo) ? 1 : 2);
			}
			// An outside-only WMV export that borrows audio still cuts the inside video first,
			// which adds one step.
			if (isAddAudio && IsSaveWmv && !IsSaveBothVideo && IsSaveOutsideVideo && !IsSaveInsideVideo)
			{
				cutOutFileCount++;
			}
			int transcodeFileCount = 0;
			if (IsSaveWmv)
			{
				// One transcode step per selected WMV output.
				transcodeFileCount = new bool[3] { IsSaveOutsideVideo, IsSaveInsideVideo, IsSaveBothVideo }.Count((bool flag) => flag);
			}
			return cutOutFileCount + transcodeFileCount;
		}

		/// <summary>
		/// Maps one step's percentage onto the whole export. With 4 steps, 1 completed and 50
		/// reported, the result is 25 + 12.5 = 37.5. The counter is raised after computing, so a
		/// 100 report returns the end of the current step; reporting 100 twice for one step would
		/// count it twice.
		/// </summary>
		private double ToTotalProgressRate(double progressRate)
		{
			double result = (double)m_CompletedFileCount / m_TotalFileCount * 100.0 + progressRate / m_TotalFileCount;
			if (progressRate == 100.0)
			{
				m_CompletedFileCount++;
			}
			return result;
		}

		/// <summary>
		/// Expects m_BeginDateTime and m_EndDateTime to be set already, as the public overload
		/// does. A group is kept when any part of it falls inside the inclusive range.
		/// </summary>
		private void SetData(MainWindowViewModel viewModel)
		{
			IsSaveWmv = viewModel.IsExportWMV;
			IsSaveOutsideVideo = viewModel.IsExportShagaiEizou;
			IsSaveInsideVideo = viewModel.IsExportShanaiEizou;
			IsSaveBothVideo = viewModel.IsExportNaigaiEizou;
			m_TargetGroups = (from fileGroup in viewModel.SensorFileGroups
				where fileGroup.LastTimeStamp >= m_BeginDateTime && fileGroup.FirstTimeStamp <= m_EndDateTime
				select fileGroup).ToList();
			TargetSensorFiles = m_TargetGroups.SelectMany((SensorFileGroup g) => g.Files).ToList();
			TraceUtil.Info(new StackTrace(fNeedFileInfo: true), "save target sensor files: {0}", string.Join(", ", m_TargetGroups.SelectMany((SensorFileGroup g) => from f in g.Files
				select f.SensorFileInfo.Name)));
		}

		/// <summary>
		/// Returns paths only for the WMV outputs that were selected; for a TMY export all three
		/// are null because the archive has already been copied to TmyFilePath.
		/// </summary>
		public async Task<(string outsideOutputFilePath, string insideOutputFilePath, string bothOutputFilePath)> CutOutVideoFileWithinRangeAsync(Action<double> progressCallback)
		{
			bool isSaveTmy = !IsSaveWmv;
			StackTrace stack = new StackTrace(fNeedFileInfo: true);
			// Every temp file shares this prefix in the "valtelin" temp folder, with a 'J' added
			// for DriveRecorder4 sources, and gets suffixes such as M.MOV, S.MOV, MS.MOV, M.BIN
			// and .TMY.
			string tempFilePath = Path.Combine(Path.GetTempPath(), "valtelin", $"Temp{(m_TargetGroups[0].Files[0].IsDriveRecorder4 ? new char?('J') : ((char?)null))}{DateTime.Now.Ticks}");
			DateTime firstTimeStamp = m_TargetGroups[0].FirstTimeStamp;
			DateTime beginTimeLimit = firstTimeStamp.AddSeconds(0.5);
			// Seek offset into the first group. When the begin is more than 0.5 s after the first
			// timestamp, the seek starts 0.5 s early: first 10:00:00 and begin 10:00:05 give 4.5
			// s, while begin 10:00:00.3 gives 0.3 s.
			TimeSpan beginTime = ((!(m_BeginDateTime > beginTimeLimit)) ? (m_BeginDateTime - firstTimeStamp) : (m_BeginDateTime - beginTimeLimit));
			// The length is not extended by that 0.5 s, so the cut starts earlier but keeps the
			// range's length.
			TimeSpan duration = m_EndDateTime - m_BeginDateTime;
			// Only the first file of each group is cut.
			List<SensorFile> targetSensorFiles = m_TargetGroups.Select((SensorFileGroup targetGroup) => targetGroup.Files[0]).ToList();
			bool isExistInsideVideoFile = targetSensorFiles[0].VideoFileInfoS != null;
			int insideVideoFileCount = targetSensorFiles.Count((SensorFile sensorFile) => sensorFile.VideoFileInfoS != null);
			// All groups must either have an inside video or all lack one; a mix throws with a
			// localized message.
			if (insideVideoFileCount > 0 && insideVideoFileCount != targetSensorFiles.Count)
			{
				throw new Exception(Messages.保存_車内映像有無混在);
			}
			foreach (SensorFileGroup targetGroup in m_TargetGroups)
			{
				targetGroup.DecryptVideoFile(null);
			}
			bool isAddAudio = IsAddAudio(targetSensorFiles[0]);
			m_TotalFileCount = GetTotalFileCount(isAddAudio);
			// Reports 10 percent of the first step once decryption is done.
			progressCallback(ToTotalProgressRate(10.0));
			List<string> ffmpegCommonArgs = new List<string> { "-loglevel", "info" };
			// Only TMY exports of DriveRecorder4 recordings get encrypted outputs.
			bool isEncryptVideoFile = isSaveTmy && targetSensorFiles[0].IsDriveRecorder4;
			// Creates the temp folder and makes it the process-wide current directory, because
			// FFmpeg arguments and files.txt use bare file names relative to it.
			Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.GetDirectoryName(tempFilePath)).FullName);
			string outsideOutputFilePath = tempFilePath + "M.MOV";
			string insideOutputFilePath = tempFilePath + "S.MOV";
			string bothOutputFilePath = tempFilePath + "MS.MOV";
			// The inside video is cut first because, when audio is borrowed, the outside cut reads
			// its audio from this inside output; the inside cut itself never adds audio.
			if (isAddAudio || (isExistInsideVideoFile && (IsSaveInsideVideo || IsSaveBothVideo || isSaveTmy)))
			{
				TraceUtil.Info(stack, "start to cutout inside video.");
				await CutOutVideoFileAsync(VideoKind.Inside, targetSensorFiles, insideOutputFilePath, beginTime, duration, isAddAudio: false, ffmpegCommonArgs, isEncryptVideoFile);
				progressCallback(ToTotalProgressRate(100.0));
				TraceUtil.Info(stack, "finished to cutout inside video.");
			}
			// A TMY export always includes the outside video.
			if (IsSaveOutsideVideo || IsSaveBothVideo || isSaveTmy)
			{
				TraceUtil.Info(stack, "start to cutout outside video.");
				await CutOutVideoFileAsync(VideoKind.Outside, targetSensorFiles, outsideOutputFilePath, beginTime, duration, isAddAudio, ffmpegCommonArgs, isEncryptVideoFile);
				progressCallback(ToTotalProgressRate(100.0));
				TraceUtil.Info(stack, "finished to cutout outside video.");
			}
			// The joined video is built from both cut outputs, so it must follow both cuts.
			if (IsSaveBothVideo && isExistInsideVideoFile && IsSaveWmv)
			{
				TraceUtil.Info(stack, "start to cutout joined video.");
				await CreateBothVideoFileAsync(targetSensorFiles, outsideOutputFilePath, insideOutputFilePath, bothOutputFilePath, ffmpegCommonArgs);
				progressCallback(ToTotalProgressRate(100.0));
				TraceUtil.Info(stack, "finished to cutout joined video.");
			}
			// The moved files end up only inside the archive, which is copied to TmyFilePath.
			if (isSaveTmy)
			{
				TraceUtil.Info(stack, "start to cutout sensor-file for tmy.");
				string sensorFilePath = tempFilePath + "M.BIN";
				string resultTmyFilePath = tempFilePath + ".TMY";
				CreateCutOutSensorFile(sensorFilePath);
				CreateTmyFile(GetVideoFilePath(), resultTmyFilePath);
				TraceUtil.Info(stack, "finished to cutout sensor-file for tmy.");
				// Archive contents in order: outside video, the inside video when present, then
				// the cut sensor file.
				IEnumerable<string> GetVideoFilePath()
				{
					yield return outsideOutputFilePath;
					if (isExistInsideVideoFile)
					{
						yield return insideOutputFilePath;
					}
					yield return sensorFilePath;
				}
			}
			if (!IsSaveWmv)
			{
				return (null, null, null);
			}
			return (IsSaveOutsideVideo ? outsideOutputFilePath : null, IsSaveInsideVideo ? insideOutputFilePath : null, IsSaveBothVideo ? bothOutputFilePath : null);
		}

		/// <summary>
		/// Copies the source videos into the temp folder, optionally joins several into one, then
		/// trims with FFmpeg. -ss comes before the first -i, so it seeks only that input; the
		/// second input, the inside cut that borrows audio, already starts at the range begin.
		/// </summary>
		private async Task CutOutVideoFileAsync(VideoKind videoKind, List<SensorFile> targetSensorFiles, string outputFilePath, TimeSpan beginTime, TimeSpan duration, bool isAddAudio, IEnumerable<string> ffmpegCommonArgs, bool isEncryptCondition)
		{
			string targetDirectoryPath = Path.GetDirectoryName(outputFilePath);
			foreach (SensorFile targetSensorFile in targetSensorFiles)
			{
				FileInfo fileInfo = ((videoKind != VideoKind.Outside) ? targetSensorFile.VideoFileInfoS : targetSensorFile.VideoFileInfoM);
				string destinationFileName = Path.Combine(targetDirectoryPath, fileInfo.Name);
				// Copies overwrite files of the same name left by an earlier cut.
				File.Copy(fileInfo.FullName, destinationFileName, overwrite: true);
			}
			List<string> arguments = new List<string>();
			arguments.AddRange(ffmpegCommonArgs);
			arguments.Add("-ss", beginTime.ToString());
			string videoFileName = null;
			try
			{
				// Several groups are concatenated first; a single group uses its copied file
				// directly.
				if (targetSensorFiles.Count > 1)
				{
					videoFileName = await ConcatenateVideoFilesAsync(videoKind, targetSensorFiles, outputFilePath, ffmpegCommonArgs);
				}
				else
				{
					videoFileName = ((videoKind != VideoKind.Outside) ? targetSensorFiles[0].VideoFileInfoS.Name : targetSensorFiles[0].VideoFileInfoM.Name);
				}
				arguments.Add("-i", videoFileName);
				string extendedAudioFileName = null;
				if (videoKind == VideoKind.Outside & isAddAudio)
				{
					// Derives the inside output name by replacing the last character of the base
					// name with S, so "TempM.MOV" becomes "TempS.MOV".
					extendedAudioFileName = Path.GetFileNameWithoutExtension(outputFilePath);
					string extension = Path.GetExtension(outputFilePath);
					extendedAudioFileName = extendedAudioFileName.Substring(0, extendedAudioFileName.Length - 1) + "S" + extension;
					arguments.Add("-i", extendedAudioFileName);
				}
				arguments.Add("-t", duration.ToString());
				// For concatenated input, the bitrate is read from the joined intermediate file.
				AppendCodec(arguments, targetSensorFiles[0].IsDriveRecorder2, videoFileName);
				if (extendedAudioFileName != null)
				{
					// Takes video from the first input and audio from the second.
					arguments.Add("-map", "0:v");
					arguments.Add("-map", "1:a");
				}
				arguments.Add(Path.GetFileName(outputFilePath));
				await ExecuteFFmpegAsync(arguments, ValidateConsoleOutput);
			}
			finally
			{
				// Deletes only the concatenated intermediate; a single-group run uses the copied
				// source and leaves it in place.
				if (targetSensorFiles.Count > 1 && videoFileName != null)
				{
					File.Delete(videoFileName);
				}
			}
			// Runs only after FFmpeg succeeded; it checks cancellation first.
			EncryptVideoFile(outputFilePath, isEncryptCondition);
		}

		/// <summary>
		/// Writes files.txt in the current directory with one "file 'name'" line per group in group
		/// order, joins them with FFmpeg's concat demuxer using stream copy into
		/// "&lt;base&gt;.Concat&lt;ext&gt;", and returns that name. files.txt is deleted even when
		/// FFmpeg fails.
		/// </summary>
		private async Task<string> ConcatenateVideoFilesAsync(VideoKind videoKind, List<SensorFile> sensorFiles, string outputFilePath, IEnumerable<string> ffmpegCommonArgs)
		{
			try
			{
				string concatenationVideoFileName = Path.GetFileNameWithoutExtension(outputFilePath) + ".Concat" + Path.GetExtension(outputFilePath);
				Func<SensorFile, string> selector = (SensorFile file) => "file '" + file.VideoFileInfoM.Name + "'";
				if (videoKind == VideoKind.Inside)
				{
					selector = (SensorFile file) => "file '" + file.VideoFileInfoS.Name + "'";
				}
				File.WriteAllLines("files.txt", sensorFiles.Select(selector));
				List<string> arguments = new List<string>();
				arguments.AddRange(ffmpegCommonArgs);
				arguments.Add("-f", "concat");
				arguments.Add("-i", "files.txt");
				arguments.Add("-c", "copy");
				arguments.Add(concatenationVideoFileName);
				await ExecuteFFmpegAsync(arguments, ValidateConsoleOutput);
				return concatenationVideoFileName;
			}
			finally
			{
				File.Delete("files.txt");
			}
		}

		/// <summary>
		/// Places the outside video on the left, pads the width to double, overlays the inside
		/// video at x equal to its own width, then scales the result. Without extra scaling, the
		/// filter reads "[0:v] pad=2*iw:ih [left];[left][1:v] overlay=w:0,scale=1*iw/2:1*ih/2" for
		/// a (1, 2) rate.
		/// </summary>
		private async Task CreateBothVideoFileAsync(List<SensorFile> targetSensorFiles, string outsideOutputFilePath, string insideOutputFilePath, string bothOutputFilePath, IEnumerable<string> ffmpegCommonArgs)
		{
			SensorFile targetSensorFile = targetSensorFiles[0];
			(uint, uint) anotherSensorFileVideoFrameSize = targetSensorFile.GetLargeVideoFrameSize();
			List<string> arguments = new List<string>();
			arguments.AddRange(ffmpegCommonArgs);
			arguments.Add("-i", Path.GetFileName(outsideOutputFilePath));
			arguments.Add("-i", Path.GetFileName(insideOutputFilePath));
			StringBuilder filterBuilder = new StringBuilder();
			var (scaleNumerator, scaleDenominator) = GetBothVideoScaleDownRate(targetSensorFile);
			// Whichever side has the smaller frame is first scaled to the larger frame size, so
			// both halves match and overlay=w:0 lands exactly at the padded edge.
			string leftAdditionalFilter = (targetSensorFile.IsSmallerOutsideVideoFrameSize ? $"scale={anotherSensorFileVideoFrameSize.Item1}:{anotherSensorFileVideoFrameSize.Item2}," : null);
			string rightAdditionalFilter = (targetSensorFile.IsSmallerInsideVideoFrameSize ? $"[1:v]scale={anotherSensorFileVideoFrameSize.Item1}:{anotherSensorFileVideoFrameSize.Item2} [right];" : null);
			string rightStreamName = ((!targetSensorFile.IsSmallerInsideVideoFrameSize) ? "[1:v]" : "[right]");
			filterBuilder.Append("[0:v]" + leftAdditionalFilter + " pad=2*iw:ih [left];" + rightAdditionalFilter);
			filterBuilder.Append($"[left]{rightStreamName} overlay=w:0,scale={scaleNumerator}*iw/{scaleDenominator}:{scaleNumerator}*ih/{scaleDenominator}");
			arguments.Add("-filter_complex", filterBuilder.ToString());
			// With two files, AppendCodec uses the higher of their two bitrates.
			AppendCodec(arguments, targetSensorFiles[0].IsDriveRecorder2, outsideOutputFilePath, insideOutputFilePath);
			arguments.Add(Path.GetFileName(bothOutputFilePath));
			await ExecuteFFmpegAsync(arguments, ValidateConsoleOutput);
		}

		/// <summary>
		/// For one file the bitrate is the source bitrate raised to bpp x fps x width x height /
		/// 1000 when that is higher. If the setting were 0.1, a 30 fps 1280x720 source needs
		/// 2764.8, rounded to 2765k. DriveRecorder2 quarter-HD adds 0.6 to bpp; otherwise a 7 fps
		/// source adds 0.25.
		/// </summary>
		private void AppendCodec(List<string> arguments, bool isDriveRecorder2, string videoFileName, string videoFileName2 = null)
		{
			VideoFileInfo sourceFileInfo = VideoFileInfo.GetVideoFileInfo(Path.GetFullPath(videoFileName));
			uint destinationBitrate = sourceFileInfo.VideoBitrate;
			if (videoFileName2 == null)
			{
				// The frame width is cast directly to the resolution enum before it is compared.
				VideoFrameResolution videoFrameResolution = (VideoFrameResolution)(int)sourceFileInfo.VideoFrameWidth;
				int videoFrameRate = (int)sourceFileInfo.VideoFrameRate;
				double bitPerPixcelForVideoBitrate = AppSettings.FileExport.BitPerPixcelForVideoBitrate;
				if (isDriveRecorder2 && videoFrameResolution == VideoFrameResolution.QuarterHd)
				{
					bitPerPixcelForVideoBitrate += 0.6;
				}
				else if (videoFrameRate == 7)
				{
					bitPerPixcelForVideoBitrate += 0.25;
				}
				double requiredBitrate = bitPerPixcelForVideoBitrate * sourceFileInfo.VideoFrameRate * sourceFileInfo.VideoFrameWidth * sourceFileInfo.VideoFrameHeight / 1000.0;
				if (requiredBitrate > destinationBitrate)
				{
					destinationBitrate = (uint)Math.Round(requiredBitrate, MidpointRounding.AwayFromZero);
				}
			}
			else
			{
				VideoFileInfo videoFileInfo = VideoFileInfo.GetVideoFileInfo(Path.GetFullPath(videoFileName2));
				if (videoFileInfo.VideoBitrate > sourceFileInfo.VideoBitrate)
				{
					destinationBitrate = videoFileInfo.VideoBitrate;
				}
			}
			// Video is encoded with libopenh264, which needs the downloaded DLL; audio is 16-bit
			// PCM, resampled to 48000 Hz only for WMV exports.
			arguments.Add("-vcodec", "libopenh264");
			arguments.Add("-b:v", $"{destinationBitrate}k");
			arguments.Add("-acodec", "pcm_s16le");
			if (IsSaveWmv)
			{
				arguments.Add("-ar", "48000");
			}
		}

		/// <summary>
		/// Runs FFmpeg with this instance's cancellation token and waits for it to exit. The
		/// validator runs before the full output is logged, so when it throws, only the standard
		/// error it logged itself is recorded.
		/// </summary>
		private async Task<Medallion.Shell.CommandResult> ExecuteFFmpegAsync(List<string> arguments, Action<int, string> validateConsoleOutputCallback = null)
		{
			StackTrace stack = new StackTrace(fNeedFileInfo: true);
			TraceUtil.Info(stack, "FFmpeg start to run.\r\n>ffmpeg.exe {0}\r\n\r\n", string.Join("  ", arguments));
			using Medallion.Shell.Command command = Medallion.Shell.Command.Run(Protect.FFmpegFilePath, arguments, delegate(Medallion.Shell.Shell.Options options)
			{
				options.CancellationToken(m_CancelTokenSource.Token);
			});
			Medallion.Shell.CommandResult commandResult = await command.Task;
			validateConsoleOutputCallback?.Invoke(commandResult.ExitCode, commandResult.StandardError);
			TraceUtil.Info(stack, "FFmpeg executed. exit code:{0}\r\n------ Standard Output -------\r\n {1}\r\n------ Standard Error --------\r\n {2}\r\n------------------------------", commandResult.ExitCode, commandResult.StandardOutput, commandResult.StandardError);
			return commandResult;
		}

		/// <summary>
		/// Only exit code 1 counts as failure. Standard error containing the invalid-input line,
		/// ending in CRLF, selects a more specific localized message.
		/// </summary>
		private void ValidateConsoleOutput(int exitCode, string standardErrorOutput)
		{
			string errorMessage = null;
			if (exitCode == 1)
			{
				errorMessage = Messages.保存_切出失敗;
				if (Regex.IsMatch(standardErrorOutput, ": Invalid data found when processing input\\r\\n"))
				{
					errorMessage = Messages.保存_切出失敗_切出元ビデオ無効データ;
				}
				TraceUtil.Error(new StackTrace(fNeedFileInfo: true), "FFmpeg error: {0}", standardErrorOutput);
			}
			if (errorMessage != null)
			{
				throw new Exception(errorMessage);
			}
		}

		/// <summary>
		/// Writes "enc" plus the file name beside the file, deletes the plain file, then renames
		/// the encrypted one to the original name. Cancellation is checked even when nothing is
		/// encrypted.
		/// </summary>
		private void EncryptVideoFile(string videoFilePath, bool isEncryptCondition)
		{
			m_CancelTokenSource.Token.ThrowIfCancellationRequested();
			if (isEncryptCondition)
			{
				string outputFilePath = Path.Combine(Path.GetDirectoryName(videoFilePath), "enc" + Path.GetFileName(videoFilePath));
				Protect.EncryptFile(videoFilePath, outputFilePath, AppSettings.UserPreference.PasswordVideo, AppSettings.VideoFileEncryptKind);
				File.Delete(videoFilePath);
				File.Move(outputFilePath, videoFilePath);
			}
		}

		/// <summary>
		/// True when a DriveRecorder2 outside video without audio will be exported and an inside
		/// video exists to supply the audio.
		/// </summary>
		private bool IsAddAudio(SensorFile sensorFile)
		{
			bool result = false;
			bool isSaveTmy = !IsSaveWmv;
			if (sensorFile.IsDriveRecorder2 && (isSaveTmy || IsSaveBothVideo || IsSaveOutsideVideo) && sensorFile.VideoFileInfoS != null && !VideoFileInfo.GetVideoFileInfo(sensorFile.VideoFileInfoM.FullName).WithAudio)
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Writes one header, taken from the first record that passes the filters after its
		/// timestamp is copied into it, then DataLength values per record, with the pulse-count
		/// position replaced by any summed count. When no record passes, the file is created empty.
		/// </summary>
		private void CreateCutOutSensorFile(string sensorFilePath)
		{
			bool first = true;
			// Summed pulse counts go only to the written file; the loaded records keep their own
			// counts, so a later export of the same range sums them again from the originals.
			Dictionary<SensorDatum, ushort> summedSpeedPulseCounts = new Dictionary<SensorDatum, ushort>();
			ushort GetSpeedPulseCount(SensorDatum sensorData, int index) => summedSpeedPulseCounts.TryGetValue(sensorData, out ushort count) ? count : sensorData.m_ReadData[index];
			using BinaryWriter sensorFileWriter = new BinaryWriter(new FileStream(sensorFilePath, FileMode.Create, FileAccess.Write));
			for (int i = 0; i < m_TargetGroups.Count; i++)
			{
				SensorFileGroup sensorFileGroup = m_TargetGroups[i];
				SensorFile sensorFile = sensorFileGroup.Files[0];
				List<SensorDatum> sensorDatas = sensorFile.SensorDatas;
				if (i < m_TargetGroups.Count - 1)
				{
					SensorFileGroup nextSensorFileGroup = m_TargetGroups[i + 1];
					// When adjacent groups share the same second, the pulse counts of the boundary
					// records are summed and written for both records, so that second carries the
					// full count. The sum is truncated to ushort.
					if (sensorFileGroup.IsSameSecData(nextSensorFileGroup.Files.First()))
					{
						int speedPulseCountIndex = sensorFile.SpeedPulseCountIndex;
						ushort speedPulseCount = (ushort)(GetSpeedPulseCount(sensorFileGroup.Files.Last().SensorDatas.Last(), speedPulseCountIndex) + GetSpeedPulseCount(nextSensorFileGroup.Files.First().SensorDatas.First(), speedPulseCountIndex));
						summedSpeedPulseCounts[sensorFileGroup.Files.Last().SensorDatas.Last()] = speedPulseCount;
						summedSpeedPulseCounts[nextSensorFileGroup.Files.First().SensorDatas.First()] = speedPulseCount;
					}
				}
				IEnumerable<SensorDatum> enumerable = sensorDatas;
				// Records at or before the previous group's last timestamp are skipped so
				// overlapping groups do not repeat seconds.
				if (i != 0)
				{
					SensorFileGroup previousGroup = m_TargetGroups[i - 1];
					enumerable = enumerable.SkipWhile((SensorDatum sensorData) => sensorData.TimeStamp <= previousGroup.LastTimeStamp);
				}
				// The range is inclusive, and records without header data are left out.
				enumerable = enumerable.Where((SensorDatum sensorData) => sensorData.TimeStamp >= m_BeginDateTime && sensorData.TimeStamp <= m_EndDateTime);
				enumerable = enumerable.Where((SensorDatum sensorData) => sensorData.m_ReadDataHead != null);
				foreach (SensorDatum item in enumerable)
				{
					if (first)
					{
						sensorFile.CopyTimeStamp(item.m_ReadData, item.m_ReadDataHead);
						for (int j = 0; j < sensorFile.HeaderLength; j++)
						{
							sensorFileWriter.Write(item.m_ReadDataHead[j]);
						}
						first = false;
					}
					for (int j = 0; j < sensorFile.DataLength; j++)
					{
						sensorFileWriter.Write(j == sensorFile.SpeedPulseCountIndex ? GetSpeedPulseCount(item, j) : item.m_ReadData[j]);
					}
				}
			}
		}

		/// <summary>
		/// Moves the given files into a fresh work folder beside the archive, zips that folder
		/// without compression and without its base name, and copies the archive to TmyFilePath.
		/// The work folder, including the moved files, and the temp archive are deleted even on
		/// failure.
		/// </summary>
		private void CreateTmyFile(IEnumerable<string> includeFilePaths, string tmyFilePath)
		{
			string workDirectoryPath = $"{Path.GetDirectoryName(tmyFilePath)}\\TMY{DateTime.Now.Ticks}";
			Directory.CreateDirectory(workDirectoryPath);
			try
			{
				foreach (string includeFilePath in includeFilePaths)
				{
					File.Move(includeFilePath, workDirectoryPath + "\\" + Path.GetFileName(includeFilePath));
				}
				ZipFile.CreateFromDirectory(workDirectoryPath, tmyFilePath, CompressionLevel.NoCompression, includeBaseDirectory: false);
				File.Copy(tmyFilePath, TmyFilePath, overwrite: true);
			}
			finally
			{
				Directory.Delete(workDirectoryPath, recursive: true);
				File.Delete(tmyFilePath);
			}
		}

		/// <summary>
		/// True only when the installed DLL matches an accepted SHA-1.
		/// </summary>
		public static async Task<bool> IsDownloadedAsync()
		{
			return await FileHash.MatchHashSha1Async(OpenH264DllFilePath, OpenH264DllFileHashList);
		}

		/// <summary>
		/// Downloads the compressed DLL into a temp folder, checks its SHA-1, decompresses it with
		/// BZip2, and runs the helper program elevated with "-c", the DLL name and the destination
		/// path. A nonzero helper exit throws. The temp folder is always deleted at the end.
		/// </summary>
		public static async Task DownloadAsync()
		{
			string tempFolderPath = Path.Combine(Path.GetTempPath(), "valtelin", "Download");
			Directory.CreateDirectory(tempFolderPath);
			try
			{
				string downloadFilePath = Path.Combine(tempFolderPath, OpenH264DownloadFileName);
				string dllFileName = Path.GetFileName(OpenH264DllFilePath);
				string dllFilePath = Path.Combine(tempFolderPath, dllFileName);
				IEnumerable<string> Arguments()
				{
					yield return "-c";
					yield return dllFileName;
					yield return OpenH264DllFilePath;
				}
				using (Stream downloadStream = await App.Current.HttpClient.GetStreamAsync(OpenH264DownloadUrl))
				using (FileStream writeStream = new FileStream(downloadFilePath, FileMode.Create, FileAccess.Write))
				{
					await downloadStream.CopyToAsync(writeStream);
				}
				// The hash is checked before decompression, so a mismatching download is never
				// unpacked.
				if (!(await FileHash.MatchHashSha1Async(downloadFilePath, OpenH264DownloadFileHash)))
				{
					throw new Exception(Messages.保存_OpenH264ダウンロード_ハッシュ値不一致);
				}
				using (FileStream openDownloadFileStream = File.OpenRead(downloadFilePath))
				using (BZip2InputStream decompressStream = new BZip2InputStream(openDownloadFileStream))
				using (FileStream copyDownloadFileStream = new FileStream(dllFilePath, FileMode.Create, FileAccess.Write))
				{
					await decompressStream.CopyToAsync(copyDownloadFileStream);
				}
				using Medallion.Shell.Command command = Medallion.Shell.Command.Run(CopyFileFilePath, Arguments(), delegate(Medallion.Shell.Shell.Options options)
				{
					options.WorkingDirectory(tempFolderPath).StartInfo(delegate(ProcessStartInfo startInfo)
					{
						startInfo.UpdateToRunAsAdministrator();
					});
				});
				if ((await command.Task).ExitCode != 0)
				{
					throw new Exception(Messages.保存_OpenH264ダウンロード_DLLコピー失敗);
				}
			}
			catch (HttpRequestException ex) when (ex.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure })
			{
				throw new Exception(Messages.保存_OpenH264ダウンロード_ページアクセス不可);
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
			{
				throw new OperationCanceledException(Messages.保存_OpenH264ダウンロード中止);
			}
			finally
			{
				Directory.Delete(tempFolderPath, recursive: true);
			}
		}

		/// <summary>
		/// Start and End must both have values. Overlay and mosaic settings are filled only for WMV
		/// exports. The mosaic list stays null when mosaic is off or no borders exist, and overlay
		/// data stays null when no overlay item is chosen.
		/// </summary>
		internal void SetData(MainWindowViewModel viewModel, List<MosaicBorder> mosaicBorders, double canvasWidth, double canvasHeight)
		{
			SaveViewModel saveViewModel = viewModel.SaveViewModel;
			m_BeginDateTime = saveViewModel.Start.Value;
			m_EndDateTime = saveViewModel.End.Value;
			SetData(viewModel);
			if (viewModel.IsExportWMV)
			{
				m_OverlayWithMosaic.MosaicBorderRectangles = (viewModel.IsExportMosaicValue && mosaicBorders.Any()) ? mosaicBorders.Select((MosaicBorder mosaicBorder) => mosaicBorder.RectangleInCanvas).ToList() : null;
				m_OverlayWithMosaic.CanvasSize = new Size(canvasWidth, canvasHeight);
				m_OverlayWithMosaic.OverlayItem = (viewModel.IsExportDateTimeValue ? OverlayItem.DateTime : OverlayItem.None) | (viewModel.IsExportSpeedValue ? OverlayItem.Speed : OverlayItem.None);
				// Overlay data covers the same inclusive range, with speed left null when it is
				// not exported.
				m_OverlayWithMosaic.OverlayDatas = ((m_OverlayWithMosaic.OverlayItem == OverlayItem.None) ? null : (from data in viewModel.SensorDatas
				where data.TimeStamp >= saveViewModel.Start.Value && data.TimeStamp <= saveViewModel.End.Value
				select new OverlayData
				{
					DateTime = data.TimeStamp,
					Speed = (viewModel.IsExportSpeedValue ? new double?(data.Speed) : null)
				}).ToList());
			}
		}

		/// <summary>
		/// Builds the reader, writer and two converters, connects the streams, then runs the sample
		/// loop; everything created here is disposed even when a step throws.
		/// </summary>
		public async Task TranscodeVideoFileAsync(VideoKind videoKind, string sourceFilePath, string destinationFilePath, Action<double> progressCallback)
		{
			m_OverlayWithMosaic.VideoKind = videoKind;
			SourceReader sourceReader = null;
			SinkWriter sinkWriter = null;
			Transform videoProcessorTransformRgb32 = null;
			Transform videoProcessorTransformYuv420 = null;
			try
			{
				StreamInfo streamInfo = new StreamInfo
				{
					SourceFileInfo = VideoFileInfo.GetVideoFileInfoByMediaFoundation(sourceFilePath, true)
				};
				(sourceReader, sinkWriter) = CreateReaderAndWriter(sourceFilePath, destinationFilePath);
				(videoProcessorTransformRgb32, videoProcessorTransformYuv420) = GetVideoProcessorTransform(in streamInfo);
				AddStreamToSinkWriter(ref streamInfo, sourceReader, sinkWriter);
				await ProcessSamplesAsync(streamInfo, sourceReader, sinkWriter, videoProcessorTransformRgb32, videoProcessorTransformYuv420, progressCallback);
			}
			finally
			{
				videoProcessorTransformRgb32?.Dispose();
				videoProcessorTransformRgb32 = null;
				videoProcessorTransformYuv420?.Dispose();
				videoProcessorTransformYuv420 = null;
				sourceReader?.Dispose();
				sourceReader = null;
				sinkWriter?.Dispose();
				sinkWriter = null;
			}
		}

		public void Cancel()
		{
			m_CancelTokenSource?.Cancel();
		}

		/// <summary>
		/// Hardware transforms are enabled for both reader and writer; the writer's output format
		/// follows from the destination path.
		/// </summary>
		private (SourceReader reader, SinkWriter writer) CreateReaderAndWriter(string sourceFilePath, string destinationFilePath)
		{
			using MediaAttributes sourceReaderAttributes = new MediaAttributes(0);
			using MediaAttributes sinkWriterAttributes = new MediaAttributes(0);
			sourceReaderAttributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms.Guid, true);
			SourceReader sourceReader = new SourceReader(sourceFilePath, sourceReaderAttributes);
			sinkWriterAttributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms.Guid, true);
			SinkWriter sinkWriter = MediaFactory.CreateSinkWriterFromURL(destinationFilePath, (IByteStream)null, sinkWriterAttributes);
			return (sourceReader, sinkWriter);
		}

		/// <summary>
		/// Returns an NV12-to-RGB32 converter for drawing on frames and an RGB32-to-NV12 converter
		/// to return them, both at the source size and rate.
		/// </summary>
		private (Transform videoProcessorTransformRgb32, Transform videoProcessorTransformYuv420) GetVideoProcessorTransform(in StreamInfo streamInfo)
		{
			Transform videoProcessorTransformRgb32 = GetVideoProcessorTransform();
			videoProcessorTransformRgb32.SetInputType(0, CreateVideoMediaTypeYuv420(in streamInfo.SourceFileInfo), 0);
			videoProcessorTransformRgb32.SetOutputType(0, CreateVideoMediaTypeRgb32(in streamInfo.SourceFileInfo), 0);
			Transform videoProcessorTransformYuv420 = GetVideoProcessorTransform();
			videoProcessorTransformYuv420.SetInputType(0, CreateVideoMediaTypeRgb32(in streamInfo.SourceFileInfo), 0);
			videoProcessorTransformYuv420.SetOutputType(0, CreateVideoMediaTypeYuv420(in streamInfo.SourceFileInfo), 0);
			return (videoProcessorTransformRgb32, videoProcessorTransformYuv420);
		}

		private Transform GetVideoProcessorTransform()
		{
			return new Transform(new Guid("98230571-0087-4204-b020-3282538e57d3"));
		}

		/// <summary>
		/// Adds a WMV3 output stream and has the reader decode video to NV12, which is also the
		/// writer's input. Without audio the audio index is set to -1; otherwise a WMA stream is
		/// added, the reader decodes to PCM, and the writer input takes the reader's actual PCM
		/// type. streamInfo is passed by ref so the caller's copy receives the writer indices.
		/// </summary>
		private void AddStreamToSinkWriter(ref StreamInfo streamInfo, SourceReader sourceReader, SinkWriter sinkWriter)
		{
			(int video, int? audio) sourceStreamIndex = streamInfo.SourceStreamIndex;
			sinkWriter.AddStream(CreateDestinationVideoMediaType(in streamInfo.SourceFileInfo), out streamInfo.VideoStreamIndex);
			MediaType videoMediaTypeYuv = CreateVideoMediaTypeYuv420(in streamInfo.SourceFileInfo);
			sourceReader.SetCurrentMediaType(sourceStreamIndex.video, videoMediaTypeYuv);
			sinkWriter.SetInputMediaType(streamInfo.VideoStreamIndex, videoMediaTypeYuv, null);
			if (!sourceStreamIndex.audio.HasValue)
			{
				streamInfo.AudioStreamIndex = -1;
				return;
			}
			sinkWriter.AddStream(CreateDestinationAudioMediaType(in streamInfo.SourceFileInfo), out streamInfo.AudioStreamIndex);
			using MediaType audioMediaTypePcm = new MediaType();
			audioMediaTypePcm.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Audio);
			audioMediaTypePcm.Set(MediaTypeAttributeKeys.Subtype.Guid, AudioFormatGuids.Pcm);
			sourceReader.SetCurrentMediaType(sourceStreamIndex.audio.Value, audioMediaTypePcm);
			MediaType currentMediaType = sourceReader.GetCurrentMediaType(sourceStreamIndex.audio.Value);
			sinkWriter.SetInputMediaType(streamInfo.AudioStreamIndex, currentMediaType, null);
		}

		/// <summary>
		/// Uses the source frame size and rate with square pixels, so frames match what the reader
		/// delivers.
		/// </summary>
		private MediaType CreateVideoMediaTypeYuv420(in VideoFileInfo sourceFileInfo)
		{
			MediaType nv12 = new MediaType();
			nv12.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Video);
			nv12.Set(MediaTypeAttributeKeys.Subtype.Guid, VideoFormatGuids.NV12);
			nv12.Set(MediaTypeAttributeKeys.FrameSize.Guid, sourceFileInfo.PackedVideoFrameSize);
			nv12.Set(MediaTypeAttributeKeys.FrameRate.Guid, sourceFileInfo.PackedVideoFrameRate);
			nv12.Set(MediaTypeAttributeKeys.PixelAspectRatio.Guid, 1u, 1u);
			nv12.Set(MediaTypeAttributeKeys.InterlaceMode.Guid, 2u);
			return nv12;
		}

		private MediaType CreateVideoMediaTypeRgb32(in VideoFileInfo sourceFileInfo)
		{
			MediaType rgb32 = new MediaType();
			rgb32.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Video);
			rgb32.Set(MediaTypeAttributeKeys.Subtype.Guid, VideoFormatGuids.Rgb32);
			rgb32.Set(MediaTypeAttributeKeys.FrameSize.Guid, sourceFileInfo.PackedVideoFrameSize);
			rgb32.Set(MediaTypeAttributeKeys.FrameRate.Guid, sourceFileInfo.PackedVideoFrameRate);
			rgb32.Set(MediaTypeAttributeKeys.PixelAspectRatio.Guid, 1u, 1u);
			rgb32.Set(MediaTypeAttributeKeys.InterlaceMode.Guid, 2u);
			return rgb32;
		}

		/// <summary>
		/// Uses the source video bitrate as the average output bitrate.
		/// </summary>
		private MediaType CreateDestinationVideoMediaType(in VideoFileInfo sourceFileInfo)
		{
			MediaType wmv3 = new MediaType();
			wmv3.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Video);
			wmv3.Set(MediaTypeAttributeKeys.Subtype.Guid, VideoFormatGuids.Wmv3);
			wmv3.Set(MediaTypeAttributeKeys.FrameSize.Guid, sourceFileInfo.PackedVideoFrameSize);
			wmv3.Set(MediaTypeAttributeKeys.FrameRate.Guid, sourceFileInfo.PackedVideoFrameRate);
			wmv3.Set(MediaTypeAttributeKeys.PixelAspectRatio.Guid, 1u, 1u);
			wmv3.Set(MediaTypeAttributeKeys.AvgBitrate.Guid, sourceFileInfo.VideoBitrate);
			wmv3.Set(MediaTypeAttributeKeys.InterlaceMode.Guid, 2u);
			return wmv3;
		}

		private MediaType CreateDestinationAudioMediaType(in VideoFileInfo sourceFileInfo)
		{
			return GetAudioOutputMediaType(in sourceFileInfo, AudioFormatGuids.WMAudioV9);
		}

		/// <summary>
		/// Keeps the available output types with the source channel count and picks the one whose
		/// average bytes per second is closest to the source; on a tie the earlier one wins. Source
		/// 16000 with 12000, 20000 and 16000 picks 16000. With no channel match, Aggregate throws
		/// on the empty sequence.
		/// </summary>
		private MediaType GetAudioOutputMediaType(in VideoFileInfo sourceFileInfo, Guid audioFormatGuid)
		{
			int bytePerSecond = (int)sourceFileInfo.AudioBytesPerSecond;
			uint channelCount = sourceFileInfo.AudioChannelCount;
			int GetAudioAvgDiffBytesPerSecond(MediaType mediaType)
			{
				return Math.Abs((int)mediaType.Get<uint>(MediaTypeAttributeKeys.AudioAvgBytesPerSecond.Guid) - bytePerSecond);
			}
			bool EqualsAudioChannelCount(MediaType mediaType)
			{
				return mediaType.Get<uint>(MediaTypeAttributeKeys.AudioNumChannels.Guid) == channelCount;
			}
			MediaType Choose(MediaType nearest, MediaType current)
			{
				return (GetAudioAvgDiffBytesPerSecond(current) >= GetAudioAvgDiffBytesPerSecond(nearest)) ? nearest : current;
			}
			return GetAudioOutputMediaTypes(audioFormatGuid).Where(EqualsAudioChannelCount).Aggregate(Choose);
		}

		/// <summary>
		/// Reads samples from any stream until each stream has ended. It forwards media type
		/// changes and stream ticks, sends video frames through NV12 to RGB32, the overlay, and
		/// back into the same sample, then writes every sample and reports progress. One RGB32
		/// sample and buffer are reused for all frames.
		/// </summary>
		private async Task ProcessSamplesAsync(StreamInfo streamInfo, SourceReader sourceReader, SinkWriter sinkWriter, Transform videoProcessorTransformRgb32, Transform videoProcessorTransformYuv420, Action<double> progressCallback)
		{
			int streamsCount = 0;
			var (sourceVideoStreamIndex, _) = streamInfo.SourceStreamIndex;
			Size2 sourceVideoFrameSize = streamInfo.SourceFileInfo.VideoFrameSize;
			// Reset must come before the buffer is allocated, because the buffer size is taken
			// from VideoFrameLength.
			m_OverlayWithMosaic.Reset(sourceVideoFrameSize);
			TOutputDataBuffer videoBuffer = default(TOutputDataBuffer);
			TOutputDataBuffer nv12Buffer = default(TOutputDataBuffer);
			Sample rgbSample = MediaFactory.CreateSample();
			try
			{
				MediaBuffer rgbMediaBuffer = MediaFactory.CreateMemoryBuffer(m_OverlayWithMosaic.VideoFrameLength);
				try
				{
					videoBuffer.PSample = rgbSample;
					videoBuffer.PSample.AddBuffer(rgbMediaBuffer);
					double progressRate = 0.0;
					sinkWriter.BeginWriting();
					Sample sourceSample;
					while (streamsCount < streamInfo.SourceFileInfo.StreamCount)
					{
						m_CancelTokenSource.Token.ThrowIfCancellationRequested();
						sourceSample = sourceReader.ReadSample(SourceReaderIndex.AnyStream, SourceReaderControlFlags.None, out var readStreamIndex, out var readFlags, out var timeStamp);
						try
						{
							// Maps the reader's stream to the writer's stream; an unknown stream
							// index throws.
							int destinationStreamIndex = streamInfo[readStreamIndex];
							if (readFlags.HasFlag(SourceReaderFlags.Currentmediatypechanged))
							{
								using MediaType mediaType = sourceReader.GetCurrentMediaType(readStreamIndex);
								sinkWriter.SetInputMediaType(destinationStreamIndex, mediaType, null);
							}
							if (readFlags.HasFlag(SourceReaderFlags.StreamTick))
							{
								sinkWriter.SendStreamTick(destinationStreamIndex, timeStamp);
							}
							if (sourceSample != null)
							{
								sourceSample.SampleTime = timeStamp;
								if (readStreamIndex == sourceVideoStreamIndex)
								{
									// Decoded NV12 frames can be longer than width*height*3/2. Two
									// thirds of the surplus is treated as a gap between the Y
									// plane and the interleaved UV plane, and the remaining third
									// as trailing space. For example, at 1280x720, lengthY is
									// 921600 and requiredLength is 1382400. A buffer of 1413120
									// bytes gives a padding of 30720, so threePartsOfLength is
									// 20480.
									int lengthY = sourceVideoFrameSize.Width * sourceVideoFrameSize.Height;
									int requiredLength = lengthY * 3 / 2;
									int halfLength = lengthY / 2;
									int currentLength = 0;
									int threePartsOfLength = 0;
									int lengthYPadding = 0;
									MediaBuffer bufferByIndex = sourceSample.GetBufferByIndex(0);
									try
									{
										IntPtr mediaBufferPtr = bufferByIndex.Lock(out var _, out currentLength);
										lengthYPadding = currentLength - requiredLength;
										if (lengthYPadding > 0)
										{
											// The UV plane is pulled down by threePartsOfLength so
											// that it sits right after the Y plane, because the
											// RGB32 transform expects a tightly packed frame of
											// exactly requiredLength bytes. The original layout is
											// put back after the round trip further down.
											threePartsOfLength = lengthYPadding * 2 / 3;
											Utilities.CopyMemory(mediaBufferPtr + lengthY, mediaBufferPtr + lengthY + threePartsOfLength, halfLength);
										}
									}
									finally
									{
										if (bufferByIndex != null)
										{
											bufferByIndex.Unlock();
											if (lengthYPadding > 0)
											{
												bufferByIndex.CurrentLength = requiredLength;
											}
											bufferByIndex.Dispose();
										}
									}
									videoBuffer.PSample.SampleTime = sourceSample.SampleTime;
									videoBuffer.PSample.SampleDuration = sourceSample.SampleDuration;
									videoProcessorTransformRgb32.ProcessInput(0, sourceSample, 0);
									videoProcessorTransformRgb32.ProcessOutput(TransformProcessOutputFlags.None, new TOutputDataBuffer[1] { videoBuffer }, out var _);
									try
									{
										IntPtr rgbMediaBufferPtr = rgbMediaBuffer.Lock(out var _, out var _);
										// The overlay time is the range begin plus the sample
										// timestamp, since Media Foundation times use the same
										// 100-ns units as ticks.
										DateTime timeStampDate = m_BeginDateTime.AddTicks(timeStamp);
										await m_OverlayWithMosaic.ProcessFrameAsync(rgbMediaBufferPtr, timeStampDate);
									}
									finally
									{
										rgbMediaBuffer.Unlock();
									}
									videoProcessorTransformYuv420.ProcessInput(0, videoBuffer.PSample, 0);
									// The output of the YUV420 transform goes straight into
									// sourceSample's own buffer, so no extra allocation is needed
									// per frame.
									nv12Buffer.PSample = sourceSample;
									videoProcessorTransformYuv420.ProcessOutput(TransformProcessOutputFlags.None, new TOutputDataBuffer[1] { nv12Buffer }, out var _);
									// Restores the padded layout by moving the UV plane back up by
									// threePartsOfLength, copying from the end downward in chunks
									// no longer than that gap so a chunk never overlaps its
									// target. At 1280x720, halfLength 460800 % 20480 = 10240, so a
									// 10240-byte tail moves first and then 20480-byte chunks
									// follow; the gap is zeroed and the original length restored.
									if (lengthYPadding > 0)
									{
										MediaBuffer bufferByIndex2 = sourceSample.GetBufferByIndex(0);
										try
										{
											IntPtr nv12MediaBufferPtr = bufferByIndex2.Lock(out var _, out var _);
											int movingLength = halfLength % threePartsOfLength;
											if (movingLength == 0)
											{
												movingLength = threePartsOfLength;
											}
											IntPtr sourcePtr = nv12MediaBufferPtr + lengthY + halfLength - movingLength;
											IntPtr destinationPtr = nv12MediaBufferPtr + lengthY;
											while (sourcePtr.ToInt64() >= destinationPtr.ToInt64())
											{
												Utilities.CopyMemory(sourcePtr + threePartsOfLength, sourcePtr, movingLength);
												sourcePtr -= threePartsOfLength;
												movingLength = threePartsOfLength;
											}
											Utilities.ClearMemory(nv12MediaBufferPtr + lengthY, 0, threePartsOfLength);
										}
										finally
										{
											if (bufferByIndex2 != null)
											{
												bufferByIndex2.Unlock();
												bufferByIndex2.CurrentLength = currentLength;
												bufferByIndex2.Dispose();
											}
										}
									}
								}
								sinkWriter.WriteSample(destinationStreamIndex, sourceSample);
								// Progress is the timestamp as a percentage of the source
								// duration.
								progressRate = (double)timeStamp / streamInfo.SourceFileInfo.Duration.Ticks * 100.0;
								progressCallback(ToTotalProgressRate(progressRate));
							}
							// An ended stream is deselected and counted so the loop can stop.
							if (readFlags.HasFlag(SourceReaderFlags.Endofstream))
							{
								sinkWriter.NotifyEndOfSegment(destinationStreamIndex);
								sourceReader.SetStreamSelection(readStreamIndex, false);
								streamsCount++;
							}
							// After the last stream ends the writer is finalized, and a closing
							// 100 is reported only if none was, so the step is counted once.
							if (streamsCount == streamInfo.SourceFileInfo.StreamCount)
							{
								sinkWriter.Finalize();
								if (progressRate < 100.0)
								{
									progressRate = 100.0;
									progressCallback(ToTotalProgressRate(progressRate));
								}
							}
						}
						finally
						{
							if (sourceSample != null)
							{
								sourceSample.Dispose();
							}
						}
						sourceSample = null;
					}
				}
				finally
				{
					if (rgbMediaBuffer != null)
					{
						rgbMediaBuffer.Dispose();
					}
				}
				rgbMediaBuffer = null;
			}
			finally
			{
				if (rgbSample != null)
				{
					rgbSample.Dispose();
				}
			}
			rgbSample = null;
		}

		/// <summary>
		/// Disposes the cancellation source and the overlay; later Cancel calls do nothing because
		/// the field is null.
		/// </summary>
		public void Dispose()
		{
			m_CancelTokenSource?.Dispose();
			m_CancelTokenSource = null;
			m_OverlayWithMosaic.Dispose();
		}

		/// <summary>
		/// Holds the source file info and the writer's stream indices. As a struct it is copied by
		/// value, so only the ref call fills the caller's copy.
		/// </summary>
		private struct StreamInfo
		{
			public VideoFileInfo SourceFileInfo;

			public int VideoStreamIndex;

			public int AudioStreamIndex;

			/// <summary>
			/// The video index must have a value, or .Value throws.
			/// </summary>
			public (int video, int? audio) SourceStreamIndex => (SourceFileInfo.VideoStreamIndex.Value, SourceFileInfo.AudioStreamIndex);

			/// <summary>
			/// Returns the writer index for a source stream. When the index is not the video stream
			/// and the source has no audio, .Value throws before the out-of-range exception.
			/// </summary>
			public int this[int sourceStreamIndex]
			{
				get
				{
					if (sourceStreamIndex == SourceFileInfo.VideoStreamIndex.Value)
					{
						return VideoStreamIndex;
					}
					if (sourceStreamIndex == SourceFileInfo.AudioStreamIndex.Value)
					{
						return AudioStreamIndex;
					}
					throw new IndexOutOfRangeException();
				}
			}
		}
	}
}
