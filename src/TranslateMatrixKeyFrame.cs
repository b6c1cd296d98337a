/*
 * Animates a matrix by adding to its offsets a displacement that follows constant acceleration on
 * each axis separately, leaving the rest of the base matrix as it is.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace PCPreview
{
    /// <summary>
    /// Translation that starts at speed XV, YV and grows by acceleration XA, YA over Duration,
    /// which is in the same time unit as the speeds.
    /// </summary>
    class TranslateMatrixKeyFrame : MatrixKeyFrame
    {
        private double m_XV;
        private double m_YV;
        private double m_XA;
        private double m_YA;
        private double m_Duration;

        /// <summary>
        /// All motion parameters start at zero, so a frame left unconfigured adds no offset.
        /// </summary>
        public TranslateMatrixKeyFrame(Matrix value, KeyTime keyTime)
        {
            this.KeyTime = keyTime;
            this.Value = value;
            m_XV = 0.0;
            m_YV = 0.0;
            m_XA = 0.0;
            m_YA = 0.0;
            m_Duration = 0.0;
        }

        public double XV
        {
            get { return m_XV; }
            set { m_XV = value; }
        }

        public double YV
        {
            get { return m_YV; }
            set { m_YV = value; }
        }

        public double XA
        {
            get { return m_XA; }
            set { m_XA = value; }
        }

        public double YA
        {
            get { return m_YA; }
            set { m_YA = value; }
        }

        public double Duration
        {
            get { return m_Duration; }
            set { m_Duration = value; }
        }

        /// <summary>
        /// These values are plain fields that Freezable cloning would not carry, so they are copied
        /// into the new instance here.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            TranslateMatrixKeyFrame keyFrame = new TranslateMatrixKeyFrame(this.Value, this.KeyTime);
            keyFrame.XV = m_XV;
            keyFrame.YV = m_YV;
            keyFrame.XA = m_XA;
            keyFrame.YA = m_YA;
            keyFrame.Duration = m_Duration;
            return keyFrame;
        }

        protected override Matrix InterpolateValueCore(Matrix baseValue, double keyFrameProgress)
        {
            Matrix matrix = new Matrix();
            matrix.Append(baseValue);

            // keyFrameProgress runs from 0 to 1, so time runs from 0 to Duration.
            double time = (keyFrameProgress * m_Duration);
            // Each axis uses its speed's magnitude and then takes the speed's sign, so
            // acceleration acts on the magnitude: XV=-100, XA=20, Duration=2 at progress 1 gives
            // 200+40=240, then -240; a zero speed moves in the positive direction.
            double xoffset = Math.Abs(m_XV) * time + 0.5 * m_XA * time * time;
            double yoffset = Math.Abs(m_YV) * time + 0.5 * m_YA * time * time;
            if (m_XV < 0)
                xoffset = 0 - xoffset;
            if (m_YV < 0)
                yoffset = 0 - yoffset;

            matrix.OffsetX += xoffset;
            matrix.OffsetY += yoffset;
            return matrix;
        }
    }
}
