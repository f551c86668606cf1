namespace App.Decoding 
{ 
    using ImageGear.Core;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Bits of the stream, most significant first; past the end of the data it reads zeros.
        /// </summary>
        private class BitReader
        {
            private ImageStream source;
            private uint bitBuffer;
            private int bitCount;
            private byte[] next = new byte[1];

            public BitReader(ImageStream source)
            {
                this.source = source;
            }

            /// <summary>
            /// The next count bits (at most 24), left in the stream.
            /// </summary>
            public int Peek(int count)
            {
                while (bitCount < count)
                {
                    next[0] = 0;
                    source.Read(next, 0, 1);
                    bitBuffer = bitBuffer << 8 | next[0];
                    bitCount += 8;
                }
                return (int)(bitBuffer >> (bitCount - count)) & ((1 << count) - 1);
            }

            public void Skip(int count)
            {
                bitCount -= count;
            }
        }
    }
}
