/*
 * Handles the mouse and window events around the export range, the video area and the window size.
 * Dragging the start or end marker converts its pixel position to a time through
 * m_TimeLineAxisModel, feeds it to ViewModel.SaveViewModel, and seeks the video every few drag
 * steps. On completion it may widen the save range, seeks the video again and restores the
 * pre-drag play state. Mouse down, move and up on the video pan a scaled picture or draw a dashed
 * rectangle that becomes a mosaic border. The size and state handlers recompute the video row
 * height and graph width, and place the window once, using Tag to mark that this placement is
 * done.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using VALTELIN.Common;
using VALTELIN.Controls;
using VALTELIN.ViewModels;
using OxyPlot.Wpf;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;

namespace VALTELIN
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, IDisposable
    {
        /// <summary>
        /// Moves the start marker by the drag's horizontal change and pushes the matching time into
        /// SaveViewModel.Start. The video is only re-seeked every few deltas, and the graph scrolls
        /// left while the marker sits on the plot's left edge.
        /// </summary>
        private void ExportBegin_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Stays true for the whole drag; ExportEnd_OnDragStarted returns early while it is
            // set, so the two markers cannot be dragged at once.
            m_IsUiActionStart = true;
            var targetViewModel = ViewModel.SaveViewModel;
            // The start column is drawn 10 pixels narrower than the marker position (see the "-
            // 10" below), so adding 10 recovers the marker's plot x; a non-absolute width counts
            // as 0.
            var x = ExportBeginLeft.Width.IsAbsolute ? ExportBeginLeft.Width.Value + 10 : 0;
            var delta = e.HorizontalChange;
            // Clamp: the new position is raised to at least PlotArea.Left and lowered to at most
            // the end column minus 10, then 10 is removed and the result floored at 0. Example:
            // Left 50, x 60, delta -30, end column 300 gives max(30,50)=50, min(50,290)=50, width
            // 40.
            ExportBeginLeft.Width = new GridLength(Math.Max(Math.Min(Math.Max(x + delta, GraphPlot.ActualModel.PlotArea.Left), ExportEndLeft.Width.Value - 10) - 10, 0));
            // The band between the markers is end width minus begin width minus 20, never negative
            // and at most PlotArea.Right; with 300 and 40 it is 240.
            ExportBeginEnd.Width = Math.Min(Math.Max(ExportEndLeft.Width.Value - ExportBeginLeft.Width.Value - 20, 0), GraphPlot.ActualModel.PlotArea.Right);
            // Uses the unclamped x + delta, so the start time can move past the drawn marker when
            // the pointer goes beyond the plot edge; ToScreenPoint and InverseTransform map the
            // pixel to an axis value that ToDateTime turns into a DateTime.
            DateTime cndTime = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x + delta, 0))
                .X)) ;
            targetViewModel.UpdateStart(cndTime);

            // While the wait cursor is shown, the start time is still updated, but no seek or
            // scroll is started.
            if (Cursor == Cursors.Wait)
            {
                return;
            }

            // Post-decrement: the seek runs only when PlayStep was already 0 or less. After a
            // reset to 5, five deltas count it down 5→0 and the sixth seeks, so only one delta in
            // six moves the video.
            if ((PlayStep--) <= 0)
            {
                PlayStep = 5;
                // Seeks to the new start and keeps playing only if the video was running before
                // the drag.
                JumpToTimeStamp(targetViewModel.Start.Value, m_PreDragVideoState == VideoState.Running, true);
                // x is the position before this delta, so this fires when the marker was already
                // pinned at the plot's left edge.
                if (x == GraphPlot.ActualModel.PlotArea.Left)
                {
                    // A step below Minimum snaps to Minimum and ends the handler instead of
                    // scrolling by SmallChange.
                    if (GraphScrollBar.Value - GraphScrollBar.SmallChange < GraphScrollBar.Minimum)
                    {
                        GraphScrollBar.Value = GraphScrollBar.Minimum;
                        return;
                    }
                    GraphScrollBar.Value = GraphScrollBar.Value - GraphScrollBar.SmallChange;
                }
            }
        }

        /// <summary>
        /// Finishes a start-marker drag. It sets the final start time, may load an earlier file
        /// group, seeks and restores the play state, then releases the suspended playback.
        /// </summary>
        private void ExportBegin_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            m_IsUiActionStart = true;
            var targetViewModel = ViewModel.SaveViewModel;
            var x = ExportBeginLeft.Width.IsAbsolute ? ExportBeginLeft.Width.Value + 10 : 0;
            // Uses the final marker position with no delta, so the stored start matches where the
            // marker was drawn.
            targetViewModel.UpdateStart(DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0)).X)));

            // The same time as passed to UpdateStart just above, kept for the range checks below.
            var newVal = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0)).X));
            var isNextLoad = false;
            // The new start lies before the save range's current minimum, so an earlier file group
            // may be needed.
            if (targetViewModel.Min > newVal)
            {
                // Direction.Next picks the group at or after newVal as GetFileGroupIndex defines
                // it.
                int fn = ViewModel.GetFileGroupIndex(newVal, Direction.Next);
                // Only the upper bound is clamped: with 3 sensor datas an index of 5 becomes 2,
                // and a negative index is passed on unchanged.
                if (fn > ViewModel.SensorDatas.Count - 1)
                    fn = ViewModel.SensorDatas.Count - 1;
                // The seek and range change happen only when chkIndex accepts fn against the
                // playing group.
                if (chkIndex(fn, ViewModel.PlayingFileGroupIndex)) {

                    JumpToTimeStamp(newVal, m_PreDragVideoState == VideoState.Running, true);
                    // Keeps the old Max and moves only the lower bound, so the save range grows to
                    // include newVal.
                    targetViewModel.SetSaveRange(newVal, targetViewModel.Max);
                    isNextLoad = true;
                }
            }
            // Seeks only when Start lies inside MinStart..MaxStart, both ends included.
            if(targetViewModel.MaxStart.Value >= targetViewModel.Start.Value && targetViewModel.MinStart.Value <= targetViewModel.Start.Value)
            {
                // The midpoint uses whole seconds with integer division: Start 10:00:00 and End
                // 10:00:45 give 45/2 = 22, so the seek goes to 10:00:22.
                if (isNextLoad)
                    JumpToTimeStamp(targetViewModel.Start.Value + new TimeSpan(0, 0, (int)(targetViewModel.End.Value - targetViewModel.Start.Value).TotalSeconds/2), m_PreDragVideoState == VideoState.Running, true);
                else
                    JumpToTimeStamp(CurDraggingTime, m_PreDragVideoState == VideoState.Running, true);

                // After the seek, a video that was paused or stopped before the drag is put back
                // in that state.
                if (m_PreDragVideoState == VideoState.Paused)
                    ViewModel.Video.Pause();
                if (m_PreDragVideoState == VideoState.Stopped)
                    ViewModel.Video.Stop();
            }
            // Pairs with SuspendPlayAndRewind(true) from drag start, and runs whether or not the
            // seek branch ran.
            ResumePlayAndRewind(true, false);

            // Cleared last, so the next drag start is accepted.
            m_IsUiActionStart = false;
        }

        /// <summary>
        /// Starts an end-marker drag. It records the current movie position as CurDraggingTime,
        /// sets the end time from the marker, swaps the LGrid z-order and suspends playback.
        /// </summary>
        private void ExportEnd_OnDragStarted(object sender, DragStartedEventArgs e)
        {
            // Another drag is still in progress, so this one changes nothing.
            if (m_IsUiActionStart)
            {
                return;
            }
            m_IsUiActionStart = true;

            // Makes bound commands re-query CanExecute now that a UI action has started.
            CommandManager.InvalidateRequerySuggested();

            var targetViewModel = ViewModel.SaveViewModel;

            // The movie position column has no offset, and its time is saved as the seek target
            // used when the drag completes.
            var x = MoviePositionLeft.Width.IsAbsolute ? MoviePositionLeft.Width.Value : 0;
            CurDraggingTime = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0))
                .X));
            // The end column is 10 pixels wider than the marker position, the opposite offset from
            // the start marker.
            x = ExportEndLeft.Width.IsAbsolute ? ExportEndLeft.Width.Value - 10 : 0;
            targetViewModel.UpdateEnd(DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0))
                .X)));

            // 6 - zidx flips LGrid between two z-index values that sum to 6, for example 2 and 4.
            var zidx = Panel.GetZIndex(this.LGrid);
            Panel.SetZIndex(this.LGrid, 6 - zidx);

            SuspendPlayAndRewind(true);
        }

        /// <summary>
        /// Mirrors ExportBegin_OnDragDelta for the end marker. It clamps the end column, updates
        /// the band and End, seeks every sixth delta and scrolls right at the plot's right edge.
        /// </summary>
        private void ExportEnd_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Set again on each delta, so the flag holds for the whole drag.
            m_IsUiActionStart = true;
            var targetViewModel = ViewModel.SaveViewModel;

            var x = ExportEndLeft.Width.IsAbsolute ? ExportEndLeft.Width.Value - 10 : 0;
            var delta = e.HorizontalChange;
            // The column is kept at least 20 wider than the start column and at most
            // PlotArea.Right + 10. Example: start width 40 and Right 800 limit it to 60..810,
            // which keeps the band width at 0 or more.
            ExportEndLeft.Width = new GridLength(Math.Min(Math.Max(x + delta + 10,
                                                                    ExportBeginLeft.Width.Value + 20),
                                                                GraphPlot.ActualModel.PlotArea.Right + 10));
            ExportBeginEnd.Width = Math.Min(Math.Max(ExportEndLeft.Width.Value - ExportBeginLeft.Width.Value - 20, 0), GraphPlot.ActualModel.PlotArea.Right);
            // As with the start marker, the time comes from the unclamped position.
            targetViewModel.UpdateEnd(DateTimeAxis.ToDateTime(
                        m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x + delta, 0)).X)));

            if (Cursor == Cursors.Wait)
            {
                return;
            }

            // The same one-in-six countdown as the start marker, shared through PlayStep.
            if ((PlayStep--) <= 0)
            {
                PlayStep = 5;
                // Seeks to the new end time, searching with Direction.Previous.
                JumpToTimeStamp(targetViewModel.End.Value, m_PreDragVideoState == VideoState.Running, true, false, Direction.Previous);
                // x is the position before the delta; the graph scrolls right only while the
                // marker was pinned at PlotArea.Right.
                if (x == GraphPlot.ActualModel.PlotArea.Right)
                {
                    // A step past Maximum snaps to Maximum and stops.
                    if (GraphScrollBar.Value + GraphScrollBar.SmallChange > GraphScrollBar.Maximum)
                    {
                        GraphScrollBar.Value = GraphScrollBar.Maximum;
                        return;
                    }
                    GraphScrollBar.Value = GraphScrollBar.Value + GraphScrollBar.SmallChange;
                }
            }
        }

        /// <summary>
        /// Finishes an end-marker drag, mirroring the start version. A time beyond Max may load a
        /// later group and extend the upper bound before the seek and state restore.
        /// </summary>
        private void ExportEnd_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            m_IsUiActionStart = true;
            var targetViewModel = ViewModel.SaveViewModel;

            var x = ExportEndLeft.Width.IsAbsolute ? ExportEndLeft.Width.Value - 10 : 0;
            targetViewModel.UpdateEnd(DateTimeAxis.ToDateTime(
                    m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0)).X)));

            var newVal = DateTimeAxis.ToDateTime(m_TimeLineAxisModel.InverseTransform(ConverterExtensions.ToScreenPoint(new System.Windows.Point(x, 0)).X));
            var isNextLoad = false;
            // The new end lies after the save range's current maximum.
            if (targetViewModel.Max < newVal)
            {
                // Direction.Previous picks the group at or before newVal as GetFileGroupIndex
                // defines it.
                int fn = ViewModel.GetFileGroupIndex(newVal, Direction.Previous);
                // Same upper clamp as the start handler; a negative index is not changed.
                if (fn > ViewModel.SensorDatas.Count - 1)
                    fn = ViewModel.SensorDatas.Count - 1;
                if (chkIndex(fn, ViewModel.PlayingFileGroupIndex)) {

                    JumpToTimeStamp(newVal, m_PreDragVideoState == VideoState.Running, true, false, Direction.Previous);
                    // Keeps Min and moves the upper bound to newVal.
                    targetViewModel.SetSaveRange(targetViewModel.Min, newVal);
                    isNextLoad = true;
                }
            }
            // Seeks only when End lies inside MinEnd..MaxEnd, both ends included.
            if (targetViewModel.MaxEnd.Value >= targetViewModel.End.Value && targetViewModel.MinEnd.Value <= targetViewModel.End.Value)
            {
                // Same whole-second midpoint as the start handler, seeking with
                // Direction.Previous.
                if (isNextLoad)
                    JumpToTimeStamp(targetViewModel.Start.Value + new TimeSpan(0, 0, (int)(targetViewModel.End.Value - targetViewModel.Start.Value).TotalSeconds/2), m_PreDragVideoState == VideoState.Running, true, false, Direction.Previous);
                else
                    JumpToTimeStamp(CurDraggingTime, m_PreDragVideoState == VideoState.Running, true, false, Direction.Previous);

                if (m_PreDragVideoState == VideoState.Paused)
                    ViewModel.Video.Pause();
                if (m_PreDragVideoState == VideoState.Stopped)
                    ViewModel.Video.Stop();
            }

            // Releases the playback suspended in ExportEnd_OnDragStarted.
            ResumePlayAndRewind(true, false);

            // Clears the flag so the next drag start is accepted.
            m_IsUiActionStart = false;
        }

        /// <summary>
        /// The left video never starts a rectangle, because thumbMode is false.
        /// </summary>
        private void VideoImage_OnMouseLeftButtonDownForLeft(object sender, MouseButtonEventArgs e)
        {
            this.VideoImage_OnMouseLeftButtonDown(sender, e, false);
        }

        /// <summary>
        /// The right video passes thumbMode true, which allows mosaic rectangles.
        /// </summary>
        private void VideoImage_OnMouseLeftButtonDownForRight(object sender, MouseButtonEventArgs e)
        {
            this.VideoImage_OnMouseLeftButtonDown(sender, e, true);
        }

        /// <summary>
        /// Does nothing until a video source is ready. A scaled video starts a pan drag. Otherwise
        /// a double click switches between one video and both, and a single click on the right
        /// video, when not zoomed, starts a dashed selection rectangle.
        /// </summary>
        private void VideoImage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e, bool thumbMode)
        {
            if (!ViewModel.Video.SourceReady)
            {
                return;
            }
            if (ViewModel.VideoScaling > 1)
            {
                // m_VideoDraggingPoint is the last point, in LayoutRoot coordinates, from which
                // VideoImage_OnMouseMove measures the pan. Panning there needs VideoScaling of at
                // least 2, so a scaling above 1 but below 2 sets the flag while moves only update
                // the rectangle path.
                m_IsVideoDragging = true;
                m_VideoDraggingPoint = e.GetPosition(LayoutRoot);
                ((UIElement)e.Source).CaptureMouse();
            } else
            {
                // Double clicks are ignored in export mode; otherwise a zoomed view returns to
                // both videos, and an unzoomed one shows only the clicked side.
                if (e.ClickCount == 2)
                {
                    if(ViewModel.IsExportMode)
                    {
                        return;
                    }
                    if(ViewModel.VideoZoomed)
                    {
                        CustomCommands.VideoBoth.Execute(null, this);
                    }
                    else
                    {
                        if(e.Source == MediaElementLeft)
                        {
                            CustomCommands.VideoLeftOnly.Execute(null, this);
                        } else
                        {
                            CustomCommands.VideoRightOnly.Execute(null, this);
                        }
                    }
                } else
                {
                    if (thumbMode)
                    {
                        if (!ViewModel.VideoZoomed)                         //全画面拡大していないとき
                        {

                            if (this.IsNotMosaicBorderOperate()) //枠移動、リサイズ中はマウス非キャプチャ
                                return;
                            #region 点線矯正
                            // The 1,1 dash pattern is built once and reused for every rectangle.
                            if (dc == null)
                            {
                                dc = new DoubleCollection();
                                dc.Add(1);
                                dc.Add(1);
                            }
                            #endregion
                            this.m_IsVideoDragging = true;
                            this.m_VideoDraggingPoint = e.GetPosition(this.LayoutRoot);
                            ((UIElement)e.Source).CaptureMouse();
                            // The start corner is taken relative to thumb_canvas, which
                            // SetPathData and MosaicBorder.Create also use.
                            this.dragBeginPoint = e.GetPosition(this.thumb_canvas);
                            //画面に四角形を描く
                            try
                            {
                                // Any exception while styling or adding waku is swallowed, so the
                                // click goes on without a visible rectangle.
                                this.waku.Stroke = Brushes.Red;
                                this.waku.StrokeThickness = 3;
                                this.waku.StrokeDashArray = dc;
                                this.waku.Data = this.rectangleGeometry;
                                this.thumb_canvas.Children.Add(this.waku);
                            } catch { }
                        }
                    }
                    // Leaves the event unhandled so it keeps routing to other handlers.
                    e.Handled = false;
                }
            }
        }

        private void VideoImage_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Unless a pan drag is active with VideoScaling ≥ 2 and the left button down, the move
            // only redraws the rectangle to the pointer. SetPathData does this even when waku is
            // not on the canvas.
            if (!m_IsVideoDragging || ViewModel.VideoScaling < 2 || e.LeftButton != MouseButtonState.Pressed)
            {
                this.SetPathData(e.GetPosition(this.thumb_canvas)); //ドラッグ中は四角形を描く
                e.Handled = false;
            }
            else
            {
                // Each move adds only the step since the last point: last (100,50) and new
                // (110,45) shift the pan by +10 and -5.
                var newPoint = e.GetPosition(LayoutRoot);
                AdjustVideoPan((UIElement)e.Source,
                                ViewModel.VideoPanX + (newPoint.X - m_VideoDraggingPoint.X),
                                ViewModel.VideoPanY + (newPoint.Y - m_VideoDraggingPoint.Y));
                // Storing the new point keeps the next step from adding up earlier movement.
                m_VideoDraggingPoint = newPoint;
            }
        }

        /// <summary>
        /// マウスによるドラッグを終了する。
        /// </summary>
        private void VideoImage_OnMouseLeftButtonUpForLeft(object sender, MouseButtonEventArgs e)
        {
            this.VideoImage_OnMouseLeftButtonUp(sender, e, false);
        }

        /// <summary>
        /// マウスによるドラッグを終了し、指定した矩形にモザイク枠を作成する。
        /// </summary>
        private void VideoImage_OnMouseLeftButtonUpForRight(object sender, MouseButtonEventArgs e)
        {
            this.VideoImage_OnMouseLeftButtonUp(sender, e, true);
        }

        /// <summary>
        /// マウスによるドラッグを終了し、指定した矩形にモザイク枠を作成する。
        /// </summary>
        private void VideoImage_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e, bool thumbMode)
        {
            // Only a drag that this control started ends here. The rectangle is removed, and in
            // thumb mode it can become a mosaic border.
            if (this.m_IsVideoDragging)
            {
                this.dragEndPoint = e.GetPosition(this.thumb_canvas);
                // The dashed rectangle exists only while dragging, so it is taken off the canvas
                // at every mouse up.
                if (this.waku != null)
                {
                    ((UIElement)e.Source).ReleaseMouseCapture();
                    this.thumb_canvas.Children.Remove(this.waku);
                }
                // A border is created only on the right video, unzoomed, while the video is not
                // running and IsThumbMode is set.
                if (thumbMode && !ViewModel.VideoZoomed)
                {
                    if (ViewModel.Video.State != VideoState.Running)
                    {
                        if (IsThumbMode)
                        {
                            // A click without movement gives equal points and creates no border.
                            if (this.dragBeginPoint != this.dragEndPoint) //ドラッグして矩形を指定したとき
                            {
                                // Passes both corners, the canvas, the m_MosaicBorders collection
                                // and IsNotMosaicBorderOperate as a callback.
                                MosaicBorder.Create(this.dragBeginPoint, this.dragEndPoint, this.thumb_canvas, this.m_MosaicBorders, this.IsNotMosaicBorderOperate);
                            }
                        }
                    }
                }
            }
            // Reset and capture release run in every case, including when no drag was active.
            this.m_IsVideoDragging = false;
            ((UIElement)e.Source).ReleaseMouseCapture();
        }

        /// <summary>
        /// 矩形線を描く
        /// </summary>
        private void SetPathData(System.Windows.Point p)
        {
            // Rect(Point, Point) builds the smallest rectangle that holds both corners, so
            // dragging up or left also draws correctly.
            if (this.waku != null)
            {
                this.waku.Data = new RectangleGeometry(new System.Windows.Rect(this.dragBeginPoint, p));
            }
        }

        /// <summary>
        /// Clamps the new size to at least 1230x670, then sets LayoutRoot.MaxHeight,
        /// VideoRow.Height and GraphPlot.MaxWidth from the window state, whether a file group is
        /// playing, and Tag. Tag must already hold a boxed int, because (int)this.Tag cannot unbox
        /// null. The first Normal event places and sizes the window and sets Tag to 1; maximizing
        /// sets Tag to 0, so the next Normal event places it again.
        /// </summary>
        private void Window_OnSizeChanged(Object sender, SizeChangedEventArgs e)
        {
            double width, height;
            width = e.NewSize.Width;
            height = e.NewSize.Height;
            TraceUtil.Info(new StackTrace(true), "PrimaryScreen Size:" + SystemParameters.FullPrimaryScreenWidth.ToString() + "," + SystemParameters.FullPrimaryScreenHeight.ToString() + ":" + this.ActualHeight.ToString() + ":" + SystemParameters.WorkArea.Height);
            // The clamp only feeds the layout values below; the window itself is not resized here.
            if (width < 1230)
            {
                width = 1230;
            }
            if (height < 670)
            {
                height = 670;
            }

            var index = ViewModel.PlayingFileGroupIndex;
            if (index >= 0)
            {
                // Tag 1 means the first placement is done, so this only follows the new size.
                if (this.WindowState == WindowState.Normal && 1 == (int)this.Tag)  //小画面でアクティベートされたとき
                {
                    double h = height - 45;     //タスクバーを表示するために45だけ小さくする
                    if (h < 690)
                    {
                        h = 690;
                    }
                    LayoutRoot.MaxHeight = h;
                    if (!ViewModel.VideoZoomed)
                    {
                        // Files[0] must exist. Without a second video file the divisor is 3.605;
                        // with one it is 3.56 plus 5. Example: width 1640 with a second file gives
                        // 360/3.56 ≈ 101.1 + VideoBaseHeight + 5; at the 1230 minimum it gives
                        // -50/3.56 ≈ -14.0.
                        if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null) {
                            VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
                        }
                        else {
                            VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                        }
                    }
                    else
                    {
                        // A zoomed video takes all remaining height as a star row.
                        VideoRow.Height = new GridLength(1, GridUnitType.Star);
                    }
                    // Width is raised to the scroll content width, so GraphPlot.MaxWidth is never
                    // below ExtentWidth - 400.
                    if (width < LayoutScroll.ExtentWidth)
                    {
                        width = LayoutScroll.ExtentWidth;
                    }
                    GraphPlot.MaxWidth = width - 400;       //パネルのサイズをウィンドウサイズに合わせる
                }

                //フルスクリーンになったときはフルスクリーン、小さいときはタスクバーが表示されるようにウィンドウサイズを調整する
                if (this.WindowState == WindowState.Normal && 1 != (int)this.Tag) //最初の起動のタイミングのみ
                {
                    // The window's centre decides which monitor it is on.
                    var centerX = this.Left + this.Width / 2;
                    var centerY = this.Top + this.Height / 2;

                    TraceUtil.Info(new StackTrace(true), "(" + this.Left + "+" + this.Width + "," + centerY.ToString() + ")");

                    TraceUtil.Info(new StackTrace(true), " ScreensX:" + SystemParameters.WorkArea.Left + "," + SystemParameters.WorkArea.Width);
                    TraceUtil.Info(new StackTrace(true), " ScreensY:" + SystemParameters.WorkArea.Top + "," + SystemParameters.WorkArea.Height);

                    //WorkEareを見るとPrimaryScreenに見える

                    //ウィンドウの中心座標で判定する
                    IsSecond = centerX < SystemParameters.WorkArea.Left || centerX > SystemParameters.WorkArea.Left+SystemParameters.WorkArea.Width ||
                                centerY < SystemParameters.WorkArea.Top || centerY > SystemParameters.WorkArea.Top+SystemParameters.WorkArea.Height;

                    if (IsSecond)
                    {
                        // With only one screen nothing is moved, but Tag is still set to 1 below.
                        if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                        {
                            TraceUtil.Info(new StackTrace(true), "Screens:" + System.Windows.Forms.Screen.AllScreens.Length.ToString());
                            //サブモニターに表示する
                            System.Windows.Forms.Screen scr = System.Windows.Forms.Screen.AllScreens[1];
                            System.Windows.Forms.Screen ref_scr = System.Windows.Forms.Screen.AllScreens[0];
                            if (scr.Primary)
                            {
                                scr = System.Windows.Forms.Screen.AllScreens[0];
                                ref_scr = System.Windows.Forms.Screen.AllScreens[1];
                            }

                            //※倍率を求めるのはアクティブモニター側から求める必要がある
                            //解像度の割合を比で求める
                            double per_x = SystemParameters.WorkArea.Width / ref_scr.WorkingArea.Width;
                            double per_y = SystemParameters.WorkArea.Height / ref_scr.WorkingArea.Height;


                            TraceUtil.Info(new StackTrace(true), "Per:(" + ref_scr.WorkingArea.Width.ToString() + "," + ref_scr.WorkingArea.Height.ToString() + ")");
                            TraceUtil.Info(new StackTrace(true), "Per:(" + per_x.ToString() + "," + per_y.ToString() + ")");

                            if (!ViewModel.VideoZoomed)
                            {
                                if (index >= 0)
                                {
                                    if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null)
                                    {
                                        VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
                                    }
                                    else
                                    {
                                        VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                    }
                                }
                                else
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                }
                            }
                            else
                            {
                                VideoRow.Height = new GridLength(1, GridUnitType.Star);
                            }

                            //モニター画面いっぱいに表示する 
                            this.Left = scr.WorkingArea.X * per_x;
                            this.Top = scr.WorkingArea.Y * per_y;

                            //横 幅に合わせる
                            this.Width = (scr.WorkingArea.Width * per_x + 7) * 0.8;
                            this.Height = (scr.WorkingArea.Height * per_y + 7) * 0.8;
                        }

                    }
                    else
                    {
                        if (!ViewModel.VideoZoomed)
                        {
                            if (index >= 0)
                            {
                                if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null)
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
                                }
                                else
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                }
                            }
                            else
                            {
                                VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight+5, GridUnitType.Pixel);
                            }
                        }
                        else
                        {
                            VideoRow.Height = new GridLength(1, GridUnitType.Star);
                        }
                        //プライマリモニター画面いっぱいに表示する 
                        this.Left = SystemParameters.WorkArea.Left;
                        this.Top = SystemParameters.WorkArea.Top;

                        //横幅に合わせる
                        this.Height = (SystemParameters.FullPrimaryScreenHeight + 22) * 0.8;
                        this.Width = (SystemParameters.FullPrimaryScreenWidth + 7) * 0.8;
                    }
                    // The layout is updated before Tag becomes 1, so the SizeChanged raised by the
                    // new size takes the follow-size path.
                    LayoutRoot.UpdateLayout();
                    this.Tag = 1;
                }
                //最大化されたとき
                if (this.WindowState == WindowState.Maximized)
                {
                    //最大化されたとき
                    LayoutRoot.MaxHeight = 610;       //最大化される時はタスクバーは関係がないので、600くらい
                    if (!ViewModel.VideoZoomed)
                    {
                        if (index >= 0)
                        {
                            if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null)
                            {
                                VideoRow.Height = new GridLength((width - 1280) / 3.64 + VideoBaseHeight - 5, GridUnitType.Pixel);
                            }
                            else
                            {
                                VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight, GridUnitType.Pixel);
                            }
                        }
                        else
                        {
                            VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight, GridUnitType.Pixel);
                        }
                        GraphPlot.MaxWidth = width - 400;       //パネルのサイズをウィンドウサイズに合わせる
                    }
                    // Tag 0 makes the next Normal size or state event run the first-placement code
                    // again.
                    this.Tag = 0;
                    LayoutRoot.UpdateLayout();
                    LayoutRoot.MaxHeight = height - 30;        //30はタイトルバーの高さ
                    if (!ViewModel.VideoZoomed)
                    {
                        int xypx = 0;           //最大化するとUiの需要でScrollViewerの最大幅を超えて折り返しが実施されるため、高さを4小さく計算して微調整する対処
                        if (width < LayoutScroll.ExtentWidth)
                        {
                            xypx = -4;
                        }
                        if (index >= 0)
                        {
                            if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null) {
                                // This pass uses divisor 3.64 without a second file and 3.56 plus
                                // 5 with one, adding xypx to each.
                                VideoRow.Height = new GridLength((width - 1280) / 3.64 + xypx + VideoBaseHeight, GridUnitType.Pixel);
                            }
                            else {
                                VideoRow.Height = new GridLength((width - 1280) / 3.56 + xypx + VideoBaseHeight+5, GridUnitType.Pixel);
                            }
                        }
                        else
                        {
                            VideoRow.Height = new GridLength((width - 1280) / 3.56 + xypx + VideoBaseHeight+5, GridUnitType.Pixel);
                        }
                    }
                    else
                    {
                        VideoRow.Height = new GridLength(1, GridUnitType.Star);
                    }
                }
            }
            else
            {
                //初回起動時
                if (this.WindowState == WindowState.Normal && 1 == (int)this.Tag)
                {
                    LayoutRoot.MaxHeight = height - 30; //30はタイトルバーの高さ
                }
                //最初の起動のタイミングのみ
                if (this.WindowState == WindowState.Normal && 1 != (int)this.Tag)
                {
                    TraceUtil.Info(new StackTrace(true), "New Window Size(C):" + e.NewSize.Width.ToString() + "," + e.NewSize.Height.ToString());
                    VideoRow.Height = new GridLength((width - 1280) / 3.62 + VideoBaseHeight, GridUnitType.Pixel);
                    //プライマリモニター画面いっぱいに表示する 
                    //横 幅に合わせる
                    this.Height = SystemParameters.FullPrimaryScreenHeight + 22;
                    this.Width = SystemParameters.FullPrimaryScreenWidth + 7;
                    this.Tag = 1;
                }
                //最大化されたとき
                if (this.WindowState == WindowState.Maximized)
                {
                    TraceUtil.Info(new StackTrace(true), "New Window Size(D):" + e.NewSize.Width.ToString() + "," + e.NewSize.Height.ToString());

                    //常に最大化されたときの大きさを最低サイズとする
                    LayoutRoot.MaxHeight = height - 30; //30はタイトルバーの高さ
                    if (!ViewModel.VideoZoomed)
                    {
                        VideoRow.Height = new GridLength((width - 1280) / 3.62 + VideoBaseHeight, GridUnitType.Pixel);
                    }
                    else
                    {
                        TraceUtil.Info(new StackTrace(true), "VideoZoomed(D):" + ((width - 1280) / 3.605 + VideoBaseHeight).ToString());
                        VideoRow.Height = new GridLength(1, GridUnitType.Star);
                    }
                    // As in the Normal case, GraphPlot.MaxWidth is kept at no less than
                    // ExtentWidth - 400.
                    if (width < LayoutScroll.ExtentWidth)
                    {
                        width = LayoutScroll.ExtentWidth;
                    }
                    GraphPlot.MaxWidth = width - 400;       //パネルのサイズをウィンドウサイズに合わせる
                    this.Tag = 0;
                }
            }
            // Runs after every size change, whatever branch was taken.
            SetVideoBorderWidth();
        }

        /// <summary>
        /// Skips minimized windows. When the window is back in Normal with Tag not 1 (for example
        /// after a maximize set it to 0) and a file group is playing, it repeats the monitor
        /// placement from the size handler and then sets Tag to 1.
        /// </summary>
        private void Window_OnStateChanged(object sender, EventArgs e)
        {
            //ウィンドウ状態が最小化になったとき
            switch (this.WindowState)
            {
                case WindowState.Normal:
                    break;
                case WindowState.Minimized:
                    return;

                case WindowState.Maximized:
                    break;
            }
            //ウィンドウの状態が小画面から始まったとき、ウィンドウがサブモニターにかかっているときにサブモニターにウィンドウを移動する
            if(WindowState == WindowState.Normal && 1 != (int)this.Tag)
            {
                var index = ViewModel.PlayingFileGroupIndex;
                if (index >= 0)
                {

                    // Uses the current Width and Height directly, without the 1230x670 clamp of
                    // the size handler.
                    var width = this.Width;
                    var height = this.Height;
                    var centerX = this.Left + this.Width / 2;
                    var centerY = this.Top + this.Height / 2;

                    //ウィンドウの中心座標で判定する
                    IsSecond = centerX < SystemParameters.WorkArea.Left || centerX > SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width ||
                                centerY < SystemParameters.WorkArea.Top || centerY > SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height;

                    if (IsSecond)
                    {
                        if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                        {
                            TraceUtil.Info(new StackTrace(true), "Screens:" + System.Windows.Forms.Screen.AllScreens.Length.ToString());
                            //サブモニターに表示する
                            System.Windows.Forms.Screen scr = System.Windows.Forms.Screen.AllScreens[1];
                            System.Windows.Forms.Screen ref_scr = System.Windows.Forms.Screen.AllScreens[0];

                            if (scr.Primary)
                            {
                                scr = System.Windows.Forms.Screen.AllScreens[0];
                                ref_scr = System.Windows.Forms.Screen.AllScreens[1];
                            }

                            //解像度の割合を比で求める
                            double per_x = SystemParameters.WorkArea.Width / ref_scr.WorkingArea.Width;
                            double per_y = SystemParameters.WorkArea.Height / ref_scr.WorkingArea.Height;

                            TraceUtil.Info(new StackTrace(true), "Per:(" + ref_scr.WorkingArea.Width.ToString() + "," + ref_scr.WorkingArea.Height.ToString() + ")");
                            TraceUtil.Info(new StackTrace(true), "Per:(" + per_x.ToString() + "," + per_y.ToString() + ")");

                            // The same VideoRow rules as the size handler, but a zoomed video
                            // leaves VideoRow unchanged here.
                            if (!ViewModel.VideoZoomed)
                            {
                                if (index >= 0)
                                {
                                    if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null)
                                    {
                                        VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
                                    }
                                    else
                                    {
                                        VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                    }
                                }
                                else
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                }
                            }
                            //モニター画面いっぱいに表示する 
                            this.Left = scr.WorkingArea.X * per_x;
                            this.Top = scr.WorkingArea.Y * per_y;

                            //横 幅に合わせる
                            this.Width = (scr.WorkingArea.Width * per_x + 7) * 0.8;
                            this.Height = (scr.WorkingArea.Height * per_y + 7) * 0.8;
                        }
                    }
                    else
                    {
                        if (!ViewModel.VideoZoomed)
                        {
                            if (index >= 0)
                            {
                                if (ViewModel.SensorFileGroups[index].Files[0].VideoFileInfoS == null)
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.605 + VideoBaseHeight, GridUnitType.Pixel);
                                }
                                else
                                {
                                    VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                                }
                            }
                            else
                            {
                                VideoRow.Height = new GridLength((width - 1280) / 3.56 + VideoBaseHeight + 5, GridUnitType.Pixel);
                            }
                        }
                        else
                        {
                            // In zoomed mode this branch only logs the height it would compute;
                            // the star row set elsewhere stays.
                            TraceUtil.Info(new StackTrace(true), "VideoZoomed(A):" + ((width - 1280) / 3.605 + VideoBaseHeight).ToString());
                        }
                        //プライマリモニター画面いっぱいに表示する 
                        this.Left = SystemParameters.WorkArea.Left;
                        this.Top = SystemParameters.WorkArea.Top;

                        //横幅に合わせる
                        this.Height = (SystemParameters.FullPrimaryScreenHeight + 22) * 0.8;
                        this.Width = (SystemParameters.FullPrimaryScreenWidth + 7) * 0.8;
                    }
                    // As in the size handler, the layout is updated before Tag is set to 1.
                    LayoutRoot.UpdateLayout();
                    this.Tag = 1;
                }
            }
        }
    }
}
