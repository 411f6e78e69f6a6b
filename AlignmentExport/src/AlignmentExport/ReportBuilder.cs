/*
 * Collects the outcome of one corridor build into a BuildReport and serializes it with
 * Newtonsoft.Json. ReportBuilder creates the report and starts a stopwatch in its constructor.
 * Callers then feed it station counts, section messages, signatures, and the name lists held by
 * AssemblyBuilder and CorridorBuilder. MarkSucceeded or MarkFailed stops the stopwatch and stores
 * the elapsed time. ToJson or SaveToFile should come after one of those calls, or ElapsedMs is
 * still 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlignmentExport
{
    /// <summary>
    /// Final summary JSON produced by the corridor command.
    /// </summary>
    public class BuildReport
    {
        /// <summary>
        /// Starts false and only MarkSucceeded sets it true; AddError and MarkFailed set it back to
        /// false.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        // ── Configuration echo ──
        [JsonProperty("alignmentName")]
        public string AlignmentName { get; set; }

        [JsonProperty("corridorName")]
        public string CorridorName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        // ── Scan metrics ──
        [JsonProperty("stationsScanned")]
        public int StationsScanned { get; set; }

        [JsonProperty("elapsedMs")]
        public long ElapsedMs { get; set; }

        // ── Assembly tracking ──
        [JsonProperty("assembliesCreated")]
        public List<string> AssembliesCreated { get; set; } = new();

        [JsonProperty("assembliesReused")]
        public List<string> AssembliesReused { get; set; } = new();

        // ── Region tracking ──
        [JsonProperty("regionsCreated")]
        public List<string> RegionsCreated { get; set; } = new();

        [JsonProperty("regionsMerged")]
        public List<string> RegionsMerged { get; set; } = new();

        // ── Signature diversity ──
        [JsonProperty("signaturesEncountered")]
        public List<string> SignaturesEncountered { get; set; } = new();

        /// <summary>
        /// Keys are group signatures, compared case-sensitively; each value lists every group that
        /// shares that signature.
        /// </summary>
        [JsonProperty("signatureRegionMap")]
        public Dictionary<string, List<string>> SignatureRegionMap { get; set; }
            = new Dictionary<string, List<string>>();

        // ── Problems ──
        [JsonProperty("missingTargets")]
        public List<string> MissingTargets { get; set; } = new();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new();

        [JsonProperty("errors")]
        public List<string> Errors { get; set; } = new();

        // ── Computed ──
        [JsonProperty("uniqueSignatureCount")]
        public int UniqueSignatureCount => SignaturesEncountered?.Count ?? 0;

        /// <summary>
        /// These get-only totals are still written to the JSON because they carry JsonProperty.
        /// ReusedNames gets one entry per cache hit, so one assembly created once and reused twice
        /// counts as 3.
        /// </summary>
        [JsonProperty("totalAssemblies")]
        public int TotalAssemblies => (AssembliesCreated?.Count ?? 0)
                                     + (AssembliesReused?.Count ?? 0);

        [JsonProperty("totalRegions")]
        public int TotalRegions => (RegionsCreated?.Count ?? 0)
                                  + (RegionsMerged?.Count ?? 0);
    }

    /// <summary>
    /// Builder for the build report JSON.
    /// </summary>
    public class ReportBuilder
    {
        private readonly BuildReport _result;
        private readonly System.Diagnostics.Stopwatch _sw;

        public ReportBuilder(CorridorConfig cfg, bool dryRun)
        {
            // A null cfg is tolerated; AlignmentName and CorridorName are then serialized as null.
            _result = new BuildReport
            {
                AlignmentName = cfg?.AlignmentName,
                CorridorName = cfg?.EffectiveCorridorName,
                DryRun = dryRun,
                Success = false
            };
            // Elapsed time runs from construction until MarkSucceeded or MarkFailed.
            _sw = System.Diagnostics.Stopwatch.StartNew();
        }

        public void SetStationsScanned(int count)
        {
            _result.StationsScanned = count;
        }

        public void AddMessages(IEnumerable<SectionResult> reports)
        {
            foreach (var report in reports)
            {
                foreach (string warn in report.Messages)
                {
                    // Matching is an ordinal, case-sensitive substring test. Only messages
                    // containing that exact phrase go to MissingTargets; every other message
                    // becomes a warning.
                    if (warn.Contains("No intersection found"))
                        _result.MissingTargets.Add(warn);
                    else
                        _result.Warnings.Add(warn);
                }
            }
        }

        public void AddMessages(IEnumerable<string> warnings)
        {
            _result.Warnings.AddRange(warnings);
        }

        public void SetSignatures(HashSet<string> allSignatures,
                                  IList<ExportGroup> allGroups)
        {
            // Replaces the signature list instead of appending to it, while SignatureRegionMap
            // keeps growing across calls. A null set throws from ToList.
            _result.SignaturesEncountered = allSignatures.ToList();

            foreach (var group in allGroups)
            {
                string sig = group.Signature;
                // For example, BuildName "A1" with stations 100 and 250.5 gives "A1
                // [100.00–250.50]"; the F2 format follows the current culture.
                string loc = $"{group.BuildName} [{group.StartStation:F2}–{group.EndStation:F2}]";

                if (!_result.SignatureRegionMap.ContainsKey(sig))
                    _result.SignatureRegionMap[sig] = new List<string>();

                _result.SignatureRegionMap[sig].Add(loc);
            }
        }

        public void AddAssemblyResults(AssemblyBuilder mgr)
        {
            _result.AssembliesCreated.AddRange(mgr.CreatedNames);
            _result.AssembliesReused.AddRange(mgr.ReusedNames);
        }

        public void AddRegionResults(CorridorBuilder builder)
        {
            _result.RegionsCreated.AddRange(builder.CreatedRegions);
            _result.RegionsMerged.AddRange(builder.MergedRegions);
            // The corridor builder's Errors are recorded as warnings, so they do not change
            // Success.
            _result.Warnings.AddRange(builder.Errors);
        }

        public void AddError(string message)
        {
            _result.Errors.Add(message);
            // A later MarkSucceeded would still set Success back to true.
            _result.Success = false;
        }

        public void AddWarning(string message)
        {
            _result.Warnings.Add(message);
        }

        public void MarkSucceeded()
        {
            _result.Success = true;
            FinalizeTiming();
        }

        public void MarkFailed(Exception ex = null)
        {
            _result.Success = false;
            if (ex != null)
                _result.Errors.Add(ex.Message);
            // With no exception, only Success and the timing change.
            FinalizeTiming();
        }

        public string ToJson(bool indent = true)
        {
            return JsonConvert.SerializeObject(_result,
                indent ? Formatting.Indented : Formatting.None);
        }

        public BuildReport GetReport() => _result;

        public void SaveToFile(string filePath)
        {
            string json = ToJson();
            // Overwrites any existing file; Encoding.UTF8 makes File.WriteAllText write a
            // byte-order mark first.
            File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
        }

        private void FinalizeTiming()
        {
            // A second call keeps the first elapsed value, because a stopped Stopwatch does not
            // advance.
            _sw.Stop();
            _result.ElapsedMs = _sw.ElapsedMilliseconds;
        }
    }
}
