/*
 * Lists, inspects and creates Tekla drawings and returns JSON strings. ListDrawings and GetDrawing
 * walk the drawings from a DrawingHandler, label each with GetDrawingTypeString and report status
 * through IsUpToDate. CreateSinglePartDrawings needs the connected model from CreateModel to
 * resolve part identifiers before inserting drawings. Bad or missing inputs throw, while
 * per-identifier failures during creation are gathered into an error list and the batch goes on.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;

namespace TeklaBridge
{
    internal static class DrawingService
    {
        /// <summary>
        /// Unlike CreateModel, this does no connection check.
        /// </summary>
        private static DrawingHandler CreateDrawingHandler()
        {
            return new DrawingHandler();
        }

        private static Model CreateModel()
        {
            var model = new Model();
            if (!model.GetConnectionStatus())
                throw new InvalidOperationException("Tekla Structures is not running or the model is not open.");

            return model;
        }

        /// <summary>
        /// Known drawing classes get short labels and any other falls back to its class name;
        /// ListDrawings compares these labels with drawingType, so "ga" matches a GADrawing.
        /// </summary>
        private static string GetDrawingTypeString(Tekla.Structures.Drawing.Drawing d)
        {
            return d switch
            {
                GADrawing => "GA",
                SinglePartDrawing => "SinglePart",
                AssemblyDrawing => "Assembly",
                CastUnitDrawing => "CastUnit",
                _ => d.GetType().Name
            };
        }

        /// <summary>
        /// Only DrawingIsUpToDate counts as current; every other status is treated as out of date.
        /// </summary>
        private static bool IsUpToDate(Tekla.Structures.Drawing.Drawing d)
        {
            return d.UpToDateStatus == DrawingUpToDateStatus.DrawingIsUpToDate;
        }

        public static string ListDrawings(JObject parameters)
        {
            var handler = CreateDrawingHandler();
            var drawingType = parameters["drawingType"]?.ToString();
            var nameFilter = parameters["nameFilter"]?.ToString();
            // When outOfDateOnly is absent it is false and no drawing is dropped for its status.
            var outOfDateOnly = parameters["outOfDateOnly"]?.Value<bool>() ?? false;

            var enumerator = handler.GetDrawings();
            var results = new List<object>();

            while (enumerator.MoveNext())
            {
                var d = enumerator.Current;
                // Null entries from the enumerator are skipped.
                if (d == null) continue;

                var type = GetDrawingTypeString(d);
                if (drawingType != null && !string.Equals(type, drawingType, StringComparison.OrdinalIgnoreCase)) continue;
                // The name filter matches when either Name or Title1 contains the text, ignoring
                // case.
                if (nameFilter != null && d.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    d.Title1.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // With outOfDateOnly set, only drawings whose status is not DrawingIsUpToDate are
                // kept.
                if (outOfDateOnly && IsUpToDate(d)) continue;

                results.Add(new
                {
                    name = d.Name,
                    title1 = d.Title1,
                    title2 = d.Title2,
                    title3 = d.Title3,
                    type = type,
                    mark = d.Mark,
                    isUpToDate = IsUpToDate(d),
                    isLocked = d.IsLocked
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                count = results.Count,
                results = results
            });
        }

        public static string GetDrawing(JObject parameters)
        {
            var handler = CreateDrawingHandler();
            var drawingName = parameters["drawingName"]?.ToString() 
                            ?? throw new ArgumentException("'drawingName' is required.");

            var enumerator = handler.GetDrawings();
            Tekla.Structures.Drawing.Drawing? found = null;

            while (enumerator.MoveNext())
            {
                // Names are compared ignoring case and the first match ends the search, so later
                // drawings with the same name are never returned.
                if (enumerator.Current is { } d &&
                    string.Equals(d.Name, drawingName, StringComparison.OrdinalIgnoreCase))
                {
                    found = d;
                    break;
                }
            }

            if (found == null)
                throw new InvalidOperationException($"Drawing '{drawingName}' not found.");

            var sheets = new List<object>();
            // Only View objects on the sheet are reported, and viewCount is the number of them.
            var sheetViews = found.GetSheet().GetAllObjects(typeof(Tekla.Structures.Drawing.View));
            while (sheetViews.MoveNext())
            {
                if (sheetViews.Current is Tekla.Structures.Drawing.View v)
                    sheets.Add(new { name = v.Name, scale = v.Attributes.Scale });
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                name = found.Name,
                title1 = found.Title1,
                title2 = found.Title2,
                title3 = found.Title3,
                type = GetDrawingTypeString(found),
                mark = found.Mark,
                isUpToDate = IsUpToDate(found),
                isLocked = found.IsLocked,
                viewCount = sheets.Count,
                views = sheets
            });
        }

        public static string CreateSinglePartDrawings(JObject parameters)
        {
            var model = CreateModel();
            // A missing identifiers key throws ArgumentException before any drawing is made.
            var identifiers = parameters["identifiers"]?.ToObject<List<string>>() 
                            ?? throw new ArgumentException("'identifiers' is required.");
            // A null rule is passed on as an empty string.
            var drawingRule = parameters["drawingRule"]?.ToString();

            var created = new List<string>();
            var errors = new List<string>();

            // Each identifier is handled on its own; a failure adds an error and the loop moves to
            // the next one.
            foreach (var idStr in identifiers)
            {
                if (!int.TryParse(idStr, out var id))
                {
                    errors.Add($"Invalid identifier '{idStr}'");
                    continue;
                }

                // An identifier with no object behind it also fails this pattern test and is
                // reported as not a Part.
                if (model.SelectModelObject(new Tekla.Structures.Identifier(id)) is not Tekla.Structures.Model.Part part)
                {
                    errors.Add($"Object {id} is not a Part");
                    continue;
                }

                try
                {
                    // The name joins the part name and identifier, e.g. part "BEAM" with id 1234
                    // gives "SD-BEAM-1234".
                    var spd = new SinglePartDrawing(part.Identifier, drawingRule ?? string.Empty)
                    {
                        Name = $"SD-{part.Name}-{id}"
                    };
                    // A false return from Insert is recorded as an error and the name is not added
                    // to created.
                    if (!spd.Insert())
                    {
                        errors.Add($"Object {id}: drawing insert failed");
                        continue;
                    }
                    // The name is recorded only after Insert succeeds.
                    created.Add(spd.Name);
                }
                catch (Exception ex)
                {
                    // Exceptions from building or inserting the drawing are caught per identifier
                    // so the batch continues.
                    errors.Add($"Object {id}: {ex.Message}");
                }
            }

            // success is true only with no errors, so a partly failed batch reports false while
            // drawings still lists what was made; an empty identifier list gives success with
            // count 0.
            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0,
                count = created.Count,
                drawings = created,
                errors = errors
            });
        }
    }
}
