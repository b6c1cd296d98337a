/*
 * Animates a matrix as a rotation whose angle grows under constant angular acceleration over a set
 * duration, turning about the point given by the base matrix's own offset. Each animation tick
 * rebuilds the result from the incoming base matrix, and the plain-field parameters are copied by
 * hand when the frame is cloned.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace PCPreview
{
    class RotateMatrixKeyFrame : MatrixKeyFrame
    {
        private double m_A;     // angular acceleration
        private double m_V;     // angular velocity
        private double m_Duration;

        public RotateMatrixKeyFrame(Matrix value, KeyTime keyTime)
        {
            this.KeyTime = keyTime;
            this.Value = value;
        }

        public double V
        {
            get { return m_V; }
            set { m_V = value; }
        }

        public double A
        {
            get { return m_A; }
            set { m_A = value; }
        }

        public double Duration
        {
            get { return m_Duration; }
            set { m_Duration = value; }
        }

        /// <summary>
        /// V, A and Duration are plain fields, not dependency properties, so Freezable cloning
        /// would not carry them; they are copied into the new instance here.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            RotateMatrixKeyFrame keyFrame = new RotateMatrixKeyFrame(this.Value, this.KeyTime);
            keyFrame.Duration = Duration;
            keyFrame.A = A;
            keyFrame.V = V;
            return keyFrame;
        }

        protected override Matrix InterpolateValueCore(Matrix baseValue, double keyFrameProgress)
        {
            Matrix matrix = new Matrix();
            matrix.Append(baseValue);

            // translate to corner
            double originalX = matrix.OffsetX;
            double originalY = matrix.OffsetY;
            // Removing the offset before Rotate and adding it back afterwards turns the matrix
            // about the base offset point instead of the origin.
            matrix.Translate(-originalX, -originalY);

            // inside the corner coordinate
            double time = (keyFrameProgress * m_Duration);
            // V's sign sets the direction while A acts on the magnitude, e.g. V=-10, A=-4, time 2
            // gives 20-8=12, then -12 degrees.
            double angle = Math.Abs(m_V) * time + 0.5 * m_A * time * time;
            if (m_V < 0)    // v: clockwise - positive; anticlockwise - negative
                angle = 0 - angle;

            // rotate
            matrix.Rotate(angle);

            // back to the image coordinate
            matrix.Translate(originalX, originalY);

            return matrix;
        }
    }
}
