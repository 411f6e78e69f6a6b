/*
 * Holds instance metadata and the length-prefixed framing used on a stream. WriteFrame and
 * ReadFrame are symmetric: a 4-byte length followed by that many UTF-8 bytes. ReadExact loops
 * because a single Stream.Read may return fewer bytes than requested.
 */
using System;
using System.IO;
using System.Text;
using Resources;

namespace Bridge
{
    /// <summary>实例标识：Revit 版本在应用初始化时设置，供命名管道元数据响应复用。</summary>
    internal static class PluginInfo
    {
        public const string PluginVersion = "2026.07.18-v1";
        public const string RevitYear = "2025";
        public static string RevitVersion;

        public static bool IsVersionResolved
        {
            // False until RevitVersion is assigned at startup, and also false while it equals the
            // string table value it is compared against.
            get { return RevitVersion != null && RevitVersion != StringTable.GetString52(); }
        }
    }

    /// <summary>4 字节小端长度前缀的帧协议。</summary>
    internal static class MessageFraming
    {
        public static void WriteFrame(Stream stream, string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            // 小端长度前缀
            byte[] len = BitConverter.GetBytes(payload.Length);
            // BitConverter.GetBytes on an int always yields exactly 4 bytes, so the frame for "hi"
            // is the 4-byte encoding of 2 followed by the two UTF-8 bytes.
            stream.Write(len, 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        public static string ReadFrame(Stream stream)
        {
            byte[] lenBuf = ReadExact(stream, 4);
            if (lenBuf == null)
                return string.Empty;

            int len = BitConverter.ToInt32(lenBuf, 0);
            // Accepts 1 to 10,000,000 bytes; a zero, negative or larger prefix throws before the
            // payload buffer is allocated.
            if (len <= 0 || len > 10000000)
                throw new InvalidDataException(StringTable.GetString76() + len);

            byte[] buf = ReadExact(stream, len);
            return buf != null ? Encoding.UTF8.GetString(buf) : string.Empty;
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n == 0)
                {
                    // A stream that ends cleanly between frames yields null, which ReadFrame turns
                    // into an empty string; ending partway through a buffer means a truncated
                    // frame and throws.
                    if (read != 0)
                        throw new EndOfStreamException();
                    return null;
                }
                read += n;
            }
            return buf;
        }
        public static string GetProtocolToken()
        {
            return StringTable.GetString77();
        }
    }
}
