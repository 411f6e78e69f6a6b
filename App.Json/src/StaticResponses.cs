/*
 * Returns a fixed status text taken from the shared string table.
 */
using App.Resources;

namespace App.Json
{
    static class StaticResponses
{
        public static string GetStatusText()
        {
            return StringTable.GetEntry328();
        }
    }
}
