/*
 * Stores geo files on disk under root, location, version, hash and relative path, and hands them
 * back only while their length and SHA-256 still match the descriptor. GetPath checks every part
 * and makes sure the full path stays inside the hash folder; reads and writes both go through it.
 * GeoIntegrity holds the length and hash checks used by the store and, through ValidateAsync, for
 * data held in memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Garrovan.Game.Geo {
    /// <summary>
    /// Cache paths are derived from the validated manifest location/version/path/hash tuple,
    /// never from host-supplied filenames or raw server paths.
    /// </summary>
    public sealed class GeoCacheStore {
        private readonly string root;
        /// <summary>
        /// An empty or whitespace root is refused; folders below it are created when
        /// WriteVerifiedAsync runs.
        /// </summary>
        public GeoCacheStore(string rootPath) {
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("Cache root is required.", nameof(rootPath));
            root = rootPath;
        }

        /// <summary>
        /// Location "loc", version "v2", a hash in either case and relative path "\maps\h.png" give
        /// root/loc/v2/lower-case hash/maps/h.png with platform separators; "a/../../x" is refused
        /// by the ".." check.
        /// </summary>
        public string GetPath(string locationId, string version, string relativePath, string sha256) {
            ValidateSegment(locationId, nameof(locationId));
            ValidateSegment(version, nameof(version));
            ValidateHash(sha256);
            // Backslashes are normalised and leading slashes removed so the relative path cannot
            // become absolute when combined; other rooted forms, such as a drive on Windows, are
            // refused below.
            string safeRelative = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            // Refuses paths that climb with ".." segments before any file system call; the
            // full-path check below catches the other forms.
            if (safeRelative.Contains("../", StringComparison.Ordinal) || safeRelative == "..")
                throw new ArgumentException("Relative path escapes cache root.", nameof(relativePath));
            string path = Path.Combine(root, locationId, version, sha256.ToLowerInvariant(), safeRelative.Replace('/', Path.DirectorySeparatorChar));
            // A rooted part makes Combine drop the parts before it, so the full path must still
            // lie inside the hash folder.
            string folder = Path.GetFullPath(Path.Combine(root, locationId, version, sha256.ToLowerInvariant())) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal))
                throw new ArgumentException("Relative path escapes cache root.", nameof(relativePath));
            return path;
        }

        /// <summary>
        /// Returns null for a missing file and for one whose length or hash no longer matches; the
        /// bad copy is deleted so the next write can replace it.
        /// </summary>
        public async Task<byte[]> TryReadVerifiedAsync(string locationId, string version, FileDescriptor file, CancellationToken ct) {
            if (file == null) throw new ArgumentNullException(nameof(file));
            string path = GetPath(locationId, version, file.path, file.sha256);
            if (!File.Exists(path)) return null;
            byte[] bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            if (!GeoIntegrity.HasExpectedLength(bytes, file.bytes) || !GeoIntegrity.MatchesSha256(bytes, file.sha256)) {
                TryDelete(path);
                return null; // Poisoned/truncated cache entries are misses; never execute or use them.
            }
            return bytes;
        }

        public async Task WriteVerifiedAsync(string locationId, string version, FileDescriptor file, byte[] bytes, CancellationToken ct) {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // Bytes are checked before anything touches the disk, so a mismatch throws and leaves
            // any existing entry as it was.
            if (!GeoIntegrity.HasExpectedLength(bytes, file.bytes)) throw new InvalidDataException("Length mismatch for " + file.path + ".");
            if (!GeoIntegrity.MatchesSha256(bytes, file.sha256)) throw new InvalidDataException("SHA-256 mismatch for " + file.path + ".");
            string final = GetPath(locationId, version, file.path, file.sha256);
            Directory.CreateDirectory(Path.GetDirectoryName(final));
            // A unique temporary name means two writers of the same entry never share a partial
            // file; the move then puts whole content in place.
            string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally clause removes the temporary file if writing or moving failed; after a
            // successful move the file is gone and TryDelete does nothing.
            try {
                await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
                // File.Move throws when the destination exists, so an older copy is removed first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(temp, final);
            } finally { TryDelete(temp); }
        }

        /// <summary>
        /// Deletes the whole cache root recursively on the thread pool; a token that is already
        /// cancelled stops it before anything is deleted.
        /// </summary>
        public Task ClearAsync(CancellationToken ct) => Task.Run(() => { ct.ThrowIfCancellationRequested(); if (Directory.Exists(root)) Directory.Delete(root, true); }, ct);

        private static void ValidateSegment(string value, string name) {
            // Invalid file-name characters include path separators, so each segment stays one
            // folder name; ".." anywhere in it is refused.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Contains("..", StringComparison.Ordinal))
                throw new ArgumentException("Invalid cache segment.", name);
        }
        private static void ValidateHash(string value) {
            // Accepts exactly 64 hex digits in either case; GetPath lower-cases them, so both
            // cases map to one folder.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64) throw new ArgumentException("Expected SHA-256 hex string.", nameof(value));
            foreach (char c in value) if (!Uri.IsHexDigit(c)) throw new ArgumentException("Expected SHA-256 hex string.", nameof(value));
        }
        /// <summary>
        /// Clean-up failures from I/O or permissions are ignored so they never replace the caller's
        /// result or exception.
        /// </summary>
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public static class GeoIntegrity {
        /// <summary>
        /// A negative expected size never matches.
        /// </summary>
        public static bool HasExpectedLength(byte[] data, long expectedBytes) => data != null && expectedBytes >= 0 && data.Length == expectedBytes;
        /// <summary>
        /// Formats the digest as lower-case hex and compares ignoring case, so upper-case hashes
        /// also match.
        /// </summary>
        public static bool MatchesSha256(byte[] data, string expectedSha256) {
            if (data == null || string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64) return false;
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(data);
                var s = new System.Text.StringBuilder(64);
                foreach (byte b in h) s.Append(b.ToString("x2"));
                return string.Equals(s.ToString(), expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Throws instead of returning false. The cheap length check comes first, and hashing runs
        /// on the thread pool.
        /// </summary>
        public static async Task ValidateAsync(byte[] data, FileDescriptor descriptor, CancellationToken ct = default) {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
            if (!HasExpectedLength(data, descriptor.bytes)) throw new InvalidOperationException("Size mismatch for " + descriptor.path + ": " + data.Length + " != " + descriptor.bytes + ".");
            bool ok = await Task.Run(() => { ct.ThrowIfCancellationRequested(); return MatchesSha256(data, descriptor.sha256); }, ct).ConfigureAwait(false);
            if (!ok) throw new InvalidOperationException("SHA-256 mismatch for " + descriptor.path + ".");
        }
    }
}
