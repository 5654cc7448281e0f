/*
 * Declares serializable data classes whose field names mirror the manifest keys, and a validator
 * that reports manifest problems as readable messages. Validate never throws: it collects every
 * problem into a list, and an empty list means the manifest passed.
 */
using System;
using System.Collections.Generic;

namespace Garrovan.Game.Geo {
    [Serializable] public sealed class GeoManifest {
        public string schema_version; public string location_id; public string zone_id; public string display_name; public string version;
        public CoordinateSystem coordinate_system; public float[] origin; public float[] size_meters; public int[] height_resolution; public float cell_size_meters;
        public float[] height_range; public Spawn default_spawn; public float water_level;
        public string heightmap; public string minimap; public string terrain; public string surface_field; public string surface_preview; public string surface_map;
        public string surface_catalog; public string spawns; public string regions; public string server_checksum; public string generated_at; public FileSet files;
    }
    [Serializable] public sealed class CoordinateSystem { public string id; public string space; public string units; public string horizontal_x; public string horizontal_y; public string vertical; public string position_mode; public string position_anchor; }
    [Serializable] public sealed class Spawn { public float x; public float y; public float z; }
    [Serializable] public sealed class FileSet { public FileDescriptor heightmap; public FileDescriptor minimap; public FileDescriptor regions; public FileDescriptor spawns; public FileDescriptor surface; public FileDescriptor surface_catalog; public FileDescriptor surface_preview; public FileDescriptor terrain; }
    /// <summary>
    /// One file: its relative path, its expected SHA-256 hex string and its exact byte length.
    /// GeoCacheStore and GeoIntegrity check bytes against these values.
    /// </summary>
    [Serializable] public sealed class FileDescriptor { public string path; public string sha256; public long bytes; }
    [Serializable] public sealed class SurfaceDefinition {
        public int id; public string key; public string texture_key; public string footstep_set; public string vfx_set; public string track_type;
        public bool walkable; public bool swimmable; public bool liquid; public bool slippery;
        public float movement_multiplier; public float navigation_cost; public float friction; public float stamina_multiplier; public float noise_multiplier; public float water_depth;
        public string[] tags;
    }

    public static class GeoManifestValidator {
        /// <summary>
        /// expectedLocationId is compared only when it is given; a null or blank value skips that
        /// check.
        /// </summary>
        public static IReadOnlyList<string> Validate(GeoManifest m, string expectedLocationId = null) {
            var e = new List<string>();
            if (m == null) { e.Add("Manifest is null."); return e; }
            int manifestMajor;
            // Only the major part counts: "1.4" passes, while "2.0" and "v1" fail.
            if (!TryMajor(m.schema_version, out manifestMajor) || manifestMajor != 1) e.Add("Unsupported schema_version: " + m.schema_version);
            if (string.IsNullOrWhiteSpace(m.location_id)) e.Add("location_id is required.");
            else if (!string.IsNullOrWhiteSpace(expectedLocationId) && !string.Equals(m.location_id, expectedLocationId, StringComparison.Ordinal)) e.Add("location_id does not match request.");
            if (string.IsNullOrWhiteSpace(m.version)) e.Add("version is required.");
            // Each listed field must equal its exact string, compared case-sensitively; a null
            // coordinate system fails the same way.
            if (m.coordinate_system == null || m.coordinate_system.id != "garrovan_world_v1" || m.coordinate_system.horizontal_x != "east" || m.coordinate_system.horizontal_y != "north" || m.coordinate_system.vertical != "up") e.Add("Unsupported coordinate system.");
            if (m.origin == null || m.origin.Length < 2) e.Add("origin must contain east/north.");
            // Both extents must be positive; only the first two entries are checked, and extra
            // entries are allowed.
            if (m.size_meters == null || m.size_meters.Length < 2 || m.size_meters[0] <= 0 || m.size_meters[1] <= 0) e.Add("size_meters is invalid.");
            if (m.height_resolution == null || m.height_resolution.Length < 2 || m.height_resolution[0] <= 0 || m.height_resolution[1] <= 0) e.Add("height_resolution is invalid.");
            if (m.files == null) e.Add("files section is required.");
            else {
                // Only these four files are required; minimap, regions, spawns and surface_preview
                // may be absent.
                ValidateFile(m.files.heightmap, "heightmap", e); ValidateFile(m.files.surface, "surface", e); ValidateFile(m.files.surface_catalog, "surface_catalog", e); ValidateFile(m.files.terrain, "terrain", e);
            }
            return e;
        }
        /// <summary>
        /// Reports each bad part of a descriptor under its dotted name, such as
        /// files.terrain.bytes; a null descriptor gives one message and stops.
        /// </summary>
        private static void ValidateFile(FileDescriptor f, string name, List<string> e) {
            if (f == null) { e.Add("files." + name + " is required."); return; }
            if (string.IsNullOrWhiteSpace(f.path)) e.Add("files." + name + ".path is required.");
            if (f.bytes <= 0) e.Add("files." + name + ".bytes must be positive.");
            if (string.IsNullOrWhiteSpace(f.sha256) || f.sha256.Length != 64) e.Add("files." + name + ".sha256 is invalid.");
        }
        private static bool TryMajor(string value, out int major) {
            // Parses the text before the first dot, or all of it when there is none, as an
            // integer; null or blank input fails.
            major = 0; if (string.IsNullOrWhiteSpace(value)) return false; int dot = value.IndexOf('.');
            return int.TryParse(dot < 0 ? value : value.Substring(0, dot), out major);
        }
    }
}
