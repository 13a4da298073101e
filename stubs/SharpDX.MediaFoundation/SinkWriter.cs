// Stand-in for SharpDX.MediaFoundation 4.0.1 (not served by any registry here): writing media files, samples, buffers,
// transforms and the transcode API's available output types.
// Windows Media Foundation is an OS component that is not on this machine: the objects throw NotSupportedException.
using System;

namespace SharpDX.MediaFoundation
{
	public static class MediaFactory
	{
		public static SinkWriter CreateSinkWriterFromURL(string url, IByteStream byteStream, MediaAttributes attributes)
		{
			throw MediaManager.NotAvailable();
		}

		public static Sample CreateSample()
		{
			throw MediaManager.NotAvailable();
		}

		public static MediaBuffer CreateMemoryBuffer(int maxLength)
		{
			throw MediaManager.NotAvailable();
		}

		public static Collection TranscodeGetAudioOutputAvailableTypes(Guid subType, TransformEnumFlag flags, MediaAttributes codecConfig)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public interface IByteStream
	{
	}

	[Flags]
	public enum TransformEnumFlag
	{
		All = 0x3F,
	}

	public class Collection : ComObject
	{
		public int ElementCount => throw MediaManager.NotAvailable();

		public ComObject GetElement(int index)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class SinkWriter : ComObject
	{
		public void AddStream(MediaType targetMediaType, out int streamIndex)
		{
			throw MediaManager.NotAvailable();
		}

		public void SetInputMediaType(int streamIndex, MediaType inputMediaType, MediaAttributes encodingParameters)
		{
			throw MediaManager.NotAvailable();
		}

		public void BeginWriting()
		{
			throw MediaManager.NotAvailable();
		}

		public void WriteSample(int streamIndex, Sample sample)
		{
			throw MediaManager.NotAvailable();
		}

		public void SendStreamTick(int streamIndex, long timestamp)
		{
			throw MediaManager.NotAvailable();
		}

		public void NotifyEndOfSegment(int streamIndex)
		{
			throw MediaManager.NotAvailable();
		}

#pragma warning disable CS0465 // the package names this method Finalize, after IMFSinkWriter::Finalize
		public void Finalize()
		{
			throw MediaManager.NotAvailable();
		}
#pragma warning restore CS0465
	}

	public class Sample : MediaAttributes
	{
		public long SampleTime
		{
			get => throw MediaManager.NotAvailable();
			set => throw MediaManager.NotAvailable();
		}

		public long SampleDuration
		{
			get => throw MediaManager.NotAvailable();
			set => throw MediaManager.NotAvailable();
		}

		public void AddBuffer(MediaBuffer buffer)
		{
			throw MediaManager.NotAvailable();
		}

		public MediaBuffer GetBufferByIndex(int index)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class MediaBuffer : ComObject
	{
		public int CurrentLength
		{
			get => throw MediaManager.NotAvailable();
			set => throw MediaManager.NotAvailable();
		}

		public IntPtr Lock(out int maxLength, out int currentLength)
		{
			throw MediaManager.NotAvailable();
		}

		public void Unlock()
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class Transform : ComObject
	{
		public Transform(Guid clsid)
		{
			throw MediaManager.NotAvailable();
		}

		public void SetInputType(int inputStreamId, MediaType type, int flags)
		{
			throw MediaManager.NotAvailable();
		}

		public void SetOutputType(int outputStreamId, MediaType type, int flags)
		{
			throw MediaManager.NotAvailable();
		}

		public void ProcessInput(int inputStreamId, Sample sample, int flags)
		{
			throw MediaManager.NotAvailable();
		}

		public bool ProcessOutput(TransformProcessOutputFlags flags, TOutputDataBuffer[] outputSamples, out TransformProcessOutputStatus status)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public enum TransformProcessOutputFlags
	{
		None = 0,
	}

	public enum TransformProcessOutputStatus
	{
	}

	public struct TOutputDataBuffer
	{
		public Sample PSample;
	}
}
