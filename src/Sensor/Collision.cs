/*
 * Holds collision values: CollisionPower keeps two shorts, and CollisionData bundles an
 * AccelerometerReading, a CollisionPower, DamageProportion, a timestamp and two sign flags. Each
 * value is set once in a constructor.
 */
namespace RennoVex.Sensor
{
    public class CollisionPower
    {
        public CollisionPower(short x, short y)
        {
            X = x;
            Y = y;
        }

        public short X { get; private set; }
        public short Y { get; private set; }
    }

    /// <summary>
    /// Each argument is stored as passed, with no checks or scaling; the reading and power objects
    /// are kept by reference, not copied.
    /// </summary>
    public class CollisionData
    {
        public CollisionData(AccelerometerReading impactDirection,
            CollisionPower power,
            float damageProportion,
            uint timeStamp,
            bool xImpactSignAxis,
            bool yImpactSignAxis)
        {
            ImpactDirection = impactDirection;
            Power = power;
            DamageProportion = damageProportion;
            TimeStamp = timeStamp;
            XImpactSignAxis = xImpactSignAxis;
            YImpactSignAxis = yImpactSignAxis;
        }

        public AccelerometerReading ImpactDirection { get; private set; }
        public CollisionPower Power { get; private set; }
        public float DamageProportion { get; private set; }
        public uint TimeStamp { get; private set; }
        public bool XImpactSignAxis { get; private set; }
        public bool YImpactSignAxis { get; private set; }
    }
}
