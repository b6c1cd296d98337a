using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PCPreview
{
    /// <summary>
    /// The preview window: shows the picture whose path another program sends with WM_COPYDATA,
    /// and moves and turns it by TouchInput's events through the Image's MatrixTransform.
    /// </summary>
    public partial class MainWindow : Window
    {
        // How long a fling or spin runs on, in milliseconds, the unit of TouchEventArgs.Timestamp.
        private const double FLING_DURATION = 500;
        private static readonly KeyTime FLING_KEYTIME = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(FLING_DURATION));

        private TouchInput m_TouchInput;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public MainWindow()
        {
            InitializeComponent();
            m_Image.AddHandler(TouchInput.TouchEvent, new RoutedEventHandler(OnTouch));
        }

        /// <summary>
        /// TouchInput hooks the window's messages, so it starts once the handle exists.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            m_TouchInput = new TouchInput(this);
        }

        /// <summary>
        /// lpData holds the picture's path as UTF-16 text of cbData bytes, a trailing NUL
        /// possibly counted. Returns 1, as a window that processed WM_COPYDATA does.
        /// </summary>
        public IntPtr HandleCopyData(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            COPYDATASTRUCT data = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            string path = Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0');
            m_Transform.BeginAnimation(MatrixTransform.MatrixProperty, null);
            m_Transform.Matrix = Matrix.Identity;
            m_Image.Source = new BitmapImage(new Uri(path));
            return new IntPtr(1);
        }

        /// <summary>
        /// A press stops a fling or spin where it has got to; a left drag or pan moves the picture
        /// and its release flings it on; a right drag turns it about its matrix's offset point and
        /// its release spins it on. Zoom and rotate gestures (103, 105) are left alone.
        /// </summary>
        private void OnTouch(object sender, RoutedEventArgs e)
        {
            Matrix matrix = m_Transform.Matrix;
            Vector step = TouchInput.MovePoint2 - TouchInput.MovePoint1;
            double time = TouchInput.MoveTimestamp2 - TouchInput.MoveTimestamp1;
            Point pivot = new Point(matrix.OffsetX, matrix.OffsetY);
            // Degrees, positive clockwise on screen, as Matrix.Rotate takes them.
            double angle = Vector.AngleBetween(TouchInput.MovePoint1 - pivot, TouchInput.MovePoint2 - pivot);
            switch (((TouchEventArgs)e).Type)
            {
                case 1:
                case 4:
                case 7:
                case 101:
                    m_Transform.BeginAnimation(MatrixTransform.MatrixProperty, null);
                    m_Transform.Matrix = matrix;
                    break;
                case 2:
                case 104:
                    matrix.Translate(step.X, step.Y);
                    m_Transform.Matrix = matrix;
                    break;
                case 5:
                    matrix.RotateAt(angle, pivot.X, pivot.Y);
                    m_Transform.Matrix = matrix;
                    break;
                case 3:
                case 102:
                    // A last step that took no time has no speed, so it starts no fling.
                    if (time != 0)
                    {
                        TranslateMatrixKeyFrame translate = new TranslateMatrixKeyFrame(matrix, FLING_KEYTIME);
                        translate.XV = step.X / time;
                        translate.YV = step.Y / time;
                        translate.XA = -Math.Abs(translate.XV) / FLING_DURATION;
                        translate.YA = -Math.Abs(translate.YV) / FLING_DURATION;
                        translate.Duration = FLING_DURATION;
                        BeginFling(translate, matrix);
                    }
                    break;
                case 6:
                    if (time != 0)
                    {
                        RotateMatrixKeyFrame rotate = new RotateMatrixKeyFrame(matrix, FLING_KEYTIME);
                        rotate.V = angle / time;
                        rotate.A = -Math.Abs(rotate.V) / FLING_DURATION;
                        rotate.Duration = FLING_DURATION;
                        BeginFling(rotate, matrix);
                    }
                    break;
            }
        }

        /// <summary>
        /// The animation shows the frame's Value from its key time on, so that is set to the matrix
        /// where the frame comes to rest.
        /// </summary>
        private void BeginFling(MatrixKeyFrame frame, Matrix matrix)
        {
            frame.Value = frame.InterpolateValue(matrix, 1.0);
            MatrixAnimationUsingKeyFrames animation = new MatrixAnimationUsingKeyFrames();
            animation.KeyFrames.Add(frame);
            m_Transform.BeginAnimation(MatrixTransform.MatrixProperty, animation);
        }
    }
}
