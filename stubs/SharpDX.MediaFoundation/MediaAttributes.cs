// Stand-in for SharpDX.MediaFoundation 4.0.1 (not served by any registry here): attribute stores, media types and their keys.
// Windows Media Foundation is an OS component that is not on this machine: the objects throw NotSupportedException.
// The keys and GUIDs are the Windows SDK values.
using System;

namespace SharpDX.MediaFoundation
{
	public class MediaAttributes : ComObject
	{
		protected MediaAttributes() : base(IntPtr.Zero)
		{
		}

		public MediaAttributes(int initialSize) : base(IntPtr.Zero)
		{
			throw MediaManager.NotAvailable();
		}

		public T Get<T>(Guid guidKey)
		{
			throw MediaManager.NotAvailable();
		}

		public void Set<T>(Guid guidKey, T value)
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class MediaType : MediaAttributes
	{
		public MediaType()
		{
			throw MediaManager.NotAvailable();
		}
	}

	public class MediaAttributeKey
	{
		public MediaAttributeKey(string guid)
		{
			Guid = new Guid(guid);
		}

		public Guid Guid { get; }
	}

	public static class MediaTypeAttributeKeys
	{
		public static readonly MediaAttributeKey MajorType = new MediaAttributeKey("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
		public static readonly MediaAttributeKey Subtype = new MediaAttributeKey("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
		public static readonly MediaAttributeKey FrameSize = new MediaAttributeKey("1652c33d-d6b2-4012-b834-72030849a37d");
		public static readonly MediaAttributeKey FrameRate = new MediaAttributeKey("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
		public static readonly MediaAttributeKey PixelAspectRatio = new MediaAttributeKey("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
		public static readonly MediaAttributeKey InterlaceMode = new MediaAttributeKey("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
		public static readonly MediaAttributeKey AvgBitrate = new MediaAttributeKey("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
		public static readonly MediaAttributeKey AudioAvgBytesPerSecond = new MediaAttributeKey("1aab75c8-cfef-451c-ab95-ac034b8e1731");
		public static readonly MediaAttributeKey AudioNumChannels = new MediaAttributeKey("37e48bf5-645e-4c5b-89de-ada9e29b696a");
		public static readonly MediaAttributeKey AudioSamplesPerSecond = new MediaAttributeKey("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
		public static readonly MediaAttributeKey AudioBitsPerSample = new MediaAttributeKey("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
	}

	public static class PresentationDescriptionAttributeKeys
	{
		public static readonly MediaAttributeKey Duration = new MediaAttributeKey("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
	}

	public static class SinkWriterAttributeKeys
	{
		public static readonly MediaAttributeKey ReadwriteEnableHardwareTransforms = new MediaAttributeKey("a634a91c-822b-41b9-a494-4de4643612b0");
	}

	public static class MediaTypeGuids
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
		public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
	}

	public static class VideoFormatGuids
	{
		public static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
		public static readonly Guid Rgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
		public static readonly Guid Wmv3 = new Guid("33564d57-0000-0010-8000-00aa00389b71");
	}

	public static class AudioFormatGuids
	{
		public static readonly Guid Pcm = new Guid("00000001-0000-0010-8000-00aa00389b71");
		public static readonly Guid WMAudioV9 = new Guid("00000162-0000-0010-8000-00aa00389b71");
	}

	public struct Ratio
	{
		public int Numerator;

		public int Denominator;
	}
}
