using System.Threading;

namespace Support
{
    /// <summary>
    /// Counter that tells a listening pipe loop whether it is still the current one.
    /// </summary>
    internal static class PipeGeneration
    {
        /// <summary>
        /// Only goes up; each start moves it on by one.
        /// </summary>
        private static long _generation;

        public static long GetGeneration()
        {
            return Interlocked.Read(ref _generation);
        }

        public static void Advance()
        {
            Interlocked.Increment(ref _generation);
        }
    }
}
