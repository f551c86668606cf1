namespace App.Decoding
{
    using System;
    using ImageGear.Core;

    internal static class RawReaders
    {
        /// <summary>
        /// Reads the white balance kept in a camera's private data.
        /// </summary>
        internal class WhiteBalanceReader
        {
            public double[] WhiteBalance;

            public void Read(ImageStream stream, long position)
            {
                throw new NotSupportedException();
            }
        }
    }
}
