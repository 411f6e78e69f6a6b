/*
 * Maps the running AutoCAD version to a release-year label and tells whether that label differs
 * from the single supported year.
 */
using System;
using System.IO.Compression;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Settings;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands;

internal static class AutomationVersionInfo
{
	public const string SupportedYear = "2024";

	/// <summary>
	/// Only the three exact major.minor pairs shown map to a year. Any other version, or a failed
	/// read, yields a label starting with "unknown", which IsMismatch never flags.
	/// </summary>
	public static string DetectLiveYear()
	{
		try
		{
			Version version = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
			if (version.Major == 24 && version.Minor == 3)
			{
				return "2024";
			}
			if (version.Major == 25 && version.Minor == 0)
			{
				return "2025";
			}
			if (version.Major == 25 && version.Minor == 1)
			{
				return "2026";
			}
			return $"unknown ({version})";
		}
		catch (Exception ex)
		{
			return "unknown (read failed: " + ex.Message + ")";
		}
	}

	public static bool IsMismatch(string year)
	{
		// Unknown labels, including read failures, are never flagged, so only a recognised year
		// other than SupportedYear counts.
		return !year.StartsWith("unknown") && year != SupportedYear;
	}
}
