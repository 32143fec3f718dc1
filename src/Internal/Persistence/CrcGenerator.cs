/*
 * Computes a CRC-32 over data read as 32-bit words, feeding bits in most-significant first with
 * polynomial 0x04C11DB7. It starts from all ones and applies no final inversion or bit reflection.
 */
using System;
using RennoVex.Utils;

namespace RennoVex.Internal.Persistence
{
    //-------------------------------------------------------------------------
    internal static class CrcGenerator
    {
        //---------------------------------------------------------------------
        public static uint GenerateCrc32(byte[] data)
        {
            int uintByteSize = 4;
            // Byte input must be a whole number of four-byte words; otherwise an error is logged
            // and 0 is returned.
            if(data.Length%uintByteSize != 0)
            {
                DLog.Error("Cannot generate crc: data is not divisible into uint chunks");
                return 0;
            }
            uint[] data32 = new uint[data.Length/uintByteSize];
            for(int i = 0; i < data32.Length; ++i)
            {
                // Each group of four bytes becomes one word in the platform's byte order via
                // BitConverter.
                data32[i] = BitConverter.ToUInt32(data, i*uintByteSize);
            }
            return GenerateCrc32(data32);
        }
        
        //---------------------------------------------------------------------
        public static uint GenerateCrc32(uint[] data)
        {
            uint crc32 = uint.MaxValue;
            for (int k = 0, length = data.Length; k < length; ++k)
            {
                // The whole word is XORed in at once, and the 32 shift steps below then consume it
                // bit by bit.
                crc32 = crc32 ^ data[k];
                for (int i = 0; i < 32; ++i)
                {
                    if ((crc32 & 0x80000000) != 0)
                    {
                        crc32 = (crc32 << 1) ^ 0x04C11DB7;
                    }
                    else
                    {
                        crc32 = crc32 << 1;
                    }
                }
            }
            return crc32;
        }
    }
}
