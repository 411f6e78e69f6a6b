/*
 * Gathers results from each automation stage into one AutomationReport and serializes it to JSON
 * with Newtonsoft. JsonReportWriter starts timing when constructed, and callers feed it station
 * warnings, signatures, assembly and corridor results and errors in any order. They then call
 * MarkSuccess or MarkFailed to stop the clock and set the final status before ToJson or
 * WriteToFile. The summary counts are computed from the lists each time they are read rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using JalraRel.C3D.Automation.Assemblies;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Corridors;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Signatures;

namespace JalraRel.C3D.Automation.Reporting;

public class AutomationReport
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("alignmentName")]
    public string AlignmentName { get; set; }

    [JsonProperty("corridorName")]
    public string CorridorName { get; set; }

    [JsonProperty("dryRun")]
    public bool DryRun { get; set; }

    [JsonProperty("stationsScanned")]
    public int StationsScanned { get; set; }

    [JsonProperty("elapsedMs")]
    public long ElapsedMs { get; set; }

    [JsonProperty("uniqueSignatureCount")]
    public int UniqueSignatureCount => SignaturesEncountered?.Count ?? 0;

    /// <summary>
    /// Sums list entries, and the assembly lists hold one name per lookup, so this counts uses
    /// rather than distinct assemblies.
    /// </summary>
    [JsonProperty("totalAssemblies")]
    public int TotalAssemblies => (AssembliesCreated?.Count ?? 0) + (AssembliesReused?.Count ?? 0);

    [JsonProperty("totalRegions")]
    public int TotalRegions => (RegionsCreated?.Count ?? 0) + (RegionsMerged?.Count ?? 0);

    [JsonProperty("assembliesCreated")]
    public List<string> AssembliesCreated { get; set; } = new();

    [JsonProperty("assembliesReused")]
    public List<string> AssembliesReused { get; set; } = new();

    [JsonProperty("regionsCreated")]
    public List<string> RegionsCreated { get; set; } = new();

    [JsonProperty("regionsMerged")]
    public List<string> RegionsMerged { get; set; } = new();

    [JsonProperty("signaturesEncountered")]
    public List<string> SignaturesEncountered { get; set; } = new();

    /// <summary>
    /// Keyed by signature hash, and each value lists the regions that share that cross-section.
    /// </summary>
    [JsonProperty("signatureRegionMap")]
    public Dictionary<string, List<string>> SignatureRegionMap { get; set; } = new();

    /// <summary>
    /// Filled from station warnings that mention a missing intersection; AddStationResults does the
    /// split.
    /// </summary>
    [JsonProperty("missingTargets")]
    public List<string> MissingTargets { get; set; } = new();

    [JsonProperty("warnings")]
    public List<string> Warnings { get; set; } = new();

    [JsonProperty("errors")]
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Writes the final JSON report from all automation stages.
/// </summary>
public class JsonReportWriter
{
    private readonly AutomationReport _report;
    private readonly Stopwatch _stopwatch;

    public JsonReportWriter(AutomationConfig config, bool dryRun)
    {
        // Success starts false, so a report serialized before MarkSuccess reads as failed.
        _report = new AutomationReport
        {
            AlignmentName = config?.AlignmentName,
            CorridorName = config?.ResolvedCorridorName,
            DryRun = dryRun,
            Success = false
        };
        // The clock runs from here until Finish, so until MarkSuccess or MarkFailed is called,
        // ElapsedMs stays 0.
        _stopwatch = Stopwatch.StartNew();
    }

    public void SetStationsScanned(int count)
    {
        _report.StationsScanned = count;
    }

    public void AddStationResults(IEnumerable<StationComponentResult> results)
    {
        var warnings = new List<string>();
        foreach (var r in results)
        {
            warnings.AddRange(r.Warnings);
        }

        // Separate missing-target warnings from general warnings
        foreach (var w in warnings)
        {
            // This is a plain case-sensitive substring test, so a warning goes to MissingTargets
            // only if it contains exactly this phrase.
            if (w.Contains("No intersection found"))
            {
                _report.MissingTargets.Add(w);
            }
            else
            {
                _report.Warnings.Add(w);
            }
        }
    }

    public void AddGlobalWarnings(IEnumerable<string> warnings)
    {
        _report.Warnings.AddRange(warnings);
    }

    public void SetSignatures(HashSet<string> signatures, IList<StationRegion> regions)
    {
        // Replaces the signature list, but region labels are appended, so a second call adds
        // duplicate map entries.
        _report.SignaturesEncountered = new List<string>(signatures);
        foreach (var r in regions)
        {
            var hash = r.SignatureHash;
            // For example, region A1 running from 100 to 250.5 gives "A1 [100.00–250.50]".
            var regionLabel = $"{r.AssemblyName} [{r.StartStation:F2}–{r.EndStation:F2}]";
            if (!_report.SignatureRegionMap.ContainsKey(hash))
                _report.SignatureRegionMap[hash] = new List<string>();
            _report.SignatureRegionMap[hash].Add(regionLabel);
        }
    }

    public void AddAssemblyResults(AssemblyFactory factory)
    {
        // Copies the factory's lists at the time of the call, so later factory work is not
        // included.
        _report.AssembliesCreated.AddRange(factory.AssembliesCreated);
        _report.AssembliesReused.AddRange(factory.AssembliesReused);
    }

    public void AddCorridorResults(CorridorUpdater updater)
    {
        _report.RegionsCreated.AddRange(updater.RegionsCreated);
        _report.RegionsMerged.AddRange(updater.RegionsMerged);
        _report.Warnings.AddRange(updater.Warnings);
    }

    public void AddError(string error)
    {
        _report.Errors.Add(error);
        // Sets failure right away, but a later MarkSuccess still sets Success back to true.
        _report.Success = false;
    }

    public void AddWarning(string warning)
    {
        _report.Warnings.Add(warning);
    }

    public void MarkSuccess()
    {
        _report.Success = true;
        Finish();
    }

    public void MarkFailed(Exception ex = null)
    {
        _report.Success = false;
        if (ex != null)
        {
            // Only the message is kept; the stack trace and inner exceptions are dropped.
            _report.Errors.Add(ex.Message);
        }
        Finish();
    }

    public string ToJson(bool indented = true)
    {
        var settings = new JsonSerializerSettings
        {
            Formatting = indented ? Formatting.Indented : Formatting.None,
            DefaultValueHandling = DefaultValueHandling.Include
        };
        return JsonConvert.SerializeObject(_report, settings);
    }

    public AutomationReport GetReport() => _report;

    /// <summary>
    /// Writes the report to a file at the given path.
    /// </summary>
    public void WriteToFile(string filePath)
    {
        var json = ToJson();
        // Replaces any existing file at the path.
        File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
    }

    private void Finish()
    {
        _stopwatch.Stop();
        _report.ElapsedMs = _stopwatch.ElapsedMilliseconds;
    }
}
