/*
 * Converts between unsigned integers and byte arrays in big- or little-endian order. Readers go
 * through ToUnsigned, which folds bytes into a ulong with the most significant first. Writers go
 * through UnsignedValueToByteArray, and the Write methods always use big-endian.
 */
namespace RennoVex.Utils
{
    /// <summary>
    /// Byte order helpers. Values on the wire are big-endian unless littleEndian is asked for.
    /// </summary>
    public static class BitUtils
    {
        /// <summary>
        /// Keeps only the low byteCount bytes of value: 0x1234 with byteCount 1 gives {0x34}, and
        /// big-endian with 2 gives {0x12, 0x34}.
        /// </summary>
        public static byte[] UnsignedValueToByteArray(ulong value, int byteCount, bool littleEndian = false)
        {
            var bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                var b = (byte)((value >> (8 * i)) & 0xFF);
                if (littleEndian)
                {
                    bytes[i] = b;
                }
                else
                {
                    bytes[byteCount - 1 - i] = b;
                }
            }
            return bytes;
        }

        /// <summary>
        /// The ulong cast keeps the two's complement bits, so -1 with 2 bytes gives {0xFF, 0xFF}.
        /// </summary>
        public static byte[] SignedValueToByteArray(long value, int byteCount, bool littleEndian = false)
        {
            return UnsignedValueToByteArray((ulong)value, byteCount, littleEndian);
        }

        /// <summary>
        /// The two bytes are read as signed, so 0xFF 0xFE gives -2.
        /// </summary>
        public static short ToInt16(byte[] data, int offset, bool littleEndian)
        {
            return (short)ToUInt16(data, offset, littleEndian);
        }

        public static ushort ToUInt16(byte[] data, int offset, bool littleEndian)
        {
            return (ushort)ToUnsigned(data, offset, 2, littleEndian);
        }

        public static uint ToUInt32(byte[] data, int offset, bool littleEndian)
        {
            return (uint)ToUnsigned(data, offset, 4, littleEndian);
        }

        public static ulong ToUInt64(byte[] data, int offset, bool littleEndian)
        {
            return ToUnsigned(data, offset, 8, littleEndian);
        }

        /// <summary>
        /// Writes into an existing buffer, which must hold offset plus 2 bytes or CopyTo throws.
        /// </summary>
        public static void WriteUInt16(ushort value, byte[] buffer, int offset)
        {
            UnsignedValueToByteArray(value, 2).CopyTo(buffer, offset);
        }

        public static void WriteUInt32(uint value, byte[] buffer, int offset)
        {
            UnsignedValueToByteArray(value, 4).CopyTo(buffer, offset);
        }

        public static void WriteUInt64(ulong value, byte[] buffer, int offset)
        {
            UnsignedValueToByteArray(value, 8).CopyTo(buffer, offset);
        }

        /// <summary>
        /// Returns value with the byte at index (0 is the least significant byte) replaced by b.
        /// </summary>
        public static ulong SetByteAtIndex(ulong value, byte b, int index)
        {
            var shift = 8 * index;
            // Masks out the target byte and ORs in b: value 0x1122 with b 0xAA at index 1 gives
            // 0xAA22.
            return (value & ~(0xFFUL << shift)) | ((ulong)b << shift);
        }

        private static ulong ToUnsigned(byte[] data, int offset, int byteCount, bool littleEndian)
        {
            ulong value = 0;
            for (int i = 0; i < byteCount; i++)
            {
                // Little-endian reads from the last byte backwards so both orders shift bytes in
                // most significant first; {0x12, 0x34} big-endian gives 0x1234. data must hold
                // offset plus byteCount bytes.
                var b = littleEndian ? data[offset + byteCount - 1 - i] : data[offset + i];
                value = (value << 8) | b;
            }
            return value;
        }
    }
}
