using System.Collections.Generic;
using System.Text;

namespace RennoVex.Language
{
    /// <summary>
    /// An orbBasic program, cut into the chunks that are appended to the robot's program storage.
    /// </summary>
    public class OrbBasicProgram
    {
        /// <summary>
        /// Largest chunk the append fragment command carries (the command adds one area byte).
        /// </summary>
        private const int MaximumChunkSize = 253;

        public OrbBasicProgram(string program)
        {
            ID = program.GetHashCode();
            ByteChunks = new List<List<byte>>();

            bool firstLine = true;
            var chunk = new List<byte>();
            foreach (string rawLine in program.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                if (firstLine)
                {
                    StartingLineNumber = ParseLineNumber(line);
                    firstLine = false;
                }

                byte[] lineBytes = Encoding.ASCII.GetBytes(line + "\n");
                if (chunk.Count > 0 && chunk.Count + lineBytes.Length > MaximumChunkSize)
                {
                    ByteChunks.Add(chunk);
                    chunk = new List<byte>();
                }
                foreach (byte b in lineBytes)
                {
                    // a line longer than a chunk goes on in the next one
                    if (chunk.Count == MaximumChunkSize)
                    {
                        ByteChunks.Add(chunk);
                        chunk = new List<byte>();
                    }
                    chunk.Add(b);
                }
            }

            if (chunk.Count > 0)
            {
                ByteChunks.Add(chunk);
            }
        }

        public int ID { get; private set; }

        public ushort StartingLineNumber { get; private set; }

        public List<List<byte>> ByteChunks { get; private set; }

        private static ushort ParseLineNumber(string line)
        {
            string trimmed = line.TrimStart();
            int number = 0;
            for (int i = 0; i < trimmed.Length && char.IsDigit(trimmed[i]); i++)
            {
                number = number * 10 + (trimmed[i] - '0');
            }
            return (ushort)number;
        }
    }
}
