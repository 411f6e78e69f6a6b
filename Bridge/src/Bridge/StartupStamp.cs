/*
 * Records a startup time in ticks in a file under the local application data folder, so a value
 * read later can be compared with it. WriteStamp runs during startup, and ReadStamp returns what
 * was last written.
 */
using System;
using System.Globalization;
using System.IO;
using Resources;

namespace Bridge
{
    /// <summary>启动时间戳：启动时写入，监听线程据此判断自身是否仍为当前实例。</summary>
    internal static class StartupStamp
    {
        public static long WriteStamp()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StampPath));
                long ticks = DateTime.UtcNow.Ticks;
                // Written with the invariant culture so that ReadStamp parses it the same way
                // under any locale.
                File.WriteAllText(StampPath, ticks.ToString(CultureInfo.InvariantCulture));
                return ticks;
            }
            catch
            {
                // Current ticks are still returned when the file cannot be written, although
                // ReadStamp will not see them.
                return DateTime.UtcNow.Ticks;
            }
        }

        public static long ReadStamp()
        {
            try
            {
                // A missing, unreadable or non-numeric file gives 0.
                return long.TryParse(File.ReadAllText(StampPath).Trim(), out long ticks) ? ticks : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        private static readonly string StampPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString88(), StringTable.GetString103());
    }
}
