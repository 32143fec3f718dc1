using System;
using RennoVex.Utils;
namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents the Boost Sytavan Power up
    /// Will be sent when your power value changes
    /// or when you collide with another player
    /// </summary>
    public class BoostUpdateMessage : AsyncMessage
    {
        public BoostUpdateMessage(byte[] data) : base(data)
        {
            // Only a one-byte payload is parsed. Any other length is logged and leaves
            // BoostRemaining at 0.
            if (data.Length == 1)
            {
                // Scales the byte to 0..1: 255 gives 1.0, and 128 gives about 0.502.
                BoostRemaining = data[0]/(float)byte.MaxValue;
                DLog.Verbose("Boost Response Length: " + data.Length + " and data " + BitConverter.ToString(data));
            }
            else
            {
                DLog.Verbose("Invalid Boost Response Length: " + data.Length + " and data " + BitConverter.ToString(data));
            }
            
        }

        /// <summary>
        /// Gets the amount of boost a player has
        /// </summary>
        public float BoostRemaining { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.BoostUpdateNotification; }
        }

    }
}
