using System;
using System.Windows;

namespace PCPreview
{
    /// <summary>
    /// Data of TouchInput.TouchEvent: the mouse or gesture code (see TouchInput), the point in
    /// window coordinates, the gesture argument, and the time of creation in milliseconds.
    /// </summary>
    public class TouchEventArgs : RoutedEventArgs
    {
        private uint m_Type;
        private Point m_Location;
        private ulong m_Extra;
        private ulong m_Timestamp;

        public TouchEventArgs(RoutedEvent routedEvent)
            : base(routedEvent)
        {
            m_Timestamp = (ulong)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
        }

        public uint Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public Point Location
        {
            get { return m_Location; }
            set { m_Location = value; }
        }

        public ulong Extra
        {
            get { return m_Extra; }
            set { m_Extra = value; }
        }

        public ulong Timestamp
        {
            get { return m_Timestamp; }
        }
    }
}
