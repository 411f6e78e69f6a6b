/*
 * Runs one export pass against the open drawing and reports it as JSON. It finds the configured
 * alignment and a profile on it, samples section frames along the alignment, scans them, and
 * groups stations by assembly signature. A dry run stops after grouping. Otherwise it builds or
 * reuses one assembly per group through a shared cache, then applies the groups as corridor
 * regions on the found alignment and profile. Every step uses the caller's transaction, and Run
 * neither commits nor aborts it.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using JalraRel.C3D.Automation.Assemblies;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Corridors;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Reporting;
using JalraRel.C3D.Automation.Signatures;

namespace JalraRel.C3D.Automation.Engine;

public class AutomationEngine
{
	private readonly AutomationConfig config;

	public AutomationEngine(AutomationConfig config)
	{
		// A null config is rejected here, so every later read of config can assume it exists.
		this.config = config ?? throw new ArgumentNullException("config");
	}

	/// <summary>
	/// Returns report JSON on success, dry run or failure alike, because exceptions in the pass are
	/// caught and recorded rather than rethrown.
	/// </summary>
	public string Run(Transaction transaction, Database database)
	{
		JsonReportWriter report = new JsonReportWriter(config, config.DryRun);
		try
		{
			var (alignmentId, alignment) = FindAlignment(transaction, database);
			// Both lookups return ObjectId.Null instead of throwing. These checks turn that into
			// an exception, so the catch below records it as a failure.
			if (alignmentId == ObjectId.Null)
			{
				throw new InvalidOperationException("Alignment '" + config.AlignmentName + "' not found in the drawing.");
			}
			var (profileId, _) = FindProfile(transaction, database, alignmentId);
			if (profileId == ObjectId.Null)
			{
				throw new InvalidOperationException("No usable profile found on alignment '" + config.AlignmentName + "'.");
			}
			var frames = new SectionSampler(alignment, config.StationInterval).Sample();
			report.SetStationsScanned(frames.Count);
			SectionScanner scanner = new SectionScanner(transaction, database, config);
			var sections = scanner.ScanAll(frames);
			report.AddStationResults(sections);
			report.AddGlobalWarnings(scanner.GlobalWarnings);
			var (groups, signatures) = new AssemblyGrouper(config.AssemblyPrefix).GroupAssemblies(sections);
			report.SetSignatures(signatures, groups);
			// The dry-run branch returns before any cache, factory or corridor updater is created,
			// which is why no drawing objects change.
			if (config.DryRun)
			{
				report.AddWarning("DRY RUN: no drawing objects were created or modified.");
				report.MarkSuccess();
				return report.ToJson(true);
			}
			AssemblyCache cache = new AssemblyCache();
			// The factory must build every group's assembly before CorridorUpdater gets it, since
			// the updater is given the factory itself.
			AssemblyFactory assemblyBuilder = new AssemblyFactory(transaction, database, cache, config);
			foreach (StationRegion group in groups)
			{
				assemblyBuilder.GetOrCreateAssembly(group);
			}
			report.AddAssemblyResults(assemblyBuilder);
			CorridorUpdater corridorBuilder = new CorridorUpdater(transaction, database, config, assemblyBuilder);
			corridorBuilder.ApplyRegions(groups, alignmentId, profileId);
			report.AddCorridorResults(corridorBuilder);
			report.MarkSuccess();
		}
		catch (Exception ex)
		{
			// The report is marked failed, and the final ToJson still returns whatever results
			// were added before the exception.
			report.MarkFailed(ex);
		}
		return report.ToJson(true);
	}

	/// <summary>
	/// Searches model space only and returns the first alignment whose name matches
	/// case-insensitively. Filtering on the class name first means non-alignment entities are never
	/// opened. Any exception is swallowed and gives ObjectId.Null.
	/// </summary>
	private (ObjectId Id, Alignment Alignment) FindAlignment(Transaction transaction, Database database)
	{
		try
		{
			using BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
			using BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
			foreach (ObjectId item in blockTableRecord)
			{
				if (item.ObjectClass.Name != "AeccDbAlignment")
				{
					continue;
				}
				Alignment alignment = transaction.GetObject(item, OpenMode.ForRead) as Alignment;
				if (alignment != null && string.Equals(alignment.Name, config.AlignmentName, StringComparison.OrdinalIgnoreCase))
				{
					return (Id: item, Alignment: alignment);
				}
			}
		}
		catch (Exception)
		{
		}
		return (Id: ObjectId.Null, Alignment: null);
	}

	/// <summary>
	/// If ProfileName is set and matches a profile case-insensitively, that profile is used.
	/// Otherwise, including when a name is set but not found, the first profile on the alignment is
	/// returned. Any exception gives ObjectId.Null.
	/// </summary>
	private (ObjectId Id, Profile Profile) FindProfile(Transaction transaction, Database database, ObjectId alignmentId)
	{
		try
		{
			Alignment alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
			if (alignment == null)
			{
				return (Id: ObjectId.Null, Profile: null);
			}
			ObjectIdCollection profileIds = alignment.GetProfileIds();
			if (profileIds == null || profileIds.Count == 0)
			{
				return (Id: ObjectId.Null, Profile: null);
			}
			if (!string.IsNullOrWhiteSpace(config.ProfileName))
			{
				foreach (ObjectId item in profileIds)
				{
					Profile profile = transaction.GetObject(item, OpenMode.ForRead) as Profile;
					if (profile != null && string.Equals(profile.Name, config.ProfileName, StringComparison.OrdinalIgnoreCase))
					{
						return (Id: item, Profile: profile);
					}
				}
			}
			ObjectId firstId = profileIds[0];
			// The id is returned even if this cast yields null, and Run checks only the id.
			Profile firstProfile = transaction.GetObject(firstId, OpenMode.ForRead) as Profile;
			return (Id: firstId, Profile: firstProfile);
		}
		catch (Exception)
		{
			return (Id: ObjectId.Null, Profile: null);
		}
	}
}
