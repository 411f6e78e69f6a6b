using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Bentley.MstnPlatformNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.ORD.Automation
{
    /// <summary>
    /// The start of the OpenRoads handler: the host loads this add-in and Run opens the pipe
    /// JalraRel_ORD. Each connection gets {"ready":true}, then one request and one reply, each a
    /// 4-byte little-endian length and UTF-8 JSON. A ping is answered at once; any other request must
    /// carry the session token of the temp-folder file jalrarel-pipe-session.tmp and is handed to the
    /// one router of this add-in on the host's main thread (the thread that called Run).
    /// </summary>
    [AddIn(MdlTaskID = "JalraRelORD")]
    public sealed class OrdAutomationAddIn : AddIn
    {
        public const string PipeName = "JalraRel_ORD";
        private const int MaxFrameBytes = 10_000_000;

        private readonly AutomationRequestRouter _router = new AutomationRequestRouter();
        private SynchronizationContext _mainThread;
        private Thread _listener;
        private volatile bool _stopping;

        public OrdAutomationAddIn(IntPtr mdlDesc) : base(mdlDesc) { }

        protected override int Run(string[] commandLine)
        {
            // Without a message loop on the calling thread, requests run on the pipe thread.
            _mainThread = SynchronizationContext.Current ?? new SynchronizationContext();
            _listener = new Thread(ListenLoop) { IsBackground = true, Name = "JalraRel ORD pipe" };
            _listener.Start();
            return 0;
        }

        protected override void OnUnloading()
        {
            _stopping = true;
            // A connection wakes the listener from WaitForConnection so that it sees the stop.
            try { using (var wake = new NamedPipeClientStream(".", PipeName)) wake.Connect(500); } catch { }
            _listener?.Join(TimeSpan.FromSeconds(3));
        }

        private void ListenLoop()
        {
            while (!_stopping)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536))
                    {
                        pipe.WaitForConnection();
                        if (_stopping) break;
                        HandleClient(pipe);
                    }
                }
                catch (Exception)
                {
                    // A broken client or a pipe name in use: pause so failures do not spin.
                    if (!_stopping) Thread.Sleep(500);
                }
            }
        }

        private void HandleClient(Stream pipe)
        {
            WriteFrame(pipe, "{\"ready\":true}");
            string request = ReadFrame(pipe);
            if (string.IsNullOrWhiteSpace(request)) return;

            JObject req = null;
            try { req = JObject.Parse(request); } catch { }
            string response;
            if (string.Equals(req == null ? null : JsonHelpers.GetString(req, "action"), "ping", StringComparison.OrdinalIgnoreCase))
            {
                response = JsonConvert.SerializeObject(new { ok = true, text = @"JalraRel ORD automation is alive. Pipe: \\.\pipe\" + PipeName });
            }
            else
            {
                // A request without the right token gets no reply; the connection just closes.
                if (!TokenAccepted(req)) return;
                string result = null;
                _mainThread.Send(_ => result = _router.Handle(request), null);
                response = result;
            }
            WriteFrame(pipe, response);
        }

        /// <summary>
        /// The token is compared ordinally with the temp-folder file; without that file only the
        /// dev-mode variable JALRAREL_PIPE_DEV (non-empty, not "0") lets requests through.
        /// </summary>
        private static bool TokenAccepted(JObject req)
        {
            string tokenFile = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
            if (!File.Exists(tokenFile))
            {
                string dev = Environment.GetEnvironmentVariable("JALRAREL_PIPE_DEV");
                return !string.IsNullOrEmpty(dev) && dev != "0";
            }
            string expected = File.ReadAllText(tokenFile).Trim();
            return string.Equals(req == null ? null : JsonHelpers.GetString(req, "sessionToken"), expected, StringComparison.Ordinal);
        }

        private static void WriteFrame(Stream stream, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>"" when the client closes before a length prefix.</summary>
        private static string ReadFrame(Stream stream)
        {
            byte[] prefix = ReadExact(stream, 4);
            if (prefix == null) return "";
            int length = BitConverter.ToInt32(prefix, 0);
            if (length <= 0 || length > MaxFrameBytes) throw new InvalidDataException("Invalid frame length: " + length);
            return Encoding.UTF8.GetString(ReadExact(stream, length) ?? throw new EndOfStreamException());
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return read == 0 ? null : throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
