using System;
using System.IO;
using System.Text;

namespace CadTools
{
    /// <summary>The pipe frames: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.</summary>
    internal static class PipeMessenger
    {
        public static string Ready() => "{\"ready\":true}";

        public static void Write(Stream stream, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>Throws EndOfStreamException when the other end has closed.</summary>
        public static string Read(Stream stream)
        {
            int length = BitConverter.ToInt32(ReadExact(stream, 4), 0);
            if (length <= 0 || length > 10_000_000)
                throw new InvalidDataException($"Invalid frame length: {length}");
            return Encoding.UTF8.GetString(ReadExact(stream, length));
        }

        public static string ReadMessage(Stream stream) => Read(stream);
        public static void WriteMessage(Stream stream, string json) => Write(stream, json);

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
