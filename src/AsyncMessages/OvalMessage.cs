using System;
using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    public class OvalMessage : AsyncMessage
    {
        public OvalMessage(byte[] data) : base(data)
        {
            //The total number of bytes in the data block, N, is a multiple of 4.  
            //Each float is 32 bits and is little-endian.
            if (data.Length == 0 || data.Length % 4 != 0)
            {
                DLog.Error("OvalMessage received invalid data size");
                return;
            }

            // 12 bytes give three floats, read at offsets 0, 4 and 8. An invalid size leaves
            // Values null.
            int valueCount = data.Length / 4;

            Values = new float[valueCount];
            for (int i = 0; i < valueCount; i++)
            {
                // BitConverter reads in the host's byte order.
                float value = BitConverter.ToSingle(data, i * 4);
                Values[i] = value;
            }
        }

        public float[] Values { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.OvmAsynchronousMessage; }
        }
    }
}
