using System;
using System.IO;
using JalraRel.Tekla.UnifiedMcp;

namespace HostStart
{
    /// <summary>HostStart tekla: opens an empty model in the stand-in Tekla, then calls Run() as a Tekla-side caller would.</summary>
    internal static class TeklaStart
    {
        public static int Run(string[] args)
        {
            string modelPath = Path.Combine(Path.GetTempPath(), "JalraRel_TeklaModel");
            Directory.CreateDirectory(modelPath);
            Tekla.Structures.StandInHost.OpenModel("StandIn", modelPath);

            TeklaUnifiedMcpPlugin.Run();
            Console.WriteLine($"Tekla stand-in running, model at {modelPath}; pipe {TeklaUnifiedMcpPlugin.MainPipeName}. Ctrl+C stops.");
            Program.WaitForStop();
            TeklaUnifiedMcpPlugin.Stop();
            return 0;
        }
    }
}
