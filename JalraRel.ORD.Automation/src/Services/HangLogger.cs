/*
 * Appends one-line JSON records about slow actions to ord-hang.log under the local application
 * data folder, or under the user profile when that variable is unset. Every write first rotates
 * the file once it reaches 5 MiB. All failures are swallowed, so logging never throws into the
 * caller.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace JalraRel.ORD.Automation.Services
{
    internal static class HangLogger
    {
        private const long MaxFileSizeBytes = 5 * 1024 * 1024;

        private static string LogDir =>
            Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "JalraRel", "logs");

        private static string LogPath => Path.Combine(LogDir, "ord-hang.log");

        public static void LogHang(string action, long elapsedMs, long gcMemoryBytes, string? notes = null)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                RotateIfNeeded();
                // memoryMb converts bytes to mebibytes at one decimal, so 157286400 bytes is
                // logged as 150.
                var entry = new
                {
                    timestamp = DateTime.UtcNow.ToString("o"),
                    source = "ord-handler",
                    action,
                    elapsedMs,
                    memoryMb = Math.Round(gcMemoryBytes / 1048576.0, 1),
                    notes
                };
                var line = JsonConvert.SerializeObject(entry, Formatting.None) + "\n";
                File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
            catch { }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(LogPath)) return;
                var info = new FileInfo(LogPath);
                if (info.Length < MaxFileSizeBytes) return;
                // Rotation moves ord-hang.log to ord-hang.1.log and the previous .1 to .2. The old
                // .2 is deleted first so the moves don't collide, which leaves at most three
                // files.
                var bakPath = LogPath.Replace(".log", ".2.log");
                var oldPath = LogPath.Replace(".log", ".1.log");
                if (File.Exists(bakPath)) File.Delete(bakPath);
                if (File.Exists(oldPath)) File.Move(oldPath, bakPath);
                File.Move(LogPath, oldPath);
            }
            catch { }
        }
    }
}
