/*
 * Sends and receives length-prefixed UTF-8 messages: a 4-byte length from BitConverter, in the
 * machine's byte order, then the body. ReadFrame uses ReadExact to fill partial reads and returns
 * an empty string when the stream ends cleanly.
 */
using System;
using System.IO;
using System.Text;

namespace Hosting
{
    internal static class FrameIO
    {
        public static void WriteFrame(Stream stream, string json)
        {
            byte[] body   = Encoding.UTF8.GetBytes(json);
            // For the body "{}" on a little-endian machine the prefix is 02 00 00 00.
            byte[] prefix = BitConverter.GetBytes(body.Length);
            stream.Write(prefix, 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public static string ReadFrame(Stream stream)
        {
            byte[]? prefix = ReadExact(stream, 4);
            if (prefix == null) return string.Empty;
            int len = BitConverter.ToInt32(prefix, 0);
            // Rejects lengths outside 1..10,000,000 before allocating the body buffer.
            if (len <= 0 || len > 10_000_000)
                throw new InvalidDataException($"Invalid frame length: {len}");
            byte[]? body = ReadExact(stream, len);
            return body == null ? string.Empty : Encoding.UTF8.GetString(body);
        }

        private static byte[]? ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                if (n == 0) { if (offset == 0) return null; throw new EndOfStreamException(); }
                offset += n;
            }
            return buffer;
        }

        public static string ReadyPayload() => "{\"ready\":true}";
    }
}
