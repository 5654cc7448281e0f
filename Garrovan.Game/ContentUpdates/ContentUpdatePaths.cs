/*
 * Builds on-disk locations for downloaded content under Unity's persistent data folder, with one
 * subfolder per channel. Channel names are sanitized into single folder names. Relative file paths
 * are normalized and then checked to stay inside their channel folder. Map content uses a channel
 * name built from the location id.
 */
using System;
using System.IO;
using UnityEngine;

namespace Garrovan.Game.ContentUpdates
{
    /// <summary>
    /// Sanitized content channel and path resolution. Relative paths are confined
    /// to a channel root and never traverse out of it.
    /// </summary>
    public static class ContentUpdatePaths
    {
        public static string Root
            => Path.Combine(Application.persistentDataPath, "GarrovanGame", "Content");

        public static string ChannelRoot(string channel)
            => Path.Combine(Root, Sanitize(channel));

        public static string StatePath(string channel)
            => Path.Combine(ChannelRoot(channel), "installed-state.json");

        public static string FilePath(string channel, string relativePath)
        {
            // The trailing separator stops sibling folders from passing the prefix check. With
            // root ".../Content/maps-a/", the path ".../Content/maps-ab/x" fails StartsWith.
            var rootFull = Path.GetFullPath(ChannelRoot(channel)
                + Path.DirectorySeparatorChar);
            // GetFullPath resolves ".." segments, so "../other/x" resolves outside the root and is
            // rejected below with an IOException.
            var requested = Path.GetFullPath(Path.Combine(
                rootFull, NormalizeRelative(relativePath)));
            if (!requested.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Content path escapes channel root: "
                                      + relativePath);
            return requested;
        }

        public static string MapFile(string locationId, string relativePath)
            => FilePath(MapChannel(locationId), relativePath);

        /// <summary>Storage channel of a location's installed map.</summary>
        public static string MapChannel(string locationId)
            => "maps-" + Sanitize(locationId);

        /// <summary>
        /// Both slash styles become the platform separator. Leading separators are trimmed so
        /// Path.Combine does not treat the value as rooted and drop rootFull.
        /// </summary>
        private static string NormalizeRelative(string value)
            => (value ?? string.Empty)
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

        /// <summary>
        /// Null or blank input becomes "default". Characters invalid in file names, such as '/',
        /// are replaced with '_', so "a/b" becomes the single folder "a_b".
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "default";
            foreach (var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return value.Trim();
        }
    }
}
