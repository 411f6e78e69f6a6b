/*
 * Turns a layer-to-component configuration into a list of DefaultSettings entries and picks the
 * entry for a given drawing layer. ParseComponents reads a JSON object whose property names are
 * layer patterns. Each value is either a bare element string, with subassembly and target mode
 * inferred from keywords, or an object of explicit fields. When the input is null or yields
 * nothing, it returns fresh copies of the built-in table. FindMatchingComponent then tries entries
 * by ascending Priority and returns the first whose Label matches the layer under
 * MatchesLayerPattern's case-insensitive '*' rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlignmentExport
{
    internal static class ComponentCatalog
    {
        /// <summary>
        /// Built-in table used when no configuration applies; each Label is a layer pattern and
        /// Priority sets match order, lower first. None of these labels contains '*', so each
        /// matches only a layer name equal to it ignoring case: "c-road-cl" matches C-ROAD-CL but
        /// "C-ROAD-CL-N" does not.
        /// </summary>
        private static readonly DefaultSettings[] DefaultComponents = new DefaultSettings[]
        {
            new DefaultSettings
            {
                Label = "C-ROAD-CL",
                Suffix = "Centerline",
                Enabled = true,
                Priority = 0
            },
            new DefaultSettings
            {
                Label = "C-ROAD-EP",
                Suffix = "Lane",
                Notes = "BasicLane",
                Side = "both",
                Mode = "width",
                Priority = 10
            },
            new DefaultSettings
            {
                Label = "C-ROAD-CURB",
                Suffix = "Curb",
                Notes = "BasicCurbAndGutter",
                Side = "both",
                Mode = "surface",
                Priority = 20
            },
            new DefaultSettings
            {
                Label = "C-ROAD-SW",
                Suffix = "Sidewalk",
                Notes = "BasicSidewalk",
                Side = "both",
                Mode = "surface",
                Priority = 30
            },
            new DefaultSettings
            {
                Label = "C-ROAD-XWLK",
                Suffix = "Sidewalk",
                Notes = "BasicSidewalk",
                Side = "both",
                Mode = "surface",
                Priority = 30
            },
            new DefaultSettings
            {
                Label = "C-ROAD-MED",
                Suffix = "Median",
                Notes = "BasicLane",
                Side = "both",
                Priority = 5
            },
            new DefaultSettings
            {
                Label = "C-PAVE",
                Suffix = "Pavement",
                Notes = "BasicLane",
                Side = "both",
                Mode = "width",
                Priority = 10
            },
            new DefaultSettings
            {
                Label = "C-CURB",
                Suffix = "Curb",
                Notes = "BasicCurbAndGutter",
                Side = "both",
                Mode = "surface",
                Priority = 20
            },
            new DefaultSettings
            {
                Label = "C-SW",
                Suffix = "Sidewalk",
                Notes = "BasicSidewalk",
                Side = "both",
                Mode = "surface",
                Priority = 30
            },
            new DefaultSettings
            {
                Label = "C-ROAD-SWLK",
                Suffix = "Sidewalk",
                Notes = "BasicSidewalk",
                Side = "both",
                Mode = "surface",
                Priority = 30
            },
            new DefaultSettings
            {
                Label = "C-ROAD-BIKE",
                Suffix = "CycleTrack",
                Notes = "CycleTrack",
                Side = "both",
                Mode = "width",
                Priority = 25
            },
            new DefaultSettings
            {
                Label = "C-ROAD-MUP",
                Suffix = "MultiUsePath",
                Notes = "BasicSidewalk",
                Side = "both",
                Mode = "width",
                Priority = 32
            },
            new DefaultSettings
            {
                Label = "C-ROAD-BUFF",
                Suffix = "Buffer",
                Enabled = true,
                Priority = 33
            },
            new DefaultSettings
            {
                Label = "C-ROAD-RTWL",
                Suffix = "RetainingWall",
                Notes = "LinkSlopesBetweenPoints",
                Side = "both",
                Mode = "surface",
                Priority = 50
            },
            new DefaultSettings
            {
                Label = "C-ALGN-DRWY",
                Suffix = "Driveway",
                Enabled = true,
                Priority = 35
            },
            new DefaultSettings
            {
                Label = "C-DITCH",
                Suffix = "Ditch",
                Notes = "BasicSideDitch",
                Side = "both",
                Mode = "surface",
                Priority = 40
            }
        };

        /// <summary>
        /// Exposes the shared default instances directly, whereas ParseComponents hands out clones.
        /// </summary>
        public static IReadOnlyList<DefaultSettings> Components => DefaultComponents;

        /// <summary>
        /// Property names become Labels in the JSON's property order. Values that are neither a
        /// string nor an object (numbers, arrays, JSON null) are skipped.
        /// </summary>
        public static List<DefaultSettings> ParseComponents(JObject json)
        {
            if (json == null)
                return (from component in DefaultComponents
                        select Clone(component)).ToList();
            List<DefaultSettings> list = new List<DefaultSettings>();
            foreach (JProperty property in json.Properties())
            {
                JToken value = property.Value;
                if (value == null)
                {
                    continue;
                }
                // In the shorthand form the string is the element name and the rest is inferred:
                // "Curb" gives Notes BasicCurbAndGutter and Mode surface, while "MUP" gives
                // BasicSidewalk but Mode none. Priority and Enabled are not assigned here.
                if (value.Type == JTokenType.String)
                {
                    list.Add(new DefaultSettings
                    {
                        Label = property.Name,
                        Suffix = value.ToString(),
                        Notes = InferSubassembly(value.ToString()),
                        Side = "both",
                        Mode = InferTargetType(value.ToString())
                    });
                    continue;
                }
                if (!(value is JObject jObject))
                {
                    continue;
                }
                DefaultSettings entry = new DefaultSettings();
                entry.Label = property.Name;
                JToken elementToken = jObject["element"];
                // Lower-case "element" wins over "Element", and "subassemblyCode" over
                // "subassembly". Absent fields fall back to "Unknown", "", "both" and "none".
                entry.Suffix = elementToken != null ? elementToken.ToString() : (jObject["Element"]?.ToString() ?? "Unknown");
                JToken subassemblyToken = jObject["subassemblyCode"];
                entry.Notes = subassemblyToken != null ? subassemblyToken.ToString() : (jObject["subassembly"]?.ToString() ?? "");
                entry.Side = jObject["side"]?.ToString() ?? "both";
                entry.Mode = jObject["targetType"]?.ToString() ?? "none";
                JToken ignoreToken = jObject["ignore"];
                // Enabled is true only when an "ignore" field is present and converts to true; a
                // missing field leaves it false.
                entry.Enabled = (ignoreToken != null) && ignoreToken.Value<bool>();
                JToken orderHintToken = jObject["orderHint"];
                // A missing orderHint gives priority 50.
                entry.Priority = ((orderHintToken != null) ? orderHintToken.Value<int>() : 50);
                list.Add(entry);
            }
            // An object with no usable properties, such as {} or one holding only numbers, is
            // treated like null input.
            if (list.Count > 0)
            {
                return list;
            }
            return (from component in DefaultComponents
                    select Clone(component)).ToList();
        }

        /// <summary>
        /// Wildcard labels are tried strictly by priority, not by how specific they are. With
        /// "C-ROAD-*" at 10 and "C-ROAD-CURB*" at 20, layer "C-ROAD-CURB-N" gets the first entry.
        /// Returns null when nothing matches.
        /// </summary>
        public static DefaultSettings FindMatchingComponent(string layer, IReadOnlyList<DefaultSettings> components)
        {
            foreach (DefaultSettings item in from item in components
                                             orderby item.Priority
                                             select item)
            {
                if (MatchesLayerPattern(layer, item.Label))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// A blank layer or pattern never matches. Without '*', the whole names must be equal
        /// ignoring case. With '*', the text before the first '*' must prefix the layer, and each
        /// later piece must appear, in order, in the text left after the previous match.
        /// </summary>
        public static bool MatchesLayerPattern(string layer, string pattern)
        {
            if (string.IsNullOrWhiteSpace(layer) || string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }
            if (pattern.Contains("*"))
            {
                string[] pieces = pattern.Split('*');
                if (!layer.StartsWith(pieces[0], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // For pattern "C-ROAD-*-N" and layer "c-road-curb-back-n", the pieces are
                // "C-ROAD-" and "-N". The prefix matches, leaving rest "curb-back-n", and "-n" is
                // found at index 9, so the match succeeds. The last piece is not tied to the end,
                // so "C-ROAD-EP-NEW" matches too.
                string rest = layer.Substring(pieces[0].Length);
                for (int i = 1; i < pieces.Length; i++)
                {
                    string piece = pieces[i];
                    // Empty pieces come from adjacent or trailing '*' and are skipped, so a
                    // pattern of just "*" matches any non-blank layer.
                    if (!string.IsNullOrEmpty(piece))
                    {
                        int index = rest.IndexOf(piece, StringComparison.OrdinalIgnoreCase);
                        if (index < 0)
                        {
                            return false;
                        }
                        rest = rest.Substring(index + piece.Length);
                    }
                }
                return true;
            }
            return string.Equals(layer, pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each property so the returned entries are separate objects from the default table
        /// and can be edited without changing it.
        /// </summary>
        private static DefaultSettings Clone(DefaultSettings source) => new DefaultSettings
        {
            Label = source.Label,
            Suffix = source.Suffix,
            Notes = source.Notes,
            Side = source.Side,
            Mode = source.Mode,
            Enabled = source.Enabled,
            Priority = source.Priority
        };

        /// <summary>
        /// Keyword checks run in order and the first hit wins, so "CurbLane" yields BasicLane. Text
        /// matching no keyword, such as "Buffer", falls back to LinkSlopesBetweenPoints.
        /// </summary>
        private static string InferSubassembly(string element)
        {
            string text = element.ToLowerInvariant();
            if (text.Contains("lane") || text.Contains("pave"))
            {
                return "BasicLane";
            }
            if (text.Contains("curb"))
            {
                return "BasicCurbAndGutter";
            }
            if (text.Contains("walk") || text.Contains("sidewalk") || text.Contains("mup"))
            {
                return "BasicSidewalk";
            }
            if (text.Contains("bike") || text.Contains("cycle"))
            {
                return "CycleTrack";
            }
            if (text.Contains("wall") || text.Contains("rtwl"))
            {
                return "LinkSlopesBetweenPoints";
            }
            if (text.Contains("ditch"))
            {
                return "BasicSideDitch";
            }
            if (text.Contains("shoulder"))
            {
                return "BasicLane";
            }
            return "LinkSlopesBetweenPoints";
        }

        /// <summary>
        /// Anything without a surface, lane or pavement keyword, including "Bike" or "Shoulder",
        /// yields "none"; the default C-ROAD-BIKE entry uses width instead.
        /// </summary>
        private static string InferTargetType(string element)
        {
            string text = element.ToLowerInvariant();
            if (text.Contains("curb") || text.Contains("walk") || text.Contains("ditch") || text.Contains("wall") || text.Contains("rtwl"))
            {
                return "surface";
            }
            if (text.Contains("lane") || text.Contains("pave"))
            {
                return "width";
            }
            return "none";
        }
    }
}
