/*
 * Serves length-prefixed JSON frames over a named pipe on one background thread, handling one
 * request per connection. ListenLoop creates a pipe instance, waits for a client and passes the
 * connection to HandleClient. HandleClient sends a ready frame, reads one request and checks its
 * sessionToken against a token file in the temp folder. Only after that check does it call the
 * supplied handler and write its reply. Dispose cancels the loop, closes the waiting pipe to
 * unblock it and gives the thread a short time to finish.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using App.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.Dynamo.UnifiedMcp
{
    /// <summary>
    /// Named-pipe server: frames are a 4-byte little-endian length + UTF-8 JSON, {"ready":true} is sent
    /// first, then one request is read and one reply written per connection. A request whose
    /// sessionToken differs from the temp-folder token file (or with no such file) gets no reply.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly Func<string, string> _handle;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Thread _thread;
        /// <summary>
        /// Holds the pipe that is currently waiting or in use, so that Dispose can close it from
        /// another thread.
        /// </summary>
        private NamedPipeServerStream? _pipe;

        public PipeServer(string pipeName, Func<string, string> handle)
        {
            _pipeName = pipeName;
            _handle = handle;
            // The thread is a background thread, so it does not keep the process alive. Listening
            // begins as soon as the object is constructed.
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = pipeName };
            _thread.Start();
        }

        private void ListenLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Up to four server instances may share the name, and the in and out buffers
                    // are 64 KiB each.
                    using (var pipe = _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 4,
                        PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536))
                    {
                        pipe.WaitForConnection();
                        // A client that connects after cancellation is closed without being
                        // served.
                        if (_cts.IsCancellationRequested) break;
                        HandleClient(pipe);
                    }
                }
                catch
                {
                    // A failing pipe (the name in use, a client gone) is retried after a pause.
                    if (!_cts.IsCancellationRequested) Thread.Sleep(500);
                }
            }
        }

        private void HandleClient(Stream pipe)
        {
            try
            {
                // The ready frame is written before anything is read, so a client has to read it
                // before it sends its request.
                WriteFrame(pipe, "{\"ready\":true}");
                string request = ReadFrame(pipe);
                // A client that closes before sending a frame produces an empty string and gets no
                // reply.
                if (string.IsNullOrWhiteSpace(request)) return;
                string? expected = LoadSessionToken(), provided = null;
                try { provided = (string?)JObject.Parse(request)["sessionToken"]; } catch { }
                // Unparsable JSON leaves provided as null, so it fails the ordinal comparison the
                // same way a missing token does, and nothing is written back.
                if (expected == null || !string.Equals(provided, expected, StringComparison.Ordinal)) return;
                WriteFrame(pipe, _handle(request));
            }
            catch (Exception ex)
            {
                // Errors such as a bad frame length are sent back as an error reply. A failure
                // while writing that reply is ignored.
                try { WriteFrame(pipe, JsonHelpers.SerializeAction(ex.Message, null)); } catch { }
            }
        }

        private static string? LoadSessionToken()
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                // The file is read on every request, so a new token file takes effect without a
                // restart. Surrounding whitespace is trimmed before the comparison.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch { return null; }
        }

        private static void WriteFrame(Stream stream, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // The prefix holds the UTF-8 byte count, not the character count. For example, "é" is
            // sent with a length of 2.
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string ReadFrame(Stream stream)
        {
            byte[]? prefix = ReadExact(stream, 4);
            if (prefix == null) return string.Empty;
            int len = BitConverter.ToInt32(prefix, 0);
            // A length outside 1 to 10,000,000 bytes throws here, and HandleClient turns that into
            // an error reply.
            if (len <= 0 || len > 10_000_000) throw new InvalidDataException($"Invalid frame length: {len}");
            byte[]? body = ReadExact(stream, len);
            return body == null ? string.Empty : Encoding.UTF8.GetString(body);
        }

        private static byte[]? ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                // The end of the stream before any byte means a closed connection and returns
                // null. Ending partway through a frame throws EndOfStreamException.
                if (n == 0) { if (offset == 0) return null; throw new EndOfStreamException(); }
                offset += n;
            }
            return buffer;
        }

        /// <summary>Stops listening: the waiting pipe is closed so the loop ends.</summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _pipe?.Dispose(); } catch { }
            // Waits at most three seconds for the thread. Because the thread is a background
            // thread, it cannot hold up process exit.
            _thread.Join(TimeSpan.FromSeconds(3));
        }
    }
}
