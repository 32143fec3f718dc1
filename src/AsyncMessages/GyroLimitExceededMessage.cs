/*
 * Reads a one-byte payload as a set of flags that tell which gyro axes, and in which direction,
 * went past their limit.
 */
using System;
using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    public class GyroLimitExceededMessage : AsyncMessage
    {
        /// <summary>
        /// Bit mask used for GyroAxisLimitExceeded
        /// </summary>
        [Flags]
        public enum GyroAxisLimitExceededMask : byte
        {
            XPosAxisExceeded = 0x1,
            XNegAxisExceeded = 0x2,
            YPosAxisExceeded = 0x4,
            YNegAxisExceeded = 0x8,
            ZPosAxisExceeded = 0x10,
            ZNegAxisExceeded = 0x20
        }

        public GyroLimitExceededMessage(byte[] data) : base(data)
        {
            // Any length other than one is logged as an error and leaves the mask at zero, which
            // flags no axis.
            if (data.Length == 1)
            {
                // Several bits can be set at once; for example, 0x05 means both the positive X and
                // the positive Y limits were exceeded. Bits above 0x20 still pass through the cast
                // unchanged.
                GyroAxisLimitExceeded = (GyroAxisLimitExceededMask)data[0];
            }
            else
            {
                DLog.Error(string.Format("GyroLimitExceededAsyncResponse: invalid format {0}", BitConverter.ToString(data)));
            }
        }

        /// <summary>
        /// Gets the <see cref="GyroAxisLimitExceededMask">gyro axis limit exceeded mask</see>
        /// </summary>
        public GyroAxisLimitExceededMask GyroAxisLimitExceeded { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.GyroAxisLimitExceeded; }
        }
    }
}
