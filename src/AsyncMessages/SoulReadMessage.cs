using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents the Sytavan player soul data
    /// </summary>
    public class SoulReadMessage : AsyncMessage
    {
        /// <summary>
        /// Gets the raw unparsed soul
        /// </summary>
        /// <value>The raw soul</value>
        public byte[] RawSoul { get; private set; }

        public SoulReadMessage(byte[] data) : base(data)
        {
            // Anything but exactly 1024 bytes logs an error and leaves RawSoul null.
            if (data.Length != 1024)
            {
                DLog.Error("Get soul response did not contain 1024 bytes, it had " + data.Length);
                return;
            }

            // Stores the same array, not a copy, so later changes to data show through RawSoul.
            RawSoul = data;
            DLog.Verbose(string.Format("SSB RAW: {0}", System.BitConverter.ToString(data)));
        }

        /// <summary>
        /// Async ID.
        /// </summary>
        public override byte CommandId
        {
            get { return (byte)AsyncId.SytavanSoulData; }
        }
    }
}
