/*
 * Draws a red-outlined rectangle on a WPF canvas that the user can move by dragging its body,
 * resize by dragging its bottom-right corner, and remove through a right-click menu. Construction
 * adds the control to both the canvas and the shared list passed in, and Dispose removes it from
 * both, so the list mirrors what is on the canvas. Mouse movement sets the cursor, and the drag
 * handler reads that cursor to choose between moving and resizing. A caller-supplied predicate
 * suspends highlighting, cursor changes, the menu and dragging while it returns true.
 */
using VALTELIN.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALTELIN.Controls
{
    public class MosaicBorder : System.Windows.Controls.Primitives.Thumb, IDisposable
    {
        /// <summary>
        /// Width and height must both exceed this value, both when built through Create and while
        /// resizing.
        /// </summary>
        private const double OUT_OF_MIN_SIZE = 20;
        private const double BORDER_THICKNESS_NORMAL = 3;
        /// <summary>
        /// Also the side of the square zone at the bottom-right corner where a drag resizes instead
        /// of moving.
        /// </summary>
        private const double BORDER_THICKNESS_ACTIVE = 10;
        private System.Windows.Controls.Canvas m_Canvas;
        private List<MosaicBorder> m_MosaicBorders;
        private Func<bool> m_IsNotOperate;
        /// <summary>
        /// A Thumb measures drag change against its own position. The top-left corner stays put
        /// while resizing, so the change accumulates from drag start and is added to this saved
        /// size rather than to the current size.
        /// </summary>
        private System.Windows.Size m_ResizeStartedSize;
        
        /// <summary>
        /// Bounds in canvas coordinates, taken from the attached location and the current Width and
        /// Height.
        /// </summary>
        public System.Windows.Rect RectangleInCanvas { get { return new System.Windows.Rect(this.GetLocation(), new System.Windows.Size(Width, Height)); } }

        public MosaicBorder(System.Windows.Point location, System.Windows.Size size, System.Windows.Controls.Canvas canvas, List<MosaicBorder> mosaicBorders, Func<bool> isNotOperate)
        {
            this.SetBorder(BORDER_THICKNESS_NORMAL);
            Width = size.Width;
            Height = size.Height;
            
            this.SetLocation(location);

            // The control registers itself here, so callers need not add it to the canvas or the
            // list.
            canvas.Children.Add(this);
            mosaicBorders.Add(this);
            m_Canvas = canvas;
            m_MosaicBorders = mosaicBorders;
            m_IsNotOperate = isNotOperate;

            this.MouseEnter += MosaicBorder_MouseEnter;
            this.MouseMove += MosaicBorder_MouseMove;
            this.MouseLeave += MosaicBorder_MouseLeave;
            this.MouseRightButtonUp += MosaicBorder_MouseRightButtonUp;
            this.DragStarted += MosaicBorder_DragStarted;
            this.DragDelta += MosaicBorder_DragDelta;
            this.ContextMenuClosing += MosaicBorder_ContextMenuClosing;

            this.SetContextMenu();
        }

        private void MosaicBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (m_IsNotOperate.Invoke()) { return; }

            this.SetBorder(BORDER_THICKNESS_ACTIVE);
        }

        private void MosaicBorder_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(m_IsNotOperate.Invoke())
            {
                this.Cursor = null;
                return;
            }

            var position = e.GetPosition(this);

            // Bounds are exclusive. For a 100 by 50 control, a resize needs X strictly between 90
            // and 100 and Y strictly between 40 and 50.
            bool isActiveResizeArea = position.X > Width - BORDER_THICKNESS_ACTIVE && position.X < Width && position.Y > Height - BORDER_THICKNESS_ACTIVE && position.Y < Height;
            this.Cursor = isActiveResizeArea ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeAll;
        }

        private void MosaicBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Keeps the highlight while the menu is open; ContextMenuClosing restores the normal
            // border.
            if (this.ContextMenu.IsOpen) { return; }

            this.SetBorder(BORDER_THICKNESS_NORMAL);
            this.Cursor = null;
        }

        private void MosaicBorder_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the right-button release as handled keeps the context menu from opening
            // while operation is suspended.
            e.Handled = m_IsNotOperate();
        }

        private void MosaicBorder_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // The cursor comes from the last mouse move, so a resize starts only when the pointer
            // was in the corner zone.
            if(this.Cursor == System.Windows.Input.Cursors.SizeNWSE)
            {
                m_ResizeStartedSize = new System.Windows.Size(this.Width, this.Height);
            }
        }

        private void MosaicBorder_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (m_IsNotOperate()) { return; }

            if (this.Cursor == System.Windows.Input.Cursors.SizeNWSE)
            {
                // Example: starting at 100x50 and dragged by +15, -40 gives 115x10. Since 10 <=
                // 20, the step is ignored and the size stays.
                double width = m_ResizeStartedSize.Width + e.HorizontalChange;
                double height = m_ResizeStartedSize.Height + e.VerticalChange;
                
                if (this.Width == width && this.Height == height || width <= OUT_OF_MIN_SIZE || height <= OUT_OF_MIN_SIZE) { return; }
                
                this.Width = width;
                this.Height = height;
            }
            else if (this.Cursor == System.Windows.Input.Cursors.SizeAll)
            {
                var location = this.GetLocation();
                location.Offset(e.HorizontalChange, e.VerticalChange);
                this.SetLocation(location);
            }
        }

        private void MosaicBorder_ContextMenuClosing(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            this.SetBorder(BORDER_THICKNESS_NORMAL);
            this.Cursor = null;
        }

        private void DeleteMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Dispose();
        }

        public static MosaicBorder Create(System.Windows.Point beginPoint, System.Windows.Point endPoint, System.Windows.Controls.Canvas canvas, List<MosaicBorder> mosaicBorders, Func<bool> isNotOperate)
        {
            // The two points may come in any order. Begin (50,80) and end (10,20) give location
            // (10,20) and size 40x60.
            var location = new System.Windows.Point(Math.Min(beginPoint.X, endPoint.X), Math.Min(beginPoint.Y, endPoint.Y));
            var maxPoint = new System.Windows.Point(Math.Max(beginPoint.X, endPoint.X), Math.Max(beginPoint.Y, endPoint.Y));
            var size = new System.Windows.Size(maxPoint.X - location.X, maxPoint.Y - location.Y);

            // Returns null for a too-small rectangle, and nothing is added to the canvas or the
            // list, so callers must check for null.
            if (size.Width <= OUT_OF_MIN_SIZE || size.Height <= OUT_OF_MIN_SIZE) { return null; }

            return new MosaicBorder(location, size, canvas, mosaicBorders, isNotOperate);
        }

        private void SetBorder(double thickness)
        {
            // Each call builds a new template, replacing the Thumb's visuals with a red Border of
            // the given thickness.
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 0, 0)));
            borderFactory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(thickness));

            var thumbTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb));
            thumbTemplate.VisualTree = borderFactory;
            this.Template = thumbTemplate;
        }

        private void SetContextMenu()
        {
            var contextMenu = new System.Windows.Controls.ContextMenu();
            var deleteMenuItem = new System.Windows.Controls.MenuItem { Header = "削除する" };
            deleteMenuItem.Click += DeleteMenuItem_Click;
            contextMenu.Items.Add(deleteMenuItem);
            this.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Removes the control from the canvas and the shared list, then clears the references it
        /// held.
        /// </summary>
        public void Dispose()
        {
            m_Canvas.Children.Remove(this);
            m_MosaicBorders.Remove(this);
            m_MosaicBorders = null;
            m_Canvas = null;
            m_IsNotOperate = null;
        }
    }
}
