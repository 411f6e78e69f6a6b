using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostStart
{
    /// <summary>The client's part: session token, framing (4-byte little-endian length + UTF-8 JSON), one request per connection.</summary>
    public static class PipeClient
    {
        public static readonly string TokenFile = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");

        /// <summary>Reads the session token file the plug-ins read, writing a new random token first if there is none.</summary>
        public static string EnsureSessionToken()
        {
            if (File.Exists(TokenFile))
            {
                string existing = File.ReadAllText(TokenFile).Trim();
                if (existing.Length > 0) return existing;
            }
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Written beside it, then moved in: when several clients start at once, the first move wins and all read it.
            string fresh = TokenFile + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(fresh, BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant());
            try { File.Move(fresh, TokenFile); }
            catch (IOException) { File.Delete(fresh); }
            return File.ReadAllText(TokenFile).Trim();
        }

        /// <summary>Sends one request with the session token added and returns the reply ("" when the server closes without one).</summary>
        public static string Send(string pipeName, string json, int timeoutMs = 30000, bool addToken = true)
        {
            var request = JObject.Parse(json);
            if (addToken) request["sessionToken"] = EnsureSessionToken();
            // Under Mono a pipe server's instance can still accept a connection while it is closing
            // after the previous request; nothing has been sent before the ready frame, so try again.
            for (int attempt = 1; ; attempt++)
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    string ready;
                    try { ready = ReadFrame(pipe); }
                    catch (IOException) when (attempt < 20) { ready = ""; }
                    if (ready.Length == 0)
                    {
                        if (attempt >= 20) return "";
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    WriteFrame(pipe, request.ToString(Formatting.None));
                    return ReadFrame(pipe);
                }
            }
        }

        private static void WriteFrame(Stream stream, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string ReadFrame(Stream stream)
        {
            byte[]? prefix = ReadExact(stream, 4);
            if (prefix == null) return "";
            byte[]? body = ReadExact(stream, BitConverter.ToInt32(prefix, 0));
            return body == null ? "" : Encoding.UTF8.GetString(body);
        }

        private static byte[]? ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                if (n == 0) return null;
                offset += n;
            }
            return buffer;
        }
    }
}
