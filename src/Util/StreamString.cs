/*
 * Frames strings on a stream. WriteStringAsync sends a 4-byte length, as BitConverter lays it out,
 * then the UTF-8 bytes, and flushes. ReadString reads that length, then exactly that many bytes,
 * looping over short reads. Both ends of the stream must use this framing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Fine.Proxima.GuiTest.Util
{
    /// <summary>
    /// Strings over the service pipe: a 4-byte little-endian length, then that many UTF-8 bytes.
    /// </summary>
    class StreamString
    {
        private readonly Stream ioStream;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
        }

        public async Task WriteStringAsync(string outString)
        {
            byte[] outBuffer = Encoding.UTF8.GetBytes(outString);
            // One buffer holds both length and payload, so a single WriteAsync sends the whole
            // frame. For example, "remove" is 6 bytes and gives a 10-byte frame.
            byte[] frame = new byte[4 + outBuffer.Length];
            BitConverter.GetBytes(outBuffer.Length).CopyTo(frame, 0);
            outBuffer.CopyTo(frame, 4);
            await ioStream.WriteAsync(frame, 0, frame.Length);
            await ioStream.FlushAsync();
        }

        /// <summary>
        /// Returns "" once the other side has closed the stream.
        /// </summary>
        public string ReadString()
        {
            byte[] lenBuffer = ReadExactly(4);
            if (lenBuffer == null)
                return "";
            // A written empty string has length 0 and is read back as "", the same result as a
            // closed stream.
            byte[] inBuffer = ReadExactly(BitConverter.ToInt32(lenBuffer, 0));
            return inBuffer == null ? "" : Encoding.UTF8.GetString(inBuffer);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = ioStream.Read(buffer, done, count - done);
                if (read == 0)
                    return null;
                done += read;
            }
            return buffer;
        }
    }
}
