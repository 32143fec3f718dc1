/*
 * Converts a one-byte shield payload into the fraction of shield left, from 0 to 1.
 */
using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents your Defender shields
    /// </summary>
    public class ShieldUpdateMessage : AsyncMessage
    {
        public ShieldUpdateMessage(byte[] data) : base(data)
        {
            // Other lengths are skipped without logging, which leaves PercentRemaining at 0.
            if (Data.Length == 1)
            {
                // For example, 64 divided by 255 gives about 0.251.
                PercentRemaining = data[0]/(float)byte.MaxValue;
            }
        }

        public float PercentRemaining { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.ShieldDamageNotification; }
        }
    }
}
