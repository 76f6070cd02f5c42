/*
 * Keeps the AEA parameters as one JSON object in a per-user file and offers read, edit and write
 * access to it. Every load goes through LoadSnapshot, which first seeds a missing file from the
 * bundled defaults beside the assembly or, failing that, from the built-in defaults, then parses
 * and reformats the text. Callers change values in the snapshot's root with SetValue using dotted
 * paths and persist it with Save(snapshot), while Save(string) replaces the whole file with
 * validated raw text. The simple command defaults are a typed view over three keys under
 * command_defaults, read with numeric fallbacks and written back through the same snapshot route.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelingCommands
{
    internal static class AeaRemoteSettingsStore
    {
        /// <summary>
        /// Relative to the executing assembly's directory; EnumerateBundledDefaultPaths combines
        /// the two to locate the bundled defaults file.
        /// </summary>
        private const string RelativeDefaultSettingsPath = "Properties/parameter/aea-parameters.json";

        /// <summary>
        /// Returns both the reformatted text and the parsed root of the user file; a file that
        /// exists but is blank or not a JSON object stays untouched on disk and makes this throw
        /// InvalidOperationException.
        /// </summary>
        internal static AeaRemoteSettingsSnapshot LoadSnapshot()
        {
            var filePath = GetSettingsFilePath();
            // Must come before the read so a first run reads freshly written defaults instead of
            // failing on a missing file.
            EnsureSettingsFileExists(filePath);

            var json = NormalizeJson(File.ReadAllText(filePath), filePath, out var root);
            return new AeaRemoteSettingsSnapshot(filePath, json, root);
        }

        /// <summary>
        /// Each call rereads the file. A missing key, or a value that is neither a number nor text
        /// parsable as one, yields the fallback: {"command_defaults":{"thickness":"1.5"}} gives
        /// 1.5, 20.0 and 30.0. These fallbacks equal the command_defaults values in
        /// BuildFallbackDefaultJson.
        /// </summary>
        internal static AeaSimpleCommandDefaults LoadSimpleCommandDefaults()
        {
            var snapshot = LoadSnapshot();
            return new AeaSimpleCommandDefaults(
                ResolveDouble(snapshot.Root.SelectToken("command_defaults.thickness"), 2.0),
                ResolveDouble(snapshot.Root.SelectToken("command_defaults.fold_height_min"), 20.0),
                ResolveDouble(snapshot.Root.SelectToken("command_defaults.fold_height_max"), 30.0),
                snapshot.FilePath);
        }

        /// <summary>
        /// Validation runs before any file access, so rejected input leaves the file unchanged.
        /// Thickness must be finite and above zero, both heights finite and not negative, and min
        /// no greater than max: 0 and 0 pass, while 30 and 20 throw ArgumentException.
        /// </summary>
        internal static AeaSimpleCommandDefaults SaveSimpleCommandDefaults(
            double thickness,
            double foldHeightMin,
            double foldHeightMax)
        {
            if (double.IsNaN(thickness) || double.IsInfinity(thickness) || thickness <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(thickness), "料厚必须大于 0。");
            if (double.IsNaN(foldHeightMin) || double.IsInfinity(foldHeightMin) || foldHeightMin < 0.0)
                throw new ArgumentOutOfRangeException(nameof(foldHeightMin), "折边最小高度不能小于 0。");
            if (double.IsNaN(foldHeightMax) || double.IsInfinity(foldHeightMax) || foldHeightMax < 0.0)
                throw new ArgumentOutOfRangeException(nameof(foldHeightMax), "折边最大高度不能小于 0。");
            if (foldHeightMin > foldHeightMax)
                throw new ArgumentException("折边最小高度不能大于最大高度。");

            // Editing a freshly loaded snapshot keeps every other key in the file as it was.
            var snapshot = LoadSnapshot();
            SetValue(snapshot.Root, "command_defaults.thickness", thickness);
            SetValue(snapshot.Root, "command_defaults.fold_height_min", foldHeightMin);
            SetValue(snapshot.Root, "command_defaults.fold_height_max", foldHeightMax);
            Save(snapshot);
            // Rereading returns the values as stored on disk rather than echoing the arguments.
            return LoadSimpleCommandDefaults();
        }

        /// <summary>
        /// Replaces the whole file with caller text; NormalizeJson throws on blank or malformed
        /// input before the directory is created or the file written, and the indented
        /// re-serialization is what gets stored, not the raw text.
        /// </summary>
        internal static void Save(string rawJson)
        {
            var filePath = GetSettingsFilePath();
            var formatted = NormalizeJson(rawJson, filePath, out _);
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(filePath, formatted);
        }

        /// <summary>
        /// Writes snapshot.Root, not the text captured at load, so edits made on the root through
        /// SetValue are what get persisted; the root is serialized without further checks.
        /// </summary>
        internal static void Save(AeaRemoteSettingsSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            // Same indented layout and trailing newline as NormalizeJson output, so files from
            // either Save overload look alike.
            var formatted = snapshot.Root.ToString(Formatting.Indented) + Environment.NewLine;
            var directory = Path.GetDirectoryName(snapshot.FilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(snapshot.FilePath, formatted);
        }

        internal static JToken? GetValue(AeaRemoteSettingsSnapshot snapshot, string path)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            return GetValue(snapshot.Root, path);
        }

        /// <summary>
        /// Returns null for a blank path or a path with no match; the path uses SelectToken syntax,
        /// so "command_defaults.thickness" reads the nested value.
        /// </summary>
        internal static JToken? GetValue(JObject root, string path)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            if (string.IsNullOrWhiteSpace(path))
                return null;

            return root.SelectToken(path);
        }

        /// <summary>
        /// Walks the dotted segments from the root, creating an empty JObject for any intermediate
        /// segment that is missing or holds a non-object, so setting "a.b" when "a" is 5 replaces 5
        /// with {"b": value}. Segments are used as literal property names, and the last one is
        /// overwritten.
        /// </summary>
        internal static void SetValue(JObject root, string path, object? value)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path is required.", nameof(path));

            var segments = path.Split('.');
            JContainer current = root;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var segment = segments[i];
                if (current[segment] is not JObject child)
                {
                    child = new JObject();
                    current[segment] = child;
                }

                current = child;
            }

            // With no dot in the path, segments[^1] is the whole path, so "x" sets a top-level
            // key.
            current[segments[^1]] = CreateToken(value);
        }

        internal static string GetSettingsFilePath()
        {
            // When the per-user application data folder resolves to blank, the temp folder is used
            // so a path is still produced.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                appData = Path.GetTempPath();

            return Path.Combine(appData, "ModelingCommands", "aea-parameters.json");
        }

        /// <summary>
        /// Bundled text arrives already normalized from TryReadBundledDefaultJson; when it is null
        /// or blank, the built-in object is serialized instead.
        /// </summary>
        internal static string GetDefaultJsonText()
        {
            var bundledJson = TryReadBundledDefaultJson();
            if (!string.IsNullOrWhiteSpace(bundledJson))
                return bundledJson!;

            return BuildFallbackDefaultJson();
        }

        /// <summary>
        /// An existing file is never overwritten, even an invalid one; only a missing file is
        /// seeded with default text.
        /// </summary>
        private static void EnsureSettingsFileExists(string filePath)
        {
            if (File.Exists(filePath))
                return;

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(filePath, GetDefaultJsonText());
        }

        /// <summary>
        /// Any failure for a candidate, reading or parsing, is swallowed and the next path tried;
        /// null when none yields a valid JSON object.
        /// </summary>
        private static string? TryReadBundledDefaultJson()
        {
            foreach (var candidate in EnumerateBundledDefaultPaths())
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;

                    return NormalizeJson(File.ReadAllText(candidate), candidate, out _);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Hands the parsed object back through root and returns indented text with a trailing
        /// newline; whitespace-only text and parse errors both surface as InvalidOperationException
        /// naming filePath.
        /// </summary>
        private static string NormalizeJson(string rawJson, string filePath, out JObject root)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
                throw new InvalidOperationException($"AEA 设置文件为空：{filePath}");

            try
            {
                root = JObject.Parse(rawJson);
            }
            catch (JsonReaderException ex)
            {
                throw new InvalidOperationException($"AEA 设置文件不是合法 JSON：{filePath} ({ex.Message})", ex);
            }

            return root.ToString(Formatting.Indented) + Environment.NewLine;
        }

        /// <summary>
        /// Integer and float tokens convert directly. Anything else goes through its string form,
        /// tried with the invariant culture and then the current one, allowing exponents and
        /// thousands separators, so "1,200" gives 1200. A bool or JSON null has a string form that
        /// parses under neither, so the fallback is returned.
        /// </summary>
        private static double ResolveDouble(JToken? token, double fallback)
        {
            if (token == null)
                return fallback;

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                return token.Value<double>();

            var text = token.ToString();
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariant))
                return invariant;
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var current))
                return current;
            return fallback;
        }

        /// <summary>
        /// bool, int, double and string map straight to JValue and null to a JSON null; any other
        /// type, including long and float, goes through JToken.FromObject with the default
        /// serializer.
        /// </summary>
        private static JToken CreateToken(object? value)
        {
            if (value is null)
                return JValue.CreateNull();
            if (value is bool boolean)
                return new JValue(boolean);
            if (value is int integer)
                return new JValue(integer);
            if (value is double number)
                return new JValue(number);
            if (value is string text)
                return new JValue(text);

            return JToken.FromObject(value);
        }

        /// <summary>
        /// Built-in defaults, used only when no bundled file is readable; active_profile names one
        /// of the two entries under profiles.
        /// </summary>
        private static string BuildFallbackDefaultJson()
        {
            var root = new JObject
            {
                ["command_defaults"] = new JObject
                {
                    ["thickness"] = 2.0,
                    ["fold_height_min"] = 20.0,
                    ["fold_height_max"] = 30.0,
                    ["min_arc_sagitta"] = 300.0,
                    ["min_arc_length"] = 1000.0
                },
                ["groove_pass"] = new JObject
                {
                    ["knife_model_relative_path"] = "Properties/tooling/knife.3dm",
                    ["knife_end_trim_per_side_mm"] = 0.5
                },
                ["geometry_tolerances"] = new JObject
                {
                    ["near_linear_sagitta_mm"] = 3.0,
                    ["layout_overlap_area_tolerance_mm2"] = 1.0,
                    ["layout_overlap_bbox_z_tolerance_mm"] = 5e-10,
                    ["layout_overlap_sliver_depth_tolerance_mm"] = 0.1,
                    ["layout_overlap_sliver_min_coverage_ratio"] = 0.3,
                    ["derived_collinear_angle_tolerance_deg"] = 1.0,
                    ["derived_collinear_offset_tolerance_mm"] = 1.0,
                    ["derived_collinear_min_overlap_mm"] = 20.0,
                    ["derived_collinear_shared_endpoint_tolerance_mm"] = 1.0,
                    ["derived_coincident_curve_deviation_tolerance_mm"] = 0.1,
                    ["engineering_curve_fit_tolerance_mm"] = 5.0,
                    ["manufacturing_tangent_parallel_bridge_angle_tolerance_deg"] = 2.0,
                    ["weld_compensation_parallel_face_angle_tolerance_deg"] = 2.0,
                    ["weld_compensation_parallel_adjacent_dot_tolerance"] = 0.01,
                    ["weld_compensation_materialized_face_area_tolerance_mm2"] = 0.01,
                    ["weld_compensation_parallel_bundle_length_tolerance_mm"] = 0.001,
                    ["groove_tip_relief_depth_mm"] = 1.5,
                    ["trim_direct_adjacent_stub_min_length_mm"] = 0.5,
                    ["bend_short_edge_outer_perimeter_factor"] = 10.0,
                    ["preprocess_format_brep_enabled"] = true,
                    ["preprocess_shrink_surfaces"] = true,
                    ["preprocess_merge_coplanar_face_angle_tolerance_deg"] = 2.0,
                    ["preprocess_plane_fit_tolerance_mm"] = 0.0,
                    ["preprocess_edge_rebuild_tolerance_mm"] = 0.0,
                    ["preprocess_merge_edge_tolerance_mm"] = 0.0
                },
                ["active_profile"] = "perf",
                ["profiles"] = new JObject
                {
                    ["debug"] = BuildProfileObject("full", "detailed"),
                    ["perf"] = BuildProfileObject("minimal", "off")
                }
            };

            return root.ToString(Formatting.Indented) + Environment.NewLine;
        }

        /// <summary>
        /// The debug and perf profiles differ only in these two arguments; every other profile
        /// value is shared.
        /// </summary>
        private static JObject BuildProfileObject(string diagnosticsMode, string grooveVisualization)
        {
            return new JObject
            {
                ["diagnostics_mode"] = diagnosticsMode,
                ["rhino_output"] = new JObject
                {
                    ["groove_process_visualization"] = grooveVisualization,
                    ["nesting_frame_margin_mm"] = 400.0,
                    ["workpiece_frame_side_padding_mm"] = 500.0,
                    ["workpiece_frame_bottom_padding_mm"] = 1500.0,
                    ["part_label_forward_spacing_mm"] = 200.0,
                    ["workpiece_layout_spacing_mm"] = 1000.0
                },
                ["labor_phase"] = new JObject
                {
                    ["enabled"] = true,
                    ["weld_length_weight"] = 10.0,
                    ["bend_count_weight"] = 0.1,
                    ["score_improvement_threshold"] = 1e-6,
                    ["beam_width"] = 2,
                    ["split_search_enabled"] = true,
                    ["split_search_max_chord_candidates_per_connection"] = 4,
                    ["split_search_max_carrier_sets_per_connection_side"] = 4,
                    ["split_search_max_host_placements_per_connection_side"] = 4,
                    ["split_block_preferred_bend_margin_mm"] = 100.0,
                    ["split_block_hard_reject_excess_mm"] = 100.0,
                    ["reconnect_closure_enabled"] = true,
                    ["reconnect_closure_max_reconnects_per_branch"] = 8,
                    ["branch_worker_enabled"] = true,
                    ["branch_worker_max_parallelism"] = 4,
                    ["recursive_closure_enabled"] = true,
                    ["recursive_closure_max_iterations_per_branch"] = 8,
                    ["recursive_closure_max_nested_splits_per_branch"] = 4,
                    ["regroup_closure_enabled"] = true,
                    ["regroup_max_break_seeds_per_iteration"] = 4,
                    ["regroup_max_iterations_per_break"] = 16,
                    ["regroup_max_nested_splits_per_break"] = 4
                },
                ["material_phase"] = new JObject
                {
                    ["material_area_weight"] = 32.0,
                    ["weld_length_weight"] = 10.0,
                    ["bend_count_weight"] = 1.0,
                    ["piece_count_weight"] = 4.0,
                    ["gain_threshold"] = 1.0,
                    ["beam_width"] = 2,
                    ["split_search_enabled"] = true,
                    ["split_search_max_group_candidates_per_iteration"] = 8,
                    ["split_search_max_face_candidates_per_group"] = 8,
                    ["split_search_max_chord_candidates_per_face"] = 4,
                    ["semantic_normalization_area_tolerance_mm2"] = 0.01,
                    ["semantic_normalization_weld_tolerance_mm"] = 0.001,
                    ["semantic_normalization_count_tolerance"] = 1e-6
                }
            };
        }

        /// <summary>
        /// Yields at most one path, the bundled file beside the executing assembly, and nothing
        /// when Location throws or is empty, as it is for an assembly loaded without a file.
        /// </summary>
        private static IEnumerable<string> EnumerateBundledDefaultPaths()
        {
            string? assemblyPath = null;
            try
            {
                assemblyPath = Assembly.GetExecutingAssembly().Location;
            }
            catch
            {
                assemblyPath = null;
            }

            if (!string.IsNullOrWhiteSpace(assemblyPath))
            {
                var directory = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    yield return Path.Combine(directory, RelativeDefaultSettingsPath);
            }

        }
    }
}
