/*
 * Frames each message as a 4-byte length followed by that many UTF-8 bytes, and reads frames back
 * the same way. PipeServer uses it for the ready handshake, the request and the response.
 */
using System;
using System.IO;
using System.Text;

namespace Support
{
    /// <summary>Length-prefixed binary framing for named pipes.</summary>
    internal static class FrameIO
    {
        public static void WriteFrame(Stream stream, string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            // BitConverter uses the machine's byte order (little-endian on x86/x64), so both pipe
            // ends must agree on it.
            var lenBytes = BitConverter.GetBytes(payload.Length);
            stream.Write(lenBytes, 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        public static string ReadFrame(Stream stream)
        {
            var lenBytes = ReadExact(stream, 4);
            if (lenBytes == null) return string.Empty;
            var len = BitConverter.ToInt32(lenBytes, 0);
            // Zero, negative, or larger-than-10,000,000-byte lengths are rejected before the
            // payload buffer is allocated.
            if (len <= 0 || len > 10_000_000)
                throw new InvalidDataException($"Invalid frame length: {len}");
            var payload = ReadExact(stream, len);
            return payload != null ? Encoding.UTF8.GetString(payload) : string.Empty;
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int r = stream.Read(buf, read, count - read);
                // A clean close before any byte yields null, which callers treat as an empty
                // frame; a close partway through a frame throws.
                if (r == 0) return read == 0 ? null : throw new EndOfStreamException();
                read += r;
            }
            return buf;
        }

        public static string ReadyMessage() => "{\"ready\":true}";
    }
}
