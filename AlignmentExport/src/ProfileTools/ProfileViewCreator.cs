/*
 * Builds a Civil 3D profile view for one alignment named in a PipeRequest and reports the outcome
 * as a JSON string. CreateProfileViewFromRequest resolves the alignment name and looks up the
 * alignment, the first profile view style and the first band set style. It then calls
 * ProfileView.Create at the requested origin and, when a surface name is given, also tries to add
 * an existing-ground profile from that surface. The alignment and surface lookups search the
 * CivilDocument collections first and scan model space only when the civil document can't be used,
 * all inside the caller's transaction. Failures before the view exists return Error JSON, while
 * ground-profile failures only change the message in a successful result.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using AlignmentExport;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ProfileTools
{
	public static class ProfileViewCreator
    {
		public static string CreateProfileViewFromRequest(Transaction transaction, Database database, PipeRequest request)
        {
			string name;
			// A non-blank AlignmentName wins; otherwise the first entry of AlignmentNames is
			// trimmed and used, e.g. AlignmentName null and AlignmentNames [" Main "] gives
			// "Main". A null or empty list, or a null first entry, leaves the name empty, and that
			// is rejected below.
			if (string.IsNullOrWhiteSpace(request.AlignmentName))
			{
				name = request.AlignmentNames?.FirstOrDefault()?.Trim() ?? "";
			}
			else
			{
				name = request.AlignmentName.Trim();
			}
			string alignmentName = name;
			// Missing origin coordinates default to 0, so an origin left out of the request places
			// the view on that world axis.
			double originX = request.OriginX.GetValueOrDefault();
			double originY = request.OriginY.GetValueOrDefault();
			// Default view name is derived from the alignment, e.g. "PV - Main". It is built
			// before the empty-name check, but in that case the request is rejected and the name
			// is never used.
			string viewName = (string.IsNullOrWhiteSpace(request.ProfileViewName) ? ("PV - " + alignmentName) : request.ProfileViewName.Trim());
			string surfaceName = request.SurfaceName;
			if (string.IsNullOrEmpty(alignmentName))
			{
				return Error("alignmentName is required.");
			}
			// Matching is by name, ignoring case, and the first match wins.
			ObjectId alignmentId = FindAlignmentId(transaction, database, alignmentName);
			if (!alignmentId.IsValid)
			{
				return Error("Alignment '" + alignmentName + "' not found.");
			}
			// The first style in each collection is used, not one chosen by name; both are looked
			// up before either is checked.
			ObjectId viewStyleId = GetFirstProfileViewStyleId(transaction, database);
			ObjectId bandSetStyleId = GetFirstBandSetStyleId(transaction, database);
			if (!viewStyleId.IsValid)
			{
				return Error("No ProfileViewStyle found in document. Create one in Civil 3D Settings.");
			}
			if (!bandSetStyleId.IsValid)
			{
				return Error("No ProfileViewBandSetStyle found in document.");
			}
			ObjectId profileViewId;
			// Exceptions from Create are turned into error JSON, so the caller gets a message
			// instead of an exception.
			try
			{
				profileViewId = ProfileView.Create(alignmentId, new Point3d(originX, originY, 0.0), viewName, bandSetStyleId, viewStyleId);
			}
			catch (System.Exception ex)
			{
				return Error("ProfileView.Create failed: " + ex.Message);
			}
			if (!profileViewId.IsValid)
			{
				return Error("ProfileView.Create returned an invalid ObjectId.");
			}
			string handle = "";
			// The handle only goes into the result; if reading it fails, the result still reports
			// success with an empty handle.
			try
			{
				handle = transaction.GetObject(profileViewId, OpenMode.ForRead).Handle.ToString();
			}
			catch
			{
			}
			string groundMessage = "";
			// This step runs only for a non-blank surface name. Its outcome is written only to
			// groundMessage and never turns the result into an error.
			if (!string.IsNullOrWhiteSpace(surfaceName))
			{
				try
				{
					ObjectId surfaceId = FindSurfaceId(transaction, database, surfaceName);
					if (!surfaceId.IsValid)
					{
						groundMessage = "Surface '" + surfaceName + "' not found; profile view created without EG.";
					}
					else
					{
						// CreateFromSurface needs a layer (layer 0 or the first layer), the first
						// profile style and a label set style found by ProfileLayoutBuilder.
						ObjectId layerId = GetDefaultLayerId(transaction, database);
						ObjectId profileStyleId = GetFirstProfileStyleId(transaction, database);
						ObjectId labelSetStyleId = ProfileLayoutBuilder.FindLabelSetStyleId(transaction, database);
						// The profile name comes from the alignment, e.g. "EG - Main". Existing
						// profiles on the alignment are compared with it ignoring case, so a
						// repeated request does not add a second one.
						string groundProfileName = "EG - " + alignmentName;
						Alignment alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
						bool exists = false;
						if (alignment != null)
						{
							foreach (ObjectId profileId in alignment.GetProfileIds())
							{
								// A profile that can't be read is skipped instead of ending the
								// duplicate check.
								try
								{
									Profile profile = transaction.GetObject(profileId, OpenMode.ForRead) as Profile;
									if (profile != null && string.Equals(profile.Name, groundProfileName, StringComparison.OrdinalIgnoreCase))
									{
										exists = true;
										break;
									}
								}
								catch
								{
								}
							}
						}
						// Creation needs no existing profile and all three ids valid. If a profile
						// already exists, that message wins even when styles are missing.
						if (!exists && layerId.IsValid && profileStyleId.IsValid && labelSetStyleId.IsValid)
						{
							Profile.CreateFromSurface(groundProfileName, alignmentId, surfaceId, layerId, profileStyleId, labelSetStyleId);
							groundMessage = "EG profile '" + groundProfileName + "' created from surface '" + surfaceName + "'.";
						}
						else if (exists)
						{
							groundMessage = "EG profile '" + groundProfileName + "' already exists.";
						}
						else
						{
							groundMessage = "Could not resolve styles for EG profile creation.";
						}
					}
				}
				catch (System.Exception ex2)
				{
					groundMessage = "EG profile creation error: " + ex2.Message;
				}
			}
			// Success result carries the handle, view name, alignment name, origin and ground
			// message in this order.
			return JsonConvert.SerializeObject(new ProfileViewResult<bool, string, string, string, double, double, string>(true, handle, viewName, alignmentName, originX, originY, groundMessage));
		}

		/// <summary>
		/// Returns the first alignment whose name matches, ignoring case. Model space is scanned
		/// only if the civil document is null or getting it or its id list throws. When the civil
		/// document works but has no match, ObjectId.Null is returned without a scan.
		/// </summary>
		private static ObjectId FindAlignmentId(Transaction transaction, Database database, string name)
		{
			try
			{
				CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
				if (civilDocument != null)
				{
					foreach (ObjectId item in civilDocument.GetAlignmentIds())
					{
						try
						{
							Alignment alignment = transaction.GetObject(item, OpenMode.ForRead) as Alignment;
							if (alignment != null && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
							{
								return item;
							}
						}
						catch
						{
						}
					}
					return ObjectId.Null;
				}
			}
			catch
			{
			}
			using (BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
			{
				using (BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(((SymbolTable)blockTable)[BlockTableRecord.ModelSpace], OpenMode.ForRead))
				{
					foreach (ObjectId entityId in blockTableRecord)
					{
						// Only entities whose class name is exactly AeccDbAlignment are opened.
						if (!(entityId.ObjectClass.Name != "AeccDbAlignment"))
						{
							try
							{
								Alignment alignment = transaction.GetObject(entityId, OpenMode.ForRead) as Alignment;
								if (alignment != null && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
								{
									return entityId;
								}
							}
							catch
							{
							}
						}
					}
					return ObjectId.Null;
				}
			}
		}

		/// <summary>
		/// Uses the same two-stage search as FindAlignmentId. The model space fallback opens any
		/// entity whose class name contains "Surface" and keeps those that cast to a Civil surface.
		/// </summary>
		private static ObjectId FindSurfaceId(Transaction transaction, Database database, string name)
		{
			try
			{
				CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
				if (civilDocument != null)
				{
					foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
					{
						try
						{
							Autodesk.Civil.DatabaseServices.Surface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
							if (surface != null && string.Equals(surface.Name, name, StringComparison.OrdinalIgnoreCase))
							{
								return surfaceId;
							}
						}
						catch
						{
						}
					}
					return ObjectId.Null;
				}
			}
			catch
			{
			}
			using (BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
			{
				using (BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(((SymbolTable)blockTable)[BlockTableRecord.ModelSpace], OpenMode.ForRead))
				{
					foreach (ObjectId item in blockTableRecord)
					{
						if (!item.ObjectClass.Name.Contains("Surface"))
						{
							continue;
						}
						try
						{
							Autodesk.Civil.DatabaseServices.Surface surface2 = transaction.GetObject(item, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
							if (surface2 != null && string.Equals(surface2.Name, name, StringComparison.OrdinalIgnoreCase))
							{
								return item;
							}
						}
						catch
						{
						}
					}
					return ObjectId.Null;
				}
			}
		}

		/// <summary>
		/// Prefers layer "0", otherwise the first layer record enumerated. Returns ObjectId.Null if
		/// the table can't be read or is empty.
		/// </summary>
		private static ObjectId GetDefaultLayerId(Transaction transaction, Database database)
		{
			try
			{
				LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
				if (((SymbolTable)layerTable).Has("0"))
				{
					return ((SymbolTable)layerTable)["0"];
				}
				foreach (ObjectId item in (SymbolTable)layerTable)
				{
					return item;
				}
			}
			catch
			{
			}
			return ObjectId.Null;
		}

		/// <summary>
		/// Returns the first entry of the document's profile styles, or ObjectId.Null when the
		/// document, its styles or the collection is missing or empty, or access throws.
		/// </summary>
		private static ObjectId GetFirstProfileStyleId(Transaction transaction, Database database)
		{
			try
			{
				CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
				if (((civilDocument != null) ? civilDocument.Styles?.ProfileStyles : null) != null)
				{
					foreach (ObjectId profileStyle in civilDocument.Styles.ProfileStyles)
					{
						return profileStyle;
					}
				}
			}
			catch
			{
			}
			return ObjectId.Null;
		}

		/// <summary>
		/// Same first-entry rule as GetFirstProfileStyleId, applied to profile view styles.
		/// </summary>
		private static ObjectId GetFirstProfileViewStyleId(Transaction transaction, Database database)
		{
			try
			{
				CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
				if (((civilDocument != null) ? civilDocument.Styles?.ProfileViewStyles : null) != null)
				{
					foreach (ObjectId profileViewStyle in civilDocument.Styles.ProfileViewStyles)
					{
						return profileViewStyle;
					}
				}
			}
			catch
			{
			}
			return ObjectId.Null;
		}

		/// <summary>
		/// Same first-entry rule, applied to profile view band set styles.
		/// </summary>
		private static ObjectId GetFirstBandSetStyleId(Transaction transaction, Database database)
		{
			try
			{
				CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
				if (((civilDocument != null) ? civilDocument.Styles?.ProfileViewBandSetStyles : null) != null)
				{
					foreach (ObjectId profileViewBandSetStyle in civilDocument.Styles.ProfileViewBandSetStyles)
					{
						return profileViewBandSetStyle;
					}
				}
			}
			catch
			{
			}
			return ObjectId.Null;
		}

		/// <summary>
		/// Wraps the message as a failed result with a one-element message array.
		/// </summary>
		private static string Error(string message)
		{
			return JsonConvert.SerializeObject(new ErrorResult<bool, string[]>(false, new string[1] { message }));
		}
	}
}
