using RennoVex.Utils;
namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents a level up for your player
    /// </summary>
    public class LevelUpMessage : AsyncMessage
    {
        public LevelUpMessage(byte[] data) : base(data)
        {
            // Needs exactly four bytes: level at offsets 0-1 and attribute points at 2-3. Any
            // other length logs and leaves both at 0.
            if (data.Length == 4)
            {
                CurrentLevel = BitUtils.ToUInt16(data, 0, false);
                CurrentAttributePoints = BitUtils.ToUInt16(data, 2, false);
            }
            else
            {
                DLog.Verbose("Error in level up notification. Length mismatch.");
            }
        }

        /// <summary>
        /// Gets the items gained when leveling up
        /// </summary>
        public ushort CurrentAttributePoints { get; private set; }

        /// <summary>
        /// The new level.
        /// </summary>
        public ushort CurrentLevel { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.LevelUpNotification; }
        }
    }
}
