using System;

namespace RennoVex.Internal.Persistence
{
    /// <summary>
    /// One persistent page of a robot: its index (1-5) and its data, padded with zeros to the page size.
    /// </summary>
    public class PersistentPage
    {
        /// <summary>
        /// Size of the data of a page (the page minus its two byte block id).
        /// </summary>
        private const int PageDataSize = 0x7FC;

        /// <summary>
        /// Data longer than the page size makes Array.Copy throw; shorter data leaves trailing
        /// zeros.
        /// </summary>
        public PersistentPage(ushort pageIndex, byte[] data)
        {
            PageIndex = pageIndex;
            PageData = new byte[PageDataSize];
            Array.Copy(data, PageData, data.Length);
        }

        public ushort PageIndex { get; private set; }

        public byte[] PageData { get; private set; }

        public uint LocalCrc
        {
            // Recomputed on every read over all 0x7FC (2044) bytes, including the zero padding.
            get { return CrcGenerator.GenerateCrc32(PageData); }
        }
    }
}
