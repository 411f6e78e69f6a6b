/*
 * Maps signature hashes and assembly names, both compared case-insensitively, to assembly
 * ObjectIds so that repeated cross-sections resolve to one object. The factory checks it before
 * touching the drawing and registers every assembly it finds or creates.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Assemblies;

/// <summary>
/// Caches Assembly ObjectIds by signature hash so identical cross-sections
/// reuse the same Assembly object across all stations.
/// </summary>
public class AssemblyCache
{
    private readonly Dictionary<string, ObjectId> _byHash = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ObjectId> _byName = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts hashes only, so two hashes registered under one name give a Count of 2 but a single
    /// name entry.
    /// </summary>
    public int Count => _byHash.Count;

    public void Register(string signatureHash, string assemblyName, ObjectId id)
    {
        // Registering an existing key again overwrites its id instead of throwing.
        _byHash[signatureHash] = id;
        _byName[assemblyName] = id;
    }

    public bool TryGetByHash(string signatureHash, out ObjectId id) => _byHash.TryGetValue(signatureHash, out id);
    public bool TryGetByName(string assemblyName, out ObjectId id) => _byName.TryGetValue(assemblyName, out id);

    public bool ContainsHash(string signatureHash) => _byHash.ContainsKey(signatureHash);

    public IEnumerable<string> Hashes => _byHash.Keys;
    public IEnumerable<string> Names => _byName.Keys;

    public void Clear()
    {
        _byHash.Clear();
        _byName.Clear();
    }
}
