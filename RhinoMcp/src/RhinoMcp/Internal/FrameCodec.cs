using System;
using System.IO;
using System.Text;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// Transport shared by the C# plug-in and the MCP server.
    ///
    /// Wire format: 4-byte little-endian int byte length, then the UTF-8 payload.
    /// </summary>
    internal static class FrameCodec
    {
        /// <summary>
        /// Writes one frame: the payload length (low byte first), then the payload.
        /// </summary>
        public static void WriteFrame(Stream stream, String message)
        {
            Byte[] payload = Encoding.UTF8.GetBytes(message);
            Byte[] frame = new Byte[4 + payload.Length];
            // BitConverter uses machine byte order. This matches little-endian only on
            // little-endian hosts, which is the case for .NET Framework on Windows.
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            stream.Write(frame, 0, frame.Length);
            // Flushes so the peer receives the whole frame before this side starts waiting to
            // read.
            stream.Flush();
        }

        /// <summary>
        /// Reads one length-prefixed frame. Returns empty string on clean EOF.
        /// </summary>
        public static String ReadFrame(Stream stream)
        {
            Byte[] header = ReadExactly(stream, 4);
            if (header == null)
            {
                return String.Empty;
            }
            Int32 length = BitConverter.ToInt32(header, 0);
            // Rejects zero, negative lengths and lengths over 10,000,000 bytes, so a corrupt
            // header cannot trigger a huge allocation.
            if (length <= 0 || length > 10000000)
            {
                throw new InvalidDataException(String.Format("Invalid frame length: {0}", length));
            }
            Byte[] payload = ReadExactly(stream, length);
            if (payload != null)
            {
                return Encoding.UTF8.GetString(payload);
            }
            // Clean EOF after a valid header also yields an empty string, which callers treat as
            // no request.
            return String.Empty;
        }

        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes or throws. Returns null on clean EOF.
        /// </summary>
        private static Byte[] ReadExactly(Stream stream, Int32 count)
        {
            Byte[] buffer = new Byte[count];
            Int32 offset = 0;
            while (offset < count)
            {
                Int32 read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    // EOF in the middle of a frame is an error. EOF before any byte is a normal
                    // close.
                    if (offset != 0)
                    {
                        throw new EndOfStreamException();
                    }
                    return null;
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Greeting frame sent to each client on connect.
        /// </summary>
        public static String ReadyMessage()
        {
            return "{\"ready\":true}";
        }
    }
}
