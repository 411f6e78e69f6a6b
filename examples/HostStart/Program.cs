/*
 * Dispatches on the lower-cased first argument: "send" passes a JSON text to a named pipe and
 * prints the reply, each host name runs that host's starter and returns its exit code, and
 * anything else prints usage and returns 2.
 */
using System;
using System.Threading;

namespace HostStart
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string word = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (word)
            {
                case "send":
                    // With fewer than two values after "send", control falls through to the usage
                    // message.
                    if (args.Length < 3) break;
                    Console.WriteLine(PipeClient.Send(args[1], args[2]));
                    return 0;
                case "tekla": return TeklaStart.Run(args);
                case "dynamo": return DynamoStart.Run(args);
                case "ord": return OrdStart.Run(args);
                case "navisworks": return NavisworksStart.Run(args);
                case "rhino": return RhinoStart.Run(args);
                case "c3d": return C3dStart.Run(args);
                case "revit": return RevitStart.Run(args);
            }
            Console.Error.WriteLine("usage: HostStart <tekla|navisworks|rhino|revit|dynamo|ord|c3d> [args]  |  HostStart send <pipe> '<json>'");
            return 2;
        }

        /// <summary>Blocks until Ctrl+C (SIGINT), as a host keeps running until it is closed.</summary>
        internal static void WaitForStop()
        {
            var stop = new ManualResetEvent(false);
            // Cancelling keeps the process alive so the caller can shut its host down after the
            // wait returns.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
        }
    }
}
