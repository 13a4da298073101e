// Stand-in for SharpDX.MediaFoundation 4.0.1 (not served by any registry here): opening and reading media files.
// Windows Media Foundation is an OS component that is not on this machine: the objects throw NotSupportedException.
using System;
using SharpDX.Mathematics.Interop;

namespace SharpDX.MediaFoundation
{
	public class SourceResolver : ComObject
	{
		public SourceResolver()
		{
			throw MediaManager.NotAvailable();
		}

		public ComObject CreateObjectFromURL(string url, SourceResolverFlags flags, out ObjectType objectType)
		{
			throw MediaManager.NotAvailable();
		}
	}

	[Flags]
	public enum SourceResolverFlags
	{
		MediaSource = 0x1,
		ContentDoesNotHaveToMatchExtensionOrMimeType = 0x10,
	}

	public enum ObjectType
	{
	}

	public class MediaSource : ComObject
	{
		public void CreatePresentationDescriptor(out PresentationDescriptor presentationDescriptor)
		{
			throw MediaManager.NotAvailable();
		}

		public void Shutdown()
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class PresentationDescriptor : MediaAttributes
	{
		public int StreamDescriptorCount => throw MediaManager.NotAvailable();

		public StreamDescriptor GetStreamDescriptorByIndex(int index, out RawBool selected)
		{
			throw MediaManager.NotAvailable();
		}

		public void SelectStream(int index)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class StreamDescriptor : MediaAttributes
	{
		public MediaTypeHandler MediaTypeHandler => throw MediaManager.NotAvailable();
	}

	public class MediaTypeHandler : ComObject
	{
		public MediaType CurrentMediaType => throw MediaManager.NotAvailable();

		public Guid MajorType => throw MediaManager.NotAvailable();
	}

	public class SourceReader : ComObject
	{
		public SourceReader(string url, MediaAttributes attributes)
		{
			throw MediaManager.NotAvailable();
		}

		public void SetCurrentMediaType(int streamIndex, MediaType mediaType)
		{
			throw MediaManager.NotAvailable();
		}

		public MediaType GetCurrentMediaType(int streamIndex)
		{
			throw MediaManager.NotAvailable();
		}

		public Sample ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlags controlFlags, out int actualStreamIndex, out SourceReaderFlags streamFlags, out long timestamp)
		{
			throw MediaManager.NotAvailable();
		}

		public void SetStreamSelection(int streamIndex, RawBool selected)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public enum SourceReaderIndex
	{
		AnyStream = unchecked((int)0xFFFFFFFE),
	}

	public enum SourceReaderControlFlags
	{
		None = 0,
	}

	[Flags]
	public enum SourceReaderFlags
	{
		Endofstream = 0x2,
		Currentmediatypechanged = 0x20,
		StreamTick = 0x100,
	}
}
