/*
 * Reads unit information from the active geometric model's DGN model info and tolerates a missing
 * connection, model or SDK member. GetMasterUnitLabel probes unit properties by reflection and
 * falls back to mapping UorPerMaster to a label. GetUorPerMaster returns the raw ratio, and
 * DebugModelInfo dumps every public property of the model info for inspection. Each method catches
 * its own exceptions and reports failure through its return value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;
using Bentley.DgnPlatformNET;

namespace JalraRel.ORD.Automation.Services
{
    internal static class ModelUnits
    {
        public static string? GetMasterUnitLabel()
        {
            try
            {
                var editCon = ConsensusConnectionEdit.GetActive();
                if (editCon is null)
                {
                    return null;
                }
                var model = editCon.GetActiveGeometricModel()?.DgnModel;
                var info = model?.GetModelInfo();
                if (info is null)
                {
                    return null;
                }

                var type = info.GetType();
                // Unit objects are probed in this order, and within each one the label properties
                // below are tried in their order. The first non-blank string wins, so a MasterUnit
                // with a usable Label is returned before StorageUnit is examined.
                var members = new[] { "MasterUnit", "StorageUnit", "LinearUnit" };
                foreach (var memberName in members)
                {
                    var pi = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public);
                    if (pi is null)
                    {
                        continue;
                    }

                    var value = pi.GetValue(info);
                    if (value is null)
                    {
                        continue;
                    }

                    var unitType = value.GetType();
                    foreach (var label in new[] { "Label", "UnitName", "Name", "Abbreviation" })
                    {
                        var lp = unitType.GetProperty(label);
                        if (lp is null)
                        {
                            continue;
                        }
                        var labelVal = lp.GetValue(value)?.ToString();
                        if (!string.IsNullOrWhiteSpace(labelVal))
                        {
                            return labelVal;
                        }
                    }
                }

                // Reached when no unit property yields a label. 1.0 and 1000.0 are compared
                // exactly, while the two foot cases use tolerances, so a ratio of 3.285 (off by
                // about 0.004) maps to ft. A ratio matching none of these returns the master_unit
                // form with the ratio embedded.
                var ratio = info.UorPerMaster;
                if (ratio == 1.0)
                {
                    return "m";
                }
                if (ratio == 1000.0)
                {
                    return "mm";
                }
                if (Math.Abs(ratio - 3.28084) < 0.01)
                {
                    return "ft";
                }
                if (Math.Abs(ratio - 0.3048) < 0.001)
                {
                    return "ft";
                }
                return $"master_unit(uor={ratio})";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Yields 0 when there is no active connection, model or model info, or when anything
        /// throws. Callers must therefore treat 0 as unavailable before dividing by it.
        /// </summary>
        public static double GetUorPerMaster()
        {
            try
            {
                var con = ConsensusConnectionEdit.GetActive();
                return con?.GetActiveGeometricModel()?.DgnModel?.GetModelInfo()?.UorPerMaster ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        public static object DebugModelInfo()
        {
            try
            {
                var editCon = ConsensusConnectionEdit.GetActive();
                var model = editCon?.GetActiveGeometricModel()?.DgnModel;
                var info = model?.GetModelInfo();
                if (info is null)
                {
                    return new { error = "no model info" };
                }

                var type = info.GetType();
                var props = new List<object>();
                // Each public instance property becomes one entry; a getter that throws is
                // recorded as an ERROR value without stopping the dump.
                foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    try
                    {
                        var val = p.GetValue(info);
                        string? valStr = null;
                        List<object>? subProps = null;

                        // Values that are neither primitive nor strings, including enums, decimals
                        // and DateTime values, are expanded one level into their own public
                        // properties as strings, leaving value null. Subproperties whose getters
                        // throw are silently left out.
                        if (val is not null && !p.PropertyType.IsPrimitive && p.PropertyType != typeof(string))
                        {
                            subProps = new List<object>();
                            foreach (var sp in val.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                            {
                                try
                                {
                                    subProps.Add(new { name = sp.Name, value = sp.GetValue(val)?.ToString() });
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            valStr = val?.ToString();
                        }

                        props.Add(new
                        {
                            name = p.Name,
                            type = p.PropertyType.Name,
                            value = valStr,
                            subProperties = subProps
                        });
                    }
                    catch (Exception ex)
                    {
                        props.Add(new { name = p.Name, type = p.PropertyType.Name, value = "ERROR: " + ex.Message, subProperties = (List<object>?)null });
                    }
                }

                return new { ok = true, typeName = type.FullName, properties = props };
            }
            catch (Exception ex)
            {
                return new { error = ex.Message };
            }
        }
    }
}
