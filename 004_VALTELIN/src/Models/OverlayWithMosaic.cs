/*
 * Post-processes raw 32-bit BGRA video frames in place with Direct2D. Each frame is copied from
 * the caller's buffer into a bitmap and drawn onto a GPU render target. It is then blurred inside
 * the mosaic rectangles, topped with a speed and time caption, and copied back into the same
 * buffer. Reset must run before the first frame: it converts the canvas-space mosaic rectangles to
 * frame pixels and rebuilds every device resource for the frame size. VideoKind, CanvasSize and
 * MosaicBorderRectangles are therefore read at Reset, while OverlayItem and OverlayDatas are read
 * on every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;
using SharpDX.Direct2D1.Effects;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

using VALTELIN.Settings;
using VALTELIN.Common.Extensions;
using System.Threading.Tasks;

using Factory = SharpDX.DirectWrite.Factory;
using DeviceContext = SharpDX.Direct2D1.DeviceContext;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using InterpolationMode = SharpDX.Direct2D1.InterpolationMode;

namespace VALTELIN.Models
{
    /// <summary>
    /// 映像フレーム処理機能を持つクラスです。
    /// </summary>
    public class OverlayWithMosaic : IDisposable
    {
        #region ■ private フィールド
        /// <summary>
        /// Mosaic rectangles in frame pixels, rebuilt by ConvertMosaicArea whenever Reset receives
        /// a new size.
        /// </summary>
        private List<RectangleF> m_MosaicAreas = new List<RectangleF>();

        private DeviceContext m_Context;

        /// <summary>
        /// Drawing target of the context; it cannot be read directly, so UpdateVideoFrameRawData
        /// copies it into a CPU-readable bitmap.
        /// </summary>
        private Bitmap1 m_RenderTarget;

        private GaussianBlur m_BlurEffect;

        private Factory m_DirectWriteFactory;

        private SolidColorBrush m_TextBrush;

        private SolidColorBrush m_BackgroundBrush;

        private TextFormat m_TextFormat;

        /// <summary>
        /// Bytes per row of both the input buffer and the written-back frame, always Width*4 for
        /// 32-bit pixels.
        /// </summary>
        private int m_VideoFrameStride;
        #endregion


        #region ■ public プロパティ

        /// <summary>
        /// 映像フレームイメージのサイズを取得します。
        /// </summary>
        public Size2 VideoFrameSize { get; private set; }

        /// <summary>
        /// 映像フレームイメージの長さ（バイト単位）を取得します。
        /// </summary>
        public int VideoFrameLength;

        /// <summary>
        /// 映像種類のインスタンスを取得または設定します。
        /// </summary>
        public VideoKind VideoKind { get; set; }

        /// <summary>
        /// モザイク枠 Canvas のサイズを取得または設定します。
        /// </summary>
        public Size CanvasSize { get; set; }

        /// <summary>
        /// モザイク枠の矩形のコレクションを取得または設定します。
        /// </summary>
        public List<Rect> MosaicBorderRectangles { get; set; }

        /// <summary>
        /// オーバーレイアイテムのインスタンスを取得または設定します。
        /// </summary>
        public OverlayItem OverlayItem { get; set; }

        ///<summary>
        /// オーバーレイデータのコレクションを取得または設定します。
        ///</summary>
        public List<OverlayData> OverlayDatas { get; set; }

        #endregion


        #region ■ public メソッド

        /// <summary>
        /// リソースを初期状態に戻します。
        /// </summary>
        /// <param name="videoFrameSize">映像フレームイメージのサイズ</param>
        public void Reset(Size2 videoFrameSize)
        {
            // Only a different size rebuilds anything; calling Reset again with the same size
            // keeps the existing mosaic areas and resources.
            if (VideoFrameSize == videoFrameSize) return;
            VideoFrameSize = videoFrameSize;

            // The size is stored before conversion because ConvertMosaicArea scales to
            // VideoFrameSize.
            ConvertMosaicArea();
            // Releases the previous resources before new ones are created for the new size.
            Dispose();
            m_VideoFrameStride = VideoFrameSize.Width * 4;
            // For example, 1920x1080 gives a stride of 7680 bytes and a length of 8,294,400 bytes,
            // the size the caller's buffer must have.
            VideoFrameLength = m_VideoFrameStride * VideoFrameSize.Height;
            // The DXGI device is needed only to build the context; it is released here while the
            // context and target stay in use.
            using (var dxgiDevice = CreateDXGIDevice())
            {
                m_Context = CreateDeviceContext(dxgiDevice);
                m_RenderTarget = CreateRenderTarget(m_Context);
                m_Context.Target = m_RenderTarget;
            }
            m_BlurEffect = CreateBlurEffect(m_Context);
            (m_DirectWriteFactory, m_TextBrush, m_BackgroundBrush, m_TextFormat) = CreateOverlayObject(m_Context);
        }

        /// <summary>
        /// モザイク枠 Canvas サイズを
        /// 映像フレームのサイズに変換して取得します。
        /// </summary>
        private void ConvertMosaicArea()
        {
            // With no rectangles, or for Outside video, no area is blurred.
            if (MosaicBorderRectangles == null || VideoKind == VideoKind.Outside)
            {
                m_MosaicAreas.Clear();
                return;
            }

            // Canvas coordinates are scaled to frame pixels; a 960x540 canvas on a 1920x1080 frame
            // gives a ratio of 2 on each axis.
            var horizontalRatio = VideoFrameSize.Width / CanvasSize.Width;
            var verticalRatio = VideoFrameSize.Height / CanvasSize.Height;
            var horizontalOffset = 0.0;

            // For Both the canvas maps onto the right half of the frame. With width 1920 the half
            // is 960 (integer division), the horizontal ratio becomes 960 divided by the canvas
            // width, and each X is shifted by 960. So canvas X 100 on a 960-wide canvas lands at
            // 1060.
            if (VideoKind== VideoKind.Both)
            {
                var halfWidthOfVideoFrame = VideoFrameSize.Width / 2;
                horizontalRatio = halfWidthOfVideoFrame / CanvasSize.Width;
                horizontalOffset = halfWidthOfVideoFrame;
            }

            // Each rectangle is clamped to the frame: left no smaller than the offset, top no
            // smaller than 0, and right and bottom no larger than the frame width and height.
            var mosaicAreas = MosaicBorderRectangles
                .Select(rectangle => new RectangleF
                {
                    Left = (float)Math.Max(rectangle.X * horizontalRatio + horizontalOffset, horizontalOffset),
                    Top = (float)Math.Max(rectangle.Y * verticalRatio, 0.0),
                    Right = (float)Math.Min(rectangle.Right * horizontalRatio + horizontalOffset, VideoFrameSize.Width),
                    Bottom = (float)Math.Min(rectangle.Bottom * verticalRatio, VideoFrameSize.Height)
                });
            // Clearing and refilling keeps the same list instance; the lazy query reads only the
            // border rectangles, so the clear does not affect it.
            m_MosaicAreas.Clear();
            m_MosaicAreas.AddRange(mosaicAreas);
        }

        /// <summary>
        /// 映像フレームデータを処理します。
        /// </summary>
        /// <param name="videoFramePointer">映像フレーム画像データのポインタ</param>
        public async Task ProcessFrameAsync(IntPtr videoFramePointer, DateTime timeStamp) => await Task.Run(() => ProcessFrame(videoFramePointer, timeStamp));

        /// <summary>
        /// 映像フレームデータを処理します。
        /// </summary>
        /// <param name="videoFramePointer">映像フレーム画像データのポインタ</param>
        public void ProcessFrame(IntPtr videoFramePointer, DateTime timeStamp)
        {
            try
            {
                // BeginDraw always pairs with the EndDraw in finally, so a failure during drawing
                // still closes the draw on the shared context.
                m_Context.BeginDraw();
                using (var videoFrame = CreateBitmap(m_Context, videoFramePointer))
                {
                    var videoFrameArea = new RectangleF(0, 0, VideoFrameSize.Width, VideoFrameSize.Height);
                    // The unmodified frame is drawn first at full size; the mosaic and then the
                    // caption are layered over it.
                    m_Context.DrawBitmap(videoFrame, videoFrameArea, 1.0f, BitmapInterpolationMode.Linear);
                    ApplyMosaic(m_Context, m_BlurEffect, videoFrame, m_MosaicAreas);
                    DrawOverlayData(m_Context, timeStamp);
                }
            }
            finally
            {
                m_Context.EndDraw();
            }

            // Runs after EndDraw so the drawing has been flushed into the target before it is
            // copied back over the caller's buffer.
            UpdateVideoFrameRawData(m_Context, m_RenderTarget, videoFramePointer);
        }

        /// <summary>
        /// DXGI デバイスを作成します。
        /// </summary>
        /// <returns>DXGI デバイス</returns>
        private SharpDX.DXGI.Device1 CreateDXGIDevice()
        {
            // Version 6.1 identifies Windows 7, where an unsupported device or missing interface
            // produces a message naming the platform update package.
            var isWin7 = Environment.OSVersion.Version.Major == 6
                      && Environment.OSVersion.Version.Minor == 1;

            // Falls back to the WARP software driver when the hardware device cannot be created.
            using (var device = CreateDevice(DriverType.Hardware) ?? CreateDevice(DriverType.Warp))
            using (var device1 = getDevice1(device))
            {
                // The device and device1 are disposed when the using blocks end; the queried DXGI
                // interface holds its own reference and outlives them.
                var dxgiDevice = device1.QueryInterfaceOrNull<SharpDX.DXGI.Device1>();
                // Limits the frames queued on the device to one.
                dxgiDevice.MaximumFrameLatency = 1;
                return dxgiDevice;
            }

            SharpDX.Direct3D11.Device1 getDevice1(SharpDX.Direct3D11.Device d)
            {
                try
                {
                    return d.QueryInterface<SharpDX.Direct3D11.Device1>();
                }
                catch (SharpDXException ex) when (
                    Environment.OSVersion.IsWindows7() &&
                    ex.ResultCode.Code == Result.NoInterface.Code)
                {
                    throw createWin7NoDevice1Exception(ex);
                }
            }

            SharpDX.Direct3D11.Device CreateDevice(DriverType driverType)
            {
                try
                {
                    return new SharpDX.Direct3D11.Device(
                        driverType: driverType,
                        flags: DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport);
                }
                catch (SharpDXException ex) when (
                    isWin7 &&
                    ex.ResultCode.Code == SharpDX.DXGI.ResultCode.Unsupported.Code)
                {
                    throw createWin7NoDevice1Exception(ex);
                }
                catch (SharpDXException) when (driverType == DriverType.Hardware)
                {
                    // Returning null only for the hardware attempt lets the caller fall back to
                    // WARP; a WARP failure propagates.
                    return null;
                }
            }

            Exception createWin7NoDevice1Exception(SharpDXException except)
            {
                // The package name follows the OS bitness and is inserted into the localized
                // message.
                var packageName = Environment.Is64BitOperatingSystem
                    ? "Windows6.1-KB2670838-x64.msu"
                    : "Windows6.1-KB2670838-x86.msu";
                return new Exception(
                    string.Format(Properties.Messages.保存_Win7プラットフォーム更新未インストール, packageName), except);
            }
        }

        /// <summary>
        /// D2D デバイスコンテキストを作成します。
        /// </summary>
        /// <param name="dxgiDevice">DXGI デバイス</param>
        /// <returns>D2D デバイスコンテキスト</returns>
        private DeviceContext CreateDeviceContext(SharpDX.DXGI.Device1 dxgiDevice)
        {
            using (var device = new SharpDX.Direct2D1.Device(dxgiDevice))
            {
                // The Direct2D device is released once the context has been created; later drawing
                // uses only the context.
                return new DeviceContext(device, DeviceContextOptions.None);
            }
        }

        /// <summary>
        /// D2D ターゲットを作成します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <returns>D2D ターゲット</returns>
        private Bitmap1 CreateRenderTarget(DeviceContext context)
        {
            // Premultiplied BGRA in the same layout as the input; CannotDraw means the target can
            // only be drawn into and never used as a source bitmap.
            var bitmapProperties1 = new BitmapProperties1
            {
                PixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                BitmapOptions = BitmapOptions.Target | BitmapOptions.CannotDraw,
            };

            return new Bitmap1(context, VideoFrameSize, bitmapProperties1);
        }

        /// <summary>
        /// オーバーレイオブジェクトを作成します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <returns>オーバーレイオブジェクトのタプル値</returns>
        private (Factory, SolidColorBrush, SolidColorBrush, TextFormat) CreateOverlayObject(DeviceContext context)
        {

            var factory = new Factory();
            var textBrush = new SolidColorBrush(context, Color.White);
            // Black at alpha 153 of 255, about 60 percent opacity, behind the caption.
            var backgroundBrush = new SolidColorBrush(context, new Color(0, 0, 0, 153));
            // Trailing and Far alignment put the caption in the bottom-right corner of its layout
            // box, and NoWrap keeps each line whole.
            var textFormat = new TextFormat(factory, "Meiryo UI", 18)
            {
                WordWrapping = WordWrapping.NoWrap,
                TextAlignment = TextAlignment.Trailing,
                ParagraphAlignment = ParagraphAlignment.Far,
            };
            return (factory, textBrush, backgroundBrush, textFormat);
        }

        /// <summary>
        /// ブラーエフェクトを作成します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <returns>ブラーエフェクト</returns>
        private GaussianBlur CreateBlurEffect(DeviceContext context)
        {
            // The roughness from the export settings becomes the Gaussian standard deviation, so
            // larger values give a stronger blur.
            return new GaussianBlur(context)
            {
                StandardDeviation = (float)AppSettings.FileExport.MosaicBlurRoughness,
                Optimization = GaussianBlurOptimization.Speed
            };
        }

        /// <summary>
        /// D2D ビットマップを作成します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <param name="videoFramePointer">録画ファイルのフレーム映像イメージのポインタ</param>
        /// <returns>D2D ビットマップ</returns>
        private Bitmap CreateBitmap(DeviceContext context, IntPtr videoFramePointer)
        {
            var bitmapProperties = new BitmapProperties
            {
                PixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Ignore),
            };
            var bitmap = new Bitmap(context, VideoFrameSize, bitmapProperties);
            // Reads Height rows of m_VideoFrameStride bytes from the pointer, so the buffer must
            // hold at least VideoFrameLength bytes.
            bitmap.CopyFromMemory(videoFramePointer, m_VideoFrameStride);

            return bitmap;
        }

        /// <summary>
        /// ベースイメージファイルの内容を更新します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <param name="renderTarget">D2D ターゲット</param>
        /// <param name="videoFramePointer">録画ファイルのフレーム映像イメージのポインタ</param>
        private void UpdateVideoFrameRawData(DeviceContext context, Bitmap1 renderTarget, IntPtr videoFramePointer)
        {
            // A separate CPU-readable bitmap is needed because the render target was created with
            // CannotDraw and without CpuRead.
            var bitmapProperties1 = new BitmapProperties1
            {
                PixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                BitmapOptions = BitmapOptions.CannotDraw | BitmapOptions.CpuRead,
            };
            using (var copy = new Bitmap1(context, VideoFrameSize, bitmapProperties1))
            {
                copy.CopyFromBitmap(renderTarget);
                // Mapped memory must be released with Unmap, hence the finally block.
                var dataRectangle = copy.Map(MapOptions.Read);
                try
                {
                    // Copies row by row, because the mapped pitch can be wider than Width*4 while
                    // the caller's buffer rows are exactly Width*4.
                    for (var y = 0; y < VideoFrameSize.Height; y++)
                    {
                        Utilities.CopyMemory(videoFramePointer + y * m_VideoFrameStride, dataRectangle.DataPointer + y * dataRectangle.Pitch, m_VideoFrameStride);
                    }
                }
                finally
                {
                    copy.Unmap();
                }
            }
        }

        /// <summary>
        /// 映像フレームイメージにモザイクを適用します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        /// <param name="blurEffect">ブラーエフェクト</param>
        /// <param name="videoFrame">フレーム映像イメージのビットマップ</param>
        private void ApplyMosaic(DeviceContext context, GaussianBlur blurEffect, Bitmap videoFrame, List<RectangleF> mosaicAreas)
        {
            // VideoKind is checked again at frame time, so switching to Outside stops the mosaic
            // even without a Reset.
            if (!mosaicAreas.Any() || VideoKind == VideoKind.Outside) return;

            // The whole frame is blurred once, and that output is reused for every area.
            blurEffect.SetInput(0, videoFrame, false);
            using (var blurImage = blurEffect.Output)
            {
                foreach (var mosaicArea in mosaicAreas)
                {
                    // The same rectangle serves as source region and destination offset, so
                    // blurred pixels line up with the originals; BoundedSourceCopy replaces those
                    // pixels instead of blending over them.
                    context.DrawImage(
                        blurImage,
                        mosaicArea.TopLeft,
                        mosaicArea,
                        InterpolationMode.Linear,
                        CompositeMode.BoundedSourceCopy);
                }
            }
            // Detaching the input keeps the effect from holding the frame bitmap, which
            // ProcessFrame disposes right after.
            blurEffect.SetInput(0, null, false);
        }

        /// <summary>
        /// データオーバーレイを描画します。
        /// </summary>
        /// <param name="context">D2D デバイスコンテキスト</param>
        private void DrawOverlayData(DeviceContext context, DateTime timeStamp)
        {
            // None skips the caption. Otherwise OverlayDatas must be non-null and non-empty,
            // because First() is evaluated before the filter runs.
            if (OverlayItem == OverlayItem.None) return;

            // Last takes the last matching entry in list order, so the newest record up to
            // timeStamp is chosen only when the list is sorted by time.
            var overlayData = OverlayDatas.Where(data => data.DateTime <= timeStamp).DefaultIfEmpty(OverlayDatas.First()).Last();   // where で絞り込めなければ配列の先頭をセットさせる

            var backgroundMargin = new Thickness(8.0, 5.0, 8.0, 5.0);
            var backgroundPadding = new Thickness(5.0);

            // A line break is inserted only when both speed and time are shown.
            var lineBreak =
                OverlayItem.HasFlag(OverlayItem.Speed)
                    && OverlayItem.HasFlag(OverlayItem.DateTime) ? Environment.NewLine : null;
            var datetime = OverlayItem.HasFlag(OverlayItem.DateTime) ? (DateTime?)overlayData.DateTime : null;
            // Speed uses a digit pattern with km/h as literal text, so 42 becomes 42km/h; a null
            // datetime formats as an empty string.
            var overlayText = $"{overlayData.Speed:##0km/h}{lineBreak}{datetime:yyyy/MM/dd HH:mm:ss}";

            // The layout box starts at the origin and stops short of the right and bottom edges by
            // padding plus margin, 13 and 10 pixels; with width 1920, maxWidth is 1907.
            using (var textLayout = new TextLayout(
                       factory: m_DirectWriteFactory,
                       text: overlayText,
                       textFormat: m_TextFormat,
                       maxWidth: (float)(VideoFrameSize.Width - (backgroundPadding.Right + backgroundMargin.Right)),
                       maxHeight: (float)(VideoFrameSize.Height - (backgroundPadding.Bottom + backgroundMargin.Bottom))))
            {
                var textMetrics = textLayout.Metrics;

                // The background grows the measured text bounds by the margin, 8 pixels
                // horizontally and 5 vertically. On a 1920-wide frame its right edge therefore
                // sits at 1907 + 8 = 1915, five pixels from the edge.
                var backgroundRectangle = new RectangleF(
                    (float)(textMetrics.Left - backgroundMargin.Left),
                    (float)(textMetrics.Top - backgroundMargin.Top),
                    textMetrics.Width + (float)(backgroundMargin.Left + backgroundMargin.Right),
                    textMetrics.Height + (float)(backgroundMargin.Top + backgroundMargin.Bottom));
                var roundedRect = new RoundedRectangle
                {
                    RadiusX = 3.0f,
                    RadiusY = 3.0f,
                    Rect = backgroundRectangle,
                };
                context.FillRoundedRectangle(ref roundedRect, m_BackgroundBrush);

                var origin = new Vector2(0.0f, 0.0f);
                // Drawn after the fill so the text sits on top; the origin matches the layout box
                // used for the metrics.
                context.DrawTextLayout(origin, textLayout, m_TextBrush);
            }
        }

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // The context is released last, after everything that was created from it.
            m_TextFormat?.Dispose();
            m_BackgroundBrush?.Dispose();
            m_TextBrush?.Dispose();
            m_DirectWriteFactory?.Dispose();
            m_BlurEffect?.Dispose();
            m_RenderTarget?.Dispose();
            m_Context?.Dispose();
        }
        #endregion
    }
}
