/*
 * Parses the 16-byte collision payload into a CollisionData. The payload holds three 16-bit
 * direction values, one flag byte, two 16-bit power values, a one-byte damage fraction and a
 * 32-bit timestamp.
 */
using RennoVex.Sensor;
using RennoVex.Utils;
namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents a collision on your player. Sent whenever
    /// you collide with another player.
    /// </summary>
    public class CollisionMessage : AsyncMessage
    {
        public CollisionMessage(byte[] data) : base(data)
        {
            // Any other length returns early and leaves CollisionData null, so callers must check
            // it before use.
            if (Data.Length != 16)
            {
                return;
            }

            AccelerometerReading impactDirection = new AccelerometerReading(BitUtils.ToInt16(Data, 0, false),
                BitUtils.ToInt16(Data, 2, false),
                BitUtils.ToInt16(Data, 4, false));

            // Bit 0 of byte 6 is the X sign flag and bit 1 is the Y flag; the higher bits of that
            // byte are not read.
            bool xImpactSignAxis = (Data[6] & 1) > 0;
            bool yImpactSignAxis = (Data[6] >> 1 & 1) > 0;

            CollisionPower power = new CollisionPower(BitUtils.ToInt16(Data, 7, false),
                BitUtils.ToInt16(Data, 9, false));

            // Scales byte 11 into the range 0 to 1 by dividing by 255; for example, 51 gives 0.2.
            float damageProportion = Data[11] / (float)byte.MaxValue;

            uint timeStamp = BitUtils.ToUInt32(Data, 12, false);

            CollisionData = new CollisionData(impactDirection, 
                power, 
                damageProportion, 
                timeStamp, 
                xImpactSignAxis, 
                yImpactSignAxis);
        }

        public CollisionData CollisionData { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.CollisionDetected; }
        }
    }
}
