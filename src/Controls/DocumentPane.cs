/*
 * Hosts each engine frame window in a tab through an HwndHost, which reparents the native window
 * into WPF and destroys it when the host is disposed. The engine calls AddView, ViewToFront and
 * closeExcessWindows through the main window. Once the canvas's own child window exists,
 * OnCanvasAdded attaches it to its host. From then on, every position change of the host resizes
 * that canvas window to fill the frame's client area. GetViewUnderMouse maps the cursor into the
 * selected view for drops.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Elsavex.Controls
{
    // The window styles CreateDragCanvas gives the canvas's window.
    [Flags]
    public enum WS
    {
        CHILD = 0x40000000,
        VISIBLE = 0x10000000
    }

    // The document views, a tab each; a view hosts an engine frame window by its handle.
    public class DocumentPane : TabControl
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);

        /// <summary>
        /// Fills four ints: left, top, right, bottom. For a client rect, left and top are zero, so
        /// rect[2] and rect[3] are the width and height.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hwnd, int[] rect);

        /// <summary>
        /// The point is passed as two ints, x then y, marshalled in place of a POINT.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(int[] point);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hwnd, int[] point);

        private class FrameHost : HwndHost
        {
            public readonly IntPtr Frame;
            public HwndSource Canvas;

            public FrameHost(IntPtr frame)
            {
                Frame = frame;
            }

            protected override HandleRef BuildWindowCore(HandleRef hwndParent)
            {
                // The engine's frame becomes a child of the host's WPF parent window and is
                // returned as the hosted window, so the frame is adopted here rather than created.
                SetParent(Frame, hwndParent.Handle);
                return new HandleRef(this, Frame);
            }

            /// <summary>
            /// Disposing a host destroys the engine's frame window along with it.
            /// </summary>
            protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

            protected override void OnWindowPositionChanged(Rect rcBoundingBox)
            {
                base.OnWindowPositionChanged(rcBoundingBox);
                FitCanvas();
            }

            public void FitCanvas()
            {
                // There is nothing to size until OnCanvasAdded supplies the canvas.
                if (Canvas == null)
                    return;
                int[] rect = new int[4];
                GetClientRect(Frame, rect);
                // The canvas window is placed at the top left of the frame with the frame's client
                // size; for example, a 600 by 400 client area gives a 600 by 400 canvas window.
                MoveWindow(Canvas.Handle, 0, 0, rect[2], rect[3], true);
                // The canvas joins this host's logical tree, so its keys and commands reach the window.
                if (Canvas.RootVisual is FrameworkElement top && top.Parent == null)
                    AddLogicalChild(top);
            }
        }

        /// <summary>
        /// Every tab is added by AddView with a FrameHost as its content, which is what this cast
        /// relies on.
        /// </summary>
        private FrameHost Host(object tab) => (FrameHost)((TabItem)tab).Content;

        public void AddView(IntPtr fw, int t, int l, int b, int r)
        {
            Items.Add(new TabItem { Header = "View", Content = new FrameHost(fw) });
            // The new tab becomes the selected one, so it is the view that GetView returns.
            SelectedIndex = Items.Count - 1;
        }

        public void closeWindows()
        {
            // Each host is disposed, destroying its frame, before the tabs are cleared.
            foreach (var tab in Items)
                Host(tab).Dispose();
            Items.Clear();
        }

        public bool ViewToFront(IntPtr doc_object, int view_flag)
        {
            var tab = Items.Cast<object>().FirstOrDefault(t => Host(t).Frame == doc_object);
            if (tab != null)
                SelectedItem = tab;
            return tab != null;
        }

        // Drops the views whose frame window the engine has destroyed.
        public int closeExcessWindows()
        {
            // ToList captures the tabs before any are removed, because Items cannot change while
            // it is being enumerated.
            var gone = Items.Cast<object>().Where(t => !IsWindow(Host(t).Frame)).ToList();
            foreach (var tab in gone)
            {
                Items.Remove(tab);
                Host(tab).Dispose();
            }
            // The number of views dropped; 0 when every frame still exists.
            return gone.Count;
        }

        public IntPtr GetView() => SelectedItem == null ? IntPtr.Zero : Host(SelectedItem).Frame;

        // The view under the cursor, and the cursor in its client pixels.
        public IntPtr GetViewUnderMouse(ref Point point)
        {
            IntPtr frame = GetView();
            int[] cursor = new int[2], rect = new int[4];
            GetCursorPos(cursor);
            // Converts the cursor to the view's client coordinates, so a cursor left of or above
            // the view gives negative values.
            ScreenToClient(frame, cursor);
            GetClientRect(frame, rect);
            // The cursor is inside only when 0 <= x < width and 0 <= y < height; with a 600-wide
            // client, x = 600 is already outside. point is left unchanged when there is no view or
            // the cursor is outside it.
            if (frame == IntPtr.Zero || cursor[0] < 0 || cursor[1] < 0 || cursor[0] >= rect[2] || cursor[1] >= rect[3])
                return IntPtr.Zero;
            point = new Point(cursor[0], cursor[1]);
            return frame;
        }

        // Keeps the canvas's window the size of its frame.
        public void OnCanvasAdded(IntPtr frame, HwndSource source)
        {
            // First throws when no tab hosts that frame, so the frame's view must have been added
            // before its canvas.
            var host = Items.Cast<object>().Select(Host).First(h => h.Frame == frame);
            host.Canvas = source;
            host.FitCanvas();
        }
    }
}
