using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PCPreview
{
    /// <summary>
    /// The preview window: shows the picture whose path another program sends with WM_COPYDATA.
    /// </summary>
    public partial class MainWindow : Window
    {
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
            m_Image.Source = new BitmapImage(new Uri(path));
            return new IntPtr(1);
        }
    }
}
