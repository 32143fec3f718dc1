/*
 * Plain holders for sensor values: each class copies its constructor arguments into properties
 * whose setters are private. No class here scales, converts or checks its values.
 */
namespace RennoVex.Sensor
{
    /// <summary>
    /// Three signed 16-bit axis values, kept exactly as given.
    /// </summary>
    public class AccelerometerReading
    {
        public AccelerometerReading(short x, short y, short z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public short X { get; private set; }
        public short Y { get; private set; }
        public short Z { get; private set; }
    }

    /// <summary>
    /// Pitch, roll and yaw are stored as raw shorts; no unit conversion happens here.
    /// </summary>
    public class AttitudeReading
    {
        public AttitudeReading(short pitch, short roll, short yaw)
        {
            Pitch = pitch;
            Roll = roll;
            Yaw = yaw;
        }

        public short Pitch { get; private set; }
        public short Roll { get; private set; }
        public short Yaw { get; private set; }
    }

    public class GyroReading
    {
        public GyroReading(short x, short y, short z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public short X { get; private set; }
        public short Y { get; private set; }
        public short Z { get; private set; }
    }

    /// <summary>
    /// Four floats are kept in the order given; nothing normalizes them.
    /// </summary>
    public class QuaternionReading
    {
        public QuaternionReading(float q0, float q1, float q2, float q3)
        {
            Q0 = q0;
            Q1 = q1;
            Q2 = q2;
            Q3 = q3;
        }

        public float Q0 { get; private set; }
        public float Q1 { get; private set; }
        public float Q2 { get; private set; }
        public float Q3 { get; private set; }
    }

    /// <summary>
    /// A locator position, or a velocity.
    /// </summary>
    public class LocatorReading
    {
        /// <summary>
        /// The same two-short shape serves for either a position or a velocity.
        /// </summary>
        public LocatorReading(short x, short y)
        {
            X = x;
            Y = y;
        }

        public short X { get; private set; }
        public short Y { get; private set; }
    }
}
