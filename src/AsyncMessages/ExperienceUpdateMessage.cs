/*
 * Turns a one-byte experience payload into a fraction between 0 and 1.
 */
using RennoVex.Utils;
namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents an experience difference in a player
    /// </summary>
    public class ExperienceUpdateMessage : AsyncMessage
    {
        public ExperienceUpdateMessage(byte[] data) : base(data)
        {
            // Only a single-byte payload is read; any other length is logged and leaves
            // CurrentXpPercentage at 0.
            if (data.Length == 1)
            {
                // Divides by 255, so 255 gives 1.0 and 128 gives about 0.502.
                CurrentXpPercentage = data[0]/(float)byte.MaxValue;
            }
            else
            {
                DLog.Verbose("Error setting experience update value from notification. Length mismatch.");
            }
        }

        public float CurrentXpPercentage { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.XpUpdateNotification; }
        }
    }
}
