/*
 * Gathers a timing and size snapshot of the geometric models reachable from the active consensus
 * connection and returns it as one anonymous object. Model scopes are listed once. That list is
 * then reused to count alignments in active scopes, build one row per model with a path
 * classification, and total the active and reference models. Each stage catches its own
 * exceptions, so a failure leaves that stage at its defaults while the later stages still run. The
 * result always reports success as true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Bentley.CifNET.SDK.Edit;

namespace JalraRel.ORD.Automation.Services
{
    internal static class DiagnosticsService
    {
        private static string ClassifyPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "unknown";

            if (path.StartsWith("pw://", StringComparison.OrdinalIgnoreCase) ||
                path.IndexOf("\\pw\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "pw";
            }

            if (path.StartsWith("\\\\"))
                return "unc";

            return "local";
        }

        public static object RunDiagnostics()
        {
            var timestampUtc = DateTime.UtcNow.ToString("o");

            // -1 marks a timing that was never measured because the block threw.
            long geoModelMs = -1;
            int geoModelCount = 0;
            string geoModelError = null;
            IReadOnlyList<JalraRel.ORD.Automation.Services.GeometricModelScope> scopes = null;
            try
            {
                var sw = Stopwatch.StartNew();
                var cce = ConsensusConnectionEdit.GetActive();
                // With no active connection the list is empty rather than null, so later stages
                // report zeros. scopes stays null only when this block throws.
                scopes = cce == null
                    ? (IReadOnlyList<JalraRel.ORD.Automation.Services.GeometricModelScope>)new List<JalraRel.ORD.Automation.Services.GeometricModelScope>()
                    : GeometricModelCatalog.GetAllScopes(cce);
                sw.Stop();
                geoModelCount = scopes.Count;
                geoModelMs = sw.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                geoModelError = ex.Message;
            }

            long alignmentsMs = -1;
            var alignCount = 0;
            string alignmentsError = null;
            try
            {
                // Only active scopes are counted, and a null scopes list counts none.
                var active = scopes?.Where(s => s.IsActive).ToList() ?? new List<JalraRel.ORD.Automation.Services.GeometricModelScope>();
                var sw = Stopwatch.StartNew();
                foreach (var s in active)
                {
                    // If enumeration throws partway, alignCount keeps its partial value while
                    // alignmentsMs stays -1.
                    foreach (var a in s.Model.Alignments)
                        alignCount++;
                }
                sw.Stop();
                alignmentsMs = sw.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                alignmentsError = ex.Message;
            }

            var catalog = new List<object>();
            try
            {
                if (scopes != null)
                {
                    foreach (var s in scopes)
                    {
                        catalog.Add(new
                        {
                            fileBaseName = s.FileBaseName,
                            fileName = s.FileName,
                            classification = ClassifyPath(s.FileName),
                            isActive = s.IsActive,
                            isReference = s.IsReference
                        });
                    }
                }
            }
            catch { }

            var catalogTotal = 0;
            var catalogActive = 0;
            var catalogReference = 0;
            try
            {
                if (scopes != null)
                {
                    catalogTotal = scopes.Count;
                    catalogActive = scopes.Count(s => s.IsActive);
                    catalogReference = scopes.Count(s => s.IsReference);
                }
            }
            catch { }

            double memoryMb = -1;
            try
            {
                // Reads managed heap bytes without forcing a collection and converts to MiB, e.g.
                // 52428800 bytes gives 50.0.
                memoryMb = Math.Round(GC.GetTotalMemory(false) / 1048576.0, 1);
            }
            catch { }

            // success is always true, and failures show only in the per-section error fields, -1
            // timings and zero counts.
            return new
            {
                success = true,
                timestampUtc,
                geometricModels = new
                {
                    count = geoModelCount,
                    readMs = geoModelMs,
                    error = geoModelError
                },
                alignments = new
                {
                    count = alignCount,
                    readMs = alignmentsMs,
                    scope = "active model only",
                    error = alignmentsError
                },
                modelCatalog = new { total = catalogTotal, active = catalogActive, reference = catalogReference },
                models = catalog,
                dotNetMemoryMb = memoryMb
            };
        }
    }
}
