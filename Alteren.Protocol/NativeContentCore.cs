/*
 * Wraps a native content-verification library in managed entry points for three jobs: validating a
 * manifest, checking one file's size and digest, and opening an update plan that lives behind a
 * native handle. Each public entry point calls EnsureAbi first, so a library that reports a
 * different ABI version throws before any content call runs. Strings cross to native code as UTF-8
 * byte arrays with explicit lengths, and results come back as int status codes: 0 is success, -4
 * is a protocol rejection and -5 is a buffer that was too small. Plan data is read through the
 * internal Plan* wrappers and the two copy helpers, which size their buffers from a
 * caller-supplied length or from a zero-capacity preflight call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Alteren.Protocol
{
    /// <summary>
    /// Immutable record of one file; its constructor is internal, so only code in this assembly can
    /// create instances.
    /// </summary>
    public readonly struct NativeContentUpdateFile
    {
        internal NativeContentUpdateFile(uint index, long bytes, string path, string sha256)
        {
            Index = index;
            Bytes = bytes;
            Path = path;
            Sha256 = sha256;
        }

        public uint Index { get; }
        public long Bytes { get; }
        public string Path { get; }
        public string Sha256 { get; }
    }

    /// <summary>
    /// Managed client adapter for the native content verifier. It contains no
    /// manifest or hash algorithm logic; the native library owns rules and bounded parsers.
    /// </summary>
    public static class NativeContentCore
    {
        private const string Library = "alteren_network";
        /// <summary>
        /// EnsureAbi demands an exact match with this value, so both older and newer library
        /// versions are refused.
        /// </summary>
        private const uint ExpectedAbiVersion = 34;
        private const int StatusOk = 0;
        /// <summary>
        /// ValidateManifest turns this status into a false return, while CreateUpdatePlan turns it
        /// into an exception that names the reason.
        /// </summary>
        private const int StatusProtocol = -4;
        /// <summary>
        /// Tolerated only by the zero-capacity preflight calls in the copy helpers; anywhere else
        /// ThrowIfFailed treats it as a failure.
        /// </summary>
        private const int StatusBufferTooSmall = -5;

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint alteren_net_abi_version();

        /// <summary>
        /// The reason is written through outReason, and ValidateManifest reads it whatever status
        /// comes back.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_validate_manifest(
            [In] byte[] manifestJson,
            UIntPtr manifestLen,
            [In] byte[] expectedChannel,
            UIntPtr channelLen,
            out uint outReason);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_file_matches(
            [In] byte[] pathUtf8,
            UIntPtr pathLen,
            ulong expectedBytes,
            [In] byte[] sha256Utf8,
            UIntPtr sha256Len,
            out uint outMatches);

        /// <summary>
        /// On success the handle goes to NativeContentUpdatePlan; PlanClose wraps the matching
        /// close call.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_open(
            [In] byte[] manifestJson,
            UIntPtr manifestLen,
            [In] byte[] expectedChannel,
            UIntPtr channelLen,
            [In] byte[] localRootUtf8,
            UIntPtr localRootLen,
            out ulong outHandle,
            out uint outReason);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_close(ulong handle);

        /// <summary>
        /// Struct fields default to sequential layout, so the declaration order and field widths
        /// here must match the native struct that is written through the out parameter.
        /// </summary>
        internal struct NativeContentUpdatePlanInfo
        {
            internal uint FileCount;
            internal uint DownloadCount;
            internal uint DeleteCount;
            internal uint VersionBytes;
            internal ulong TotalBytes;
            internal ulong DownloadBytes;
            internal ulong ReclaimBytes;
        }

        /// <summary>
        /// Marshalled by field order like the plan info struct, so its layout must match the native
        /// side in the same way.
        /// </summary>
        internal struct NativeContentUpdateFileInfo
        {
            internal ulong Bytes;
            internal uint PathBytes;
            internal uint Sha256Bytes;
        }

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_get_info(ulong handle, out NativeContentUpdatePlanInfo info);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_get_file_info(ulong handle, uint index, out NativeContentUpdateFileInfo info);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_copy_version(ulong handle, [Out] byte[] output, UIntPtr capacity, out UIntPtr outputLength);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_copy_file_path(ulong handle, uint index, [Out] byte[] output, UIntPtr capacity, out UIntPtr outputLength);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_copy_file_sha256(ulong handle, uint index, [Out] byte[] output, UIntPtr capacity, out UIntPtr outputLength);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_get_download_index(ulong handle, uint downloadIndex, out uint fileIndex);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_copy_delete_path(ulong handle, uint index, [Out] byte[] output, UIntPtr capacity, out UIntPtr outputLength);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_install_download(ulong handle, uint downloadIndex, [In] byte[] tempPathUtf8, UIntPtr tempPathLen);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_content_plan_commit(ulong handle);

        /// <summary>
        /// Both delegates share the buffer protocol of the native copy functions, which lets one
        /// helper serve the version text, the file paths, the digests and the delete paths.
        /// </summary>
        internal delegate int PlanCopyTextDelegate(ulong handle, byte[] output, UIntPtr capacity, out UIntPtr outputLength);
        internal delegate int PlanCopyIndexedTextDelegate(ulong handle, uint index, byte[] output, UIntPtr capacity, out UIntPtr outputLength);

        /// <summary>
        /// Returns true when the manifest is accepted and false on a protocol rejection, and throws
        /// for any other status. The reason is assigned before the status is checked, so the caller
        /// gets it on both returns. Only null or empty channels are rejected here, so a
        /// whitespace-only channel still reaches native code.
        /// </summary>
        public static bool ValidateManifest(byte[] manifestJson, string expectedChannel, out NativeContentManifestReason reason)
        {
            if (manifestJson == null) throw new ArgumentNullException(nameof(manifestJson));
            if (string.IsNullOrEmpty(expectedChannel)) throw new ArgumentException("Expected channel is required.", nameof(expectedChannel));
            EnsureAbi();
            byte[] channel = Encoding.UTF8.GetBytes(expectedChannel);
            int status = alteren_net_content_validate_manifest(
                manifestJson, new UIntPtr((uint)manifestJson.Length), channel, new UIntPtr((uint)channel.Length), out uint rawReason);
            reason = (NativeContentManifestReason)rawReason;
            if (status == StatusOk) return true;
            if (status == StatusProtocol) return false;
            throw new InvalidOperationException("Native content manifest validation failed with status " + status + ".");
        }

        /// <summary>
        /// Unlike ValidateManifest, a rejected manifest throws here instead of returning a value.
        /// Whitespace-only channel or root strings are refused before the ABI check.
        /// </summary>
        public static NativeContentUpdatePlan CreateUpdatePlan(
            byte[] manifestJson,
            string expectedChannel,
            string localRoot,
            out NativeContentManifestReason reason)
        {
            if (manifestJson == null) throw new ArgumentNullException(nameof(manifestJson));
            if (string.IsNullOrWhiteSpace(expectedChannel)) throw new ArgumentException("Expected channel is required.", nameof(expectedChannel));
            if (string.IsNullOrWhiteSpace(localRoot)) throw new ArgumentException("Local root is required.", nameof(localRoot));
            EnsureAbi();
            byte[] channel = Encoding.UTF8.GetBytes(expectedChannel);
            byte[] root = Encoding.UTF8.GetBytes(localRoot);
            int status = alteren_net_content_plan_open(
                manifestJson,
                new UIntPtr((uint)manifestJson.Length),
                channel,
                new UIntPtr((uint)channel.Length),
                root,
                new UIntPtr((uint)root.Length),
                out ulong handle,
                out uint rawReason);
            reason = (NativeContentManifestReason)rawReason;
            // The protocol status is tested before ThrowIfFailed so that the message carries the
            // decoded reason instead of only the bare status number.
            if (status == StatusProtocol) throw new InvalidOperationException("Native content manifest rejected: " + reason + ".");
            ThrowIfFailed(status, "content plan open");
            // The plan takes ownership of the handle on the success path.
            return new NativeContentUpdatePlan(handle);
        }

        /// <summary>
        /// Any nonzero status, including -4 and -5, becomes an InvalidOperationException that names
        /// the operation and the number.
        /// </summary>
        internal static void ThrowIfFailed(int status, string operation)
        {
            if (status != StatusOk)
                throw new InvalidOperationException("Native " + operation + " failed with status " + status + ".");
        }

        /// <summary>
        /// Two-pass copy. A nonzero expectedLength sizes the buffer directly and the text is copied
        /// once. A zero length first triggers a preflight with empty capacity, which accepts either
        /// OK or buffer-too-small and takes the required size from needed. For example, if the
        /// preflight reports 12, a 12-byte buffer is allocated, the second call fills it, and the
        /// string is decoded from the bytes that call reports as written.
        /// </summary>
        internal static string CopyPlanText(ulong handle, PlanCopyTextDelegate copy, uint expectedLength)
        {
            // The checked casts throw OverflowException when a length exceeds int.MaxValue,
            // instead of wrapping to a negative size.
            int capacity = checked((int)expectedLength);
            if (capacity == 0)
            {
                // The empty array has zero capacity, so this call only reports a size.
                int preflight = copy(handle, Array.Empty<byte>(), UIntPtr.Zero, out UIntPtr needed);
                if (preflight != StatusOk && preflight != StatusBufferTooSmall) ThrowIfFailed(preflight, "content plan text");
                capacity = checked((int)needed.ToUInt64());
            }
            var output = new byte[capacity];
            ThrowIfFailed(copy(handle, output, new UIntPtr((uint)output.Length), out UIntPtr written), "content plan text");
            // Only the written count is decoded, because the native side may write fewer bytes
            // than the buffer holds.
            return Encoding.UTF8.GetString(output, 0, checked((int)written.ToUInt64()));
        }

        /// <summary>
        /// Same two-pass protocol as CopyPlanText, with the index passed through to select the file
        /// or delete entry.
        /// </summary>
        internal static string CopyPlanIndexedText(ulong handle, uint index, PlanCopyIndexedTextDelegate copy, uint expectedLength)
        {
            int capacity = checked((int)expectedLength);
            if (capacity == 0)
            {
                int preflight = copy(handle, index, Array.Empty<byte>(), UIntPtr.Zero, out UIntPtr needed);
                if (preflight != StatusOk && preflight != StatusBufferTooSmall) ThrowIfFailed(preflight, "content plan indexed text");
                capacity = checked((int)needed.ToUInt64());
            }
            var output = new byte[capacity];
            ThrowIfFailed(copy(handle, index, output, new UIntPtr((uint)output.Length), out UIntPtr written), "content plan indexed text");
            return Encoding.UTF8.GetString(output, 0, checked((int)written.ToUInt64()));
        }

        /// <summary>
        /// These thin wrappers return the raw native status, so each caller has to check it itself,
        /// for example with ThrowIfFailed.
        /// </summary>
        internal static int PlanGetInfo(ulong handle, out NativeContentUpdatePlanInfo info) { return alteren_net_content_plan_get_info(handle, out info); }
        internal static int PlanGetFileInfo(ulong handle, uint index, out NativeContentUpdateFileInfo info) { return alteren_net_content_plan_get_file_info(handle, index, out info); }
        internal static int PlanGetDownloadIndex(ulong handle, uint index, out uint fileIndex) { return alteren_net_content_plan_get_download_index(handle, index, out fileIndex); }
        /// <summary>
        /// The length is taken from the array, so tempPath must not be null.
        /// </summary>
        internal static int PlanInstallDownload(ulong handle, uint downloadIndex, byte[] tempPath) { return alteren_net_content_plan_install_download(handle, downloadIndex, tempPath, new UIntPtr((uint)tempPath.Length)); }
        internal static int PlanCommit(ulong handle) { return alteren_net_content_plan_commit(handle); }
        internal static int PlanClose(ulong handle) { return alteren_net_content_plan_close(handle); }
        internal static int PlanCopyVersion(ulong handle, byte[] output, UIntPtr capacity, out UIntPtr outputLength) { return alteren_net_content_plan_copy_version(handle, output, capacity, out outputLength); }
        internal static int PlanCopyFilePath(ulong handle, uint index, byte[] output, UIntPtr capacity, out UIntPtr outputLength)
        { return alteren_net_content_plan_copy_file_path(handle, index, output, capacity, out outputLength); }
        internal static int PlanCopyFileSha256(ulong handle, uint index, byte[] output, UIntPtr capacity, out UIntPtr outputLength)
        { return alteren_net_content_plan_copy_file_sha256(handle, index, output, capacity, out outputLength); }
        internal static int PlanCopyDeletePath(ulong handle, uint index, byte[] output, UIntPtr capacity, out UIntPtr outputLength)
        { return alteren_net_content_plan_copy_delete_path(handle, index, output, capacity, out outputLength); }

        /// <summary>
        /// A negative size is rejected before the cast to ulong. For the digest only null is
        /// refused, so an empty string is passed on to native code. Any failing status throws, and
        /// otherwise a nonzero flag means a match, so a mismatch returns false instead of throwing.
        /// </summary>
        public static bool FileMatches(string path, long expectedBytes, string sha256)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path is required.", nameof(path));
            if (expectedBytes < 0) throw new ArgumentOutOfRangeException(nameof(expectedBytes));
            if (sha256 == null) throw new ArgumentNullException(nameof(sha256));
            EnsureAbi();
            byte[] pathBytes = Encoding.UTF8.GetBytes(path);
            byte[] digest = Encoding.UTF8.GetBytes(sha256);
            int status = alteren_net_content_file_matches(
                pathBytes,
                new UIntPtr((uint)pathBytes.Length),
                (ulong)expectedBytes,
                digest,
                new UIntPtr((uint)digest.Length),
                out uint matches);
            ThrowIfFailed(status, "content file verification");
            return matches != 0;
        }

        /// <summary>
        /// The version is queried on every call rather than cached, which costs one native call per
        /// public operation.
        /// </summary>
        private static void EnsureAbi()
        {
            uint actual = alteren_net_abi_version();
            if (actual != ExpectedAbiVersion)
                throw new InvalidOperationException("Unsupported alteren_network ABI version " + actual + "; expected " + ExpectedAbiVersion + ".");
        }
    }
}
