/*
 * Turns raw Win32 mouse and gesture messages at the main window into one bubbling routed event
 * that carries a numeric type, a window-relative point and, for gestures, an argument value. The
 * constructor hooks WndProc into the window's HwndSource and requests gesture messages. A press or
 * gesture begin hit-tests the window and keeps the hit element as a static target, and later
 * messages raise the event on that element. Those same messages update static press, release and
 * move samples that other code reads through the static properties. Releases and gesture end clear
 * the target, and copy-data messages are passed to the window.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCPreview
{
    public class TouchInput
    {
        private const int WM_GESTURE = 0x0119;
        private const int WM_TABLET_QUERYSYSTEMGESTURESTATUS = 0x02CC;
        private const int TABLET_DEFAULT_GESTURE_FORCE_ON = -2147483647;
        private const int TABLET_ROTATE_GESTURE_ENABLE = 0x02000000;
        private const int GID_BEGIN = 1;
        private const int GID_END = 2;
        private const int GID_ZOOM = 3;
        private const int GID_PAN = 4;
        private const int GID_ROTATE = 5;
        private const int GC_PAN_WITH_SINGLE_FINGER_VERTICALLY = 2;
        private const int GC_PAN_WITH_SINGLE_FINGER_HORIZONTALLY = 4;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_COPYDATA = 0x4A;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        private MainWindow m_TouchWindow;
        /// <summary>
        /// The sample fields are static, so every instance shares them and each event overwrites
        /// the last; only events that reach a captured element update them.
        /// </summary>
        private static Point m_CurrentPoint = new Point(0, 0);
        private static ulong m_CurrentTimestamp = 0;
        private static Point m_DownPoint = new Point(0, 0);
        private static ulong m_DownTimestamp = 0;
        private static Point m_UpPoint = new Point(0, 0);
        private static ulong m_UpTimestamp = 0;
        private static Point m_MovePoint1 = new Point(0, 0);
        private static ulong m_MoveTimestamp1 = 0;
        private static Point m_MovePoint2 = new Point(0, 0);
        private static ulong m_MoveTimestamp2 = 0;

        /// <summary>
        /// Receives every event until a release or gesture end clears it; SetCapture can replace it
        /// from outside.
        /// </summary>
        private static UIElement s_CapturedObj = null;
        /// <summary>
        /// Set by a right press and cleared by either release, so moves in between are typed 5
        /// instead of 2.
        /// </summary>
        private static bool s_RButtonDowned = false;

        /// <summary>
        /// Raised on the captured element with TouchEventArgs and bubbles up from there.
        /// </summary>
        public static readonly RoutedEvent TouchEvent = EventManager.RegisterRoutedEvent("TouchEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TouchInput));

        [DllImport("User32.dll")]
        private static extern IntPtr GetGestureInfo(IntPtr hGestureInfo, ref GESTUREINFO pGestureInfo);

        [DllImport("User32.dll")]
        private static extern bool CloseGestureInfoHandle(IntPtr hGestureInfo);

        [DllImport("User32.dll")]
        private static extern bool SetGestureConfig(IntPtr hWnd, uint dwReserved, uint cIDs, ref GESTURECONFIG gestureConfig, uint cbSize);

        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibraryA(string fileName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// These sequential layouts mirror the Win32 structures so they can be passed by ref to the
        /// gesture calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GESTURECONFIG
        {
            public uint dwID;
            public uint dwWant;
            public uint dwBlock;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINTS
        {
            public short x;
            public short y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GESTUREINFO
        {
            public uint cbSize;
            public uint dwFlags;
            public uint dwID;
            public IntPtr hwndTarget;
            public POINTS ptsLocation;
            public uint dwInstanceID;
            public uint dwSequenceID;
            public ulong ullArguments;
            public uint cbExtraArgs;
        }

        /// <summary>
        /// Clears the right-button flag, which is static and could have been left set by an earlier
        /// instance.
        /// </summary>
        public TouchInput(MainWindow window)
        {
            s_RButtonDowned = false;
            m_TouchWindow = window;
            InitTouchWindow();
        }

        public static Point CurrentPoint
        {
            get { return m_CurrentPoint; }
        }

        public static ulong CurrentTimestamp
        {
            get { return m_CurrentTimestamp; }
        }

        public static Point DownPoint
        {
            get { return m_DownPoint; }
        }

        public static ulong DownTimestamp
        {
            get { return m_DownTimestamp; }
        }

        public static Point MovePoint1
        {
            get { return m_MovePoint1; }
        }

        public static ulong MoveTimestamp1
        {
            get { return m_MoveTimestamp1; }
        }

        public static Point MovePoint2
        {
            get { return m_MovePoint2; }
        }

        public static ulong MoveTimestamp2
        {
            get { return m_MoveTimestamp2; }
        }

        /// <summary>
        /// The window must already have a handle; before that, HwndSource.FromHwnd returns null and
        /// AddHook would fail.
        /// </summary>
        private void InitTouchWindow()
        {
            if (m_TouchWindow != null)
            {
                WindowInteropHelper helper = new WindowInteropHelper(m_TouchWindow);
                HwndSource source = HwndSource.FromHwnd(helper.Handle);
                source.AddHook(new HwndSourceHook(WndProc));

                // SetGestureConfig is called only when User32 exports it, so a system without the
                // gesture API skips this step instead of hitting a missing entry point.
                IntPtr libUser32 = LoadLibraryA("User32.dll");
                if (libUser32 != IntPtr.Zero)
                {
                    IntPtr hSetGesture = GetProcAddress(libUser32, "SetGestureConfig");
                    if (hSetGesture != IntPtr.Zero)
                    {
                        GESTURECONFIG config;
                        config.dwID = 0;
                        config.dwWant = 1;
                        config.dwBlock = 0;
                        // One configuration entry is passed, with its size taken from the
                        // marshalled struct.
                        SetGestureConfig(helper.Handle, 0, 1,
                            ref config, (uint)Marshal.SizeOf(typeof(GESTURECONFIG)));
                    }
                }
            }
        }

        /// <summary>
        /// Mouse types run 1 to 7 and gesture types 101 to 105, with 0 for anything unmapped, so
        /// handlers can tell the two sources apart by value.
        /// </summary>
        private uint TranslateMsg(int msg)
        {
            switch (msg)
            {
                case WM_LBUTTONDOWN:
                    return 1;
                case WM_LBUTTONUP:
                    return 3;
                case WM_MOUSEMOVE:
                    if (s_RButtonDowned)
                        return 5;
                    return 2;
                case WM_RBUTTONDOWN:
                    return 4;
                case WM_RBUTTONUP:
                    return 6;
                case WM_LBUTTONDBLCLK:
                    return 7;
                default:
                    return 0;
            }
        }

        private uint TranslateGesture(uint gesture)
        {
            switch (gesture)
            {
                case GID_BEGIN:
                    return 101;
                case GID_END:
                    return 102;
                case GID_ZOOM:
                    return 103;
                case GID_PAN:
                    return 104;
                case GID_ROTATE:
                    return 105;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Press types (101, 1, 4) reset all samples, release types (102, 3, 6) only record the up
        /// point, and every other type, including double click 7 and zoom, pan and rotate, counts
        /// as a move; CurrentPoint and CurrentTimestamp follow every event.
        /// </summary>
        public static void HandlePointInfo(TouchEventArgs touchEvent)
        {
            if (touchEvent.Type == 101 || touchEvent.Type == 1 || touchEvent.Type == 4)
            {
                // A press resets both move samples to the press point and time, so the first move's
                // step is measured from the press.
                Point pt = touchEvent.Location;
                m_MovePoint2 = pt;
                m_MovePoint1 = pt;
                m_MoveTimestamp2 = touchEvent.Timestamp;
                m_MoveTimestamp1 = touchEvent.Timestamp;
                m_DownPoint = pt;
                m_DownTimestamp = touchEvent.Timestamp;
            }
            else if (touchEvent.Type == 102 || touchEvent.Type == 3 || touchEvent.Type == 6)
            {
                m_UpPoint = touchEvent.Location;
                m_UpTimestamp = touchEvent.Timestamp;
            }
            else
            {
                // Shifts the latest sample into the previous one, so a press at (10,10) time 100
                // followed by a move to (15,10) time 116 leaves MovePoint1 at (10,10), 100 and
                // MovePoint2 at (15,10), 116.
                m_MovePoint1 = m_MovePoint2;
                m_MoveTimestamp1 = m_MoveTimestamp2;
                m_MovePoint2 = touchEvent.Location;
                m_MoveTimestamp2 = touchEvent.Timestamp;
            }
            m_CurrentPoint = touchEvent.Location;
            m_CurrentTimestamp = touchEvent.Timestamp;
        }

        private IntPtr HandleGesture(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            GESTUREINFO gestureInfo = new GESTUREINFO();
            // GetGestureInfo needs cbSize set to the structure size before the call.
            gestureInfo.cbSize = (uint)Marshal.SizeOf(typeof(GESTUREINFO));
            IntPtr ret = GetGestureInfo(lParam, ref gestureInfo);
            // A zero result means the info could not be read, so no event is raised, but the
            // handle is still closed below.
            if (ret.ToInt32() != 0)
            {
                TouchEventArgs touchEvent = new TouchEventArgs(TouchEvent);
                touchEvent.Type = TranslateGesture(gestureInfo.dwID);
                // Gesture locations are screen coordinates, so they are converted to window
                // coordinates before hit testing.
                Point screenPoint = new Point(gestureInfo.ptsLocation.x, gestureInfo.ptsLocation.y);
                touchEvent.Location = m_TouchWindow.PointFromScreen(screenPoint);
                touchEvent.Extra = gestureInfo.ullArguments;
                // Only a gesture begin picks a new target; later gesture messages go to the
                // element hit at the begin, and a begin over no UIElement leaves no target, so the
                // whole gesture is dropped.
                if (touchEvent.Type == 101)
                {
                    s_CapturedObj = null;
                    HitTestResult result = VisualTreeHelper.HitTest(m_TouchWindow, touchEvent.Location);
                    if (result != null)
                    {
                        UIElement elem = result.VisualHit as UIElement;
                        if (elem != null)
                        {
                            s_CapturedObj = elem;
                        }
                    }
                }
                if (s_CapturedObj != null)
                {
                    touchEvent.Source = s_CapturedObj;
                    HandlePointInfo(touchEvent);
                    s_CapturedObj.RaiseEvent(touchEvent);
                }
                // Cleared only after raising, so the end event still reaches the element.
                if (touchEvent.Type == 102)
                {
                    s_CapturedObj = null;
                }
            }
            CloseGestureInfoHandle(lParam);
            return ret;
        }

        private IntPtr HandleMouse(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            TouchEventArgs touchEvent = new TouchEventArgs(TouchEvent);
            // lParam packs the client x in the low 16 bits and y in the high 16 bits, read as
            // signed so points left of or above the client area stay negative.
            short loword = (short)((int)lParam.ToInt64() & 0xFFFF);
            short hiword = (short)((int)lParam.ToInt64() >> 16);
            Point location = new Point(loword, hiword);
            // A left press within 8 units of the last recorded press on both axes and less than
            // 200 timestamp units after it becomes a double click; m_DownPoint only moves for
            // presses that reached a captured element.
            if (msg == WM_LBUTTONDOWN
                && Math.Abs(location.X - m_DownPoint.X) < 8
                && Math.Abs(location.Y - m_DownPoint.Y) < 8
                && touchEvent.Timestamp - m_DownTimestamp < 200)
            {
                msg = WM_LBUTTONDBLCLK;
            }
            touchEvent.Type = TranslateMsg(msg);
            touchEvent.Location = location;
            // Left, right and double-click presses choose a new target and capture the mouse on
            // the window, so moves and releases outside it still arrive here.
            if (touchEvent.Type == 1 || touchEvent.Type == 4 || touchEvent.Type == 7)
            {
                if (touchEvent.Type == 4)
                {
                    s_RButtonDowned = true;
                }
                s_CapturedObj = null;
                HitTestResult result = VisualTreeHelper.HitTest(m_TouchWindow, touchEvent.Location);
                if (result != null)
                {
                    UIElement elem = result.VisualHit as UIElement;
                    if (elem != null)
                    {
                        s_CapturedObj = elem;
                    }
                }
                m_TouchWindow.CaptureMouse();
            }
            if (s_CapturedObj != null)
            {
                touchEvent.Source = s_CapturedObj;
                HandlePointInfo(touchEvent);
                s_CapturedObj.RaiseEvent(touchEvent);
            }
            // Either button release clears the right-button flag and the target, after the event
            // has been raised.
            if (touchEvent.Type == 3 || touchEvent.Type == 6)
            {
                s_RButtonDowned = false;
                s_CapturedObj = null;
                m_TouchWindow.ReleaseMouseCapture();
            }
            return IntPtr.Zero;
        }

        private IntPtr HandleCopyData(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            return m_TouchWindow.HandleCopyData(hwnd, msg, wParam, lParam);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the listed messages are marked handled, which keeps WPF from processing them
            // itself; every other message passes through.
            handled = false;
            switch (msg)
            {
                case WM_GESTURE:
                    handled = true;
                    return HandleGesture(hwnd, msg, wParam, lParam);
                case WM_TABLET_QUERYSYSTEMGESTURESTATUS:
                    handled = true;
                    // Answers the tablet's gesture-status query with a fixed flag value.
                    return new IntPtr(0x02010000);
                case WM_LBUTTONDOWN:
                case WM_LBUTTONUP:
                case WM_MOUSEMOVE:
                case WM_LBUTTONDBLCLK:
                case WM_RBUTTONDOWN:
                case WM_RBUTTONUP:
                    handled = true;
                    return HandleMouse(hwnd, msg, wParam, lParam);
                case WM_COPYDATA:
                    handled = true;
                    return HandleCopyData(hwnd, msg, wParam, lParam);
                default:
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Replaces the target for all later events and returns the previous one so a caller can
        /// restore it; null stops events until the next press.
        /// </summary>
        public static UIElement SetCapture(UIElement obj)
        {
            UIElement retValue = s_CapturedObj;
            s_CapturedObj = obj;
            return retValue;
        }

        /// <summary>
        /// The argument is not used; returns the current target, which may be null.
        /// </summary>
        public static UIElement GetCapture(UIElement obj)
        {
            return s_CapturedObj;
        }
    }
}
